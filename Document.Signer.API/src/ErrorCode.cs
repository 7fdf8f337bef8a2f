/*
 * Result codes for signing, encryption, card and login operations. ecOk is 0 and each failure has
 * its own positive value. ICryptoManager exposes one of these through its ErrorCode property,
 * beside the plain bool or string results of its methods.
 */
namespace Document.Signer.API
{
  public enum ErrorCode
  {
        ecOk = 0,
        ecGenerateSymKeyFailed = 1,
        ecWrapSymKeyFailed = 2,
        ecEncryptFailed = 3,
        ecSignFailed = 4,
        ecUnwrapSymKeyFailed = 5,
        ecDecryptFailed = 6,
        ecSetOtherPublicKeyFailed = 7,
        ecVerifySignatureFailed = 8,
        ecConnectToReaderFailed = 9,
        ecChangePinFailed = 10,
        ecNoMedium = 11,
        ecMediumRemoved = 12,
        ecInvalidMedium = 13,
        ecMediumLocked = 14,
        ecErrorAccessingMedium = 15,
        /// <summary>
        /// Codes 16 to 19 separate a wrong password with no count given from one with two retries
        /// left, one retry left, or the medium locked.
        /// </summary>
        ecInvalidPassword = 16,
        ecInvalidPassword2Retries = 17,
        ecInvalidPassword1Retry = 18,
        ecInvalidPasswordLocked = 19,
        ecLoggedInNoKeys = 20,
        ecLoggedInNoCert = 21,
        ecLoggedInCertExpired = 22,
        ecLoginFailed = 23,
        ecCertificateMismatch = 24,
        ecKeyContextOpeningFailed = 25,
        ecKeyContextIsNull = 26,
        ecGetCryptoFailed = 27,
        ecSetSmartCardLibraryFailed = 28,
        ecOpenSessionFailed = 29,
        ecNoCertificateInStore = 30,
        ecSetPinFailed = 31,
    };
}
