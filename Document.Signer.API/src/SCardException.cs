using System;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{
    /// <summary>
    /// This exception is thrown by methods that do not return error codes
    /// explicitly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This exception provides finer granularity. Instead of specifying just
    /// a Win32 X86 error code, it specifically identifies the PC/SC error
    /// that occurred.
    /// </para>
    /// <para>
    /// Note that this is an internal exception so it cannot be publicly
    /// thrown or caught but may be displayed by the host when the managed
    /// smart card engine is not caught by the user's code.
    /// </para>
    /// </remarks>
    internal sealed class SCardException : System.ApplicationException
    {

        /// <summary>
        /// Initializes a new instance of the SCardException class with the
        /// specified PC/SC error code.
        /// </summary>
        /// <param name="nResponseCode">PC/SC error code</param>
        internal SCardException(SCardResponseCode nResponseCode)
        {
            // The response code is the only state; the base message is left to
            // ApplicationException's default.
            m_nResponseCode = nResponseCode;
        }

        /// <summary>
        /// The PC/SC error code as defined in the specification.
        /// </summary>
        internal SCardResponseCode ResponseCode
        {
            get
            {
                return m_nResponseCode;
            }
        }

        private SCardResponseCode m_nResponseCode;

        /// <summary>
        /// Checks the specified Win32 (hresult) response code and, if
        /// it contains additional PC/SC response information, throws the
        /// corresponding exception.
        /// </summary>
        /// <param name="rc">Win32 (hresult) response code.</param>
        /// <remarks>
        /// This function does one of the following:
        /// <list type="number">
        /// <item>
        /// If the response code is 0, returns gracefully.
        /// </item>
        /// <item>
        /// If the response code signifies a PC/SC error, it raises an
        /// SCardException exception representing the corresponding PC/SC error.
        /// </item>
        /// <item>
        /// If the response code does not signify a PC/SC error, it raises an
        /// approriate framework exception that corresponds to the specified Win32
        /// error code.
        /// </item>
        /// </list>
        /// </remarks>
        internal static void RaiseWin32ResponseCode(uint rc)
        {
            // Zero means success, so nothing is raised.
            if (rc == Winscard.SCARD_S_SUCCESS)
                return;
            // Codes whose high word is 0x8010 belong to the smart-card facility; the low word
            // becomes the response code, e.g. 0x80100002 gives 2.
            if ((rc & 0xFFFF0000) == 0x80100000)
            {
                SCardResponseCode nCode = (SCardResponseCode)(rc & 0x0000FFFF);
                throw new SCardException(nCode);
            }
            // Any other value above 16 bits is treated as an HRESULT and mapped by the framework;
            // the return is reached only when that mapping does not throw.
            if (rc > 0xFFFF)
            {
                // Win32 error codes are 16-bit unsigned integer.
                // This response is not one of those.
                // Call the framework to map this message.
                Marshal.ThrowExceptionForHR((int)rc);
                return;
            }
            switch (rc)
            {
                // Win32 error 6 is reported as an invalid-handle smart-card error instead of the
                // framework's mapping.
                case 6:
                    SCardResponseCode nCode = SCardResponseCode.InvalidHandle;
                    throw new SCardException(nCode);
                // Other 16-bit Win32 codes are wrapped as HRESULTs by OR-ing with 0x80070000, e.g.
                // 5 becomes 0x80070005, so the framework can choose the exception type.
                default:
                    // This error s succesfully mapped by the framework.
                    // Marshal.ThrowExceptionForHR() will throw an exception for us.
                    // In case the function does not throw the exception for some reason
                    // let it throw an InvalidProgram exception.
                    Marshal.ThrowExceptionForHR((int)rc | unchecked((int)0x80070000));
                    // Ensures the method never returns normally for a nonzero code even if the
                    // framework call does not throw.
                    throw new InvalidProgramException();
            }
        }

    }

}
