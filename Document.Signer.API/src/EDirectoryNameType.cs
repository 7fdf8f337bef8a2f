/*
 * Serializable kinds of directory name attribute. Values are implicit and count up from zero, so
 * dnOther is 0 and dnStreetAddress is 14.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EDirectoryNameType
  {
    dnOther, dnCommonName, dnOrganization, dnOrganizationalUnit, dnLocality,
    dnStateOrProvince, dnCountry, dnSerialNumber, dnGivenName, dnSurname,
    dnEmailAddress, dnDomainComponent, dnTitle, dnInitials, dnStreetAddress,
  }
}
