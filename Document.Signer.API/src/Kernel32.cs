/*
 * Declares Kernel32 P/Invoke entry points for the last error code, system time, drive enumeration
 * and loading native libraries at run time, plus two drive-type constants. Every import sets
 * SetLastError, so the marshaller records the error code right after each call.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{
	public class Kernel32
	{
		// Constants
		public const uint DRIVE_REMOVABLE = 2;
		/// <summary>
		/// Both constants are values that GetDriveType returns, for comparison with its result.
		/// </summary>
		public const uint DRIVE_CDROM = 5;

		// DLL functions
		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern int GetLastError();

		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern void GetSystemTimeAsFileTime(ref Structures.FILETIME lpSystemTimeAsFileTime);

		/// <summary>
		/// The buffer is marshalled as ANSI text and receives the drive root strings, each ended by
		/// a null; nBufferLength must not exceed the capacity the StringBuilder was given.
		/// </summary>
		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern int GetLogicalDriveStrings(int nBufferLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpBuffer);

		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern uint GetDriveType([MarshalAs(UnmanagedType.LPStr)] string lpRootPathName);

		/// <summary>
		/// LoadLibrary, GetProcAddress and FreeLibrary work as a set: a function pointer obtained
		/// from a handle is no longer valid once that handle is freed.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern void FreeLibrary(IntPtr handle);

		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern IntPtr GetProcAddress(IntPtr handle, string procName);
	}
}
