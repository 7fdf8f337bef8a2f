/*
 * Numeric outcome codes for signing. Ok is zero, and failures are grouped by tens: object setup
 * near 10, storage, reader, login and certificate from 20, file and signing from 30, XML from 40,
 * and 100 for anything general.
 */
namespace Document.Signer.API.PDF
{
    public enum ResultCode
    {
        Ok = 0,
        InstanceCommonObjects_Exception = 10,
        SetKeyContext_Exception = 11,
        SetPKCS11Storage_Exception = 20,
        ReaderNotExist = 21,
        MoreThanOneReader = 22,
        OpenStorage_Exception = 23,
        OpenSession_Exception = 24,
        Login_Exception = 25,
        PIN_Locked = 26,
        CertificateNotExist = 29,
        ReadFile_Exception = 30,
        WriteSignedFile_Exception = 31,
        Signing_Failed = 32,
        Signing_ChainFailed = 33,
        Xml_LoadFile_Exception = 40,
        Xml_EnvelopedSignature_WrongSelectedNode = 41,
        General_Exception = 100,
    }
}
