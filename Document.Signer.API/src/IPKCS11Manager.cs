/*
 * Internal contract over a PKCS#11 token reached through a reader. It lists readers, loads token
 * details that it exposes as properties, opens and closes a session, and changes or unblocks the
 * PIN and PUK.
 */
using System.Collections.Generic;

namespace Document.Signer.API
{
    internal interface IPKCS11Manager
    {
        string Label { get; }
        string Manufacturer { get; }
        int MaximalPinLength { get; }
        int MinimalPinLength { get; }
        int PinRetries { get; }
        string SerialNumber { get; }
        bool SessionOpen { get; }
        string SmartCardLibrary { get; set; }

        void ChangePin(string oldPin, string newPin);
        void ChangePuk(string oldPuk, string newPuk);
        void CloseSession();
        List<string> EnumCardReaders(bool onlyWithCardPresent);
        void LoadTokenInfo(string reader);
        void OpenSession(string reader);
        void OpenSession();
        void UnblockCard(string puk, string newPin);

        void Clear();
    }
}
