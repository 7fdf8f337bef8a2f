using System;

namespace Document.Signer.API
{
	public class SafeSignSmartCard : IKnownSmartCards
	{
		/// <summary>
		/// The provider name must match the registered CSP exactly, version suffix included.
		/// </summary>
		private readonly string _csp = "SafeSign CSP Version 1.0";
		/// <summary>
		/// Token library file name, resolved by the DLL search path.
		/// </summary>
		private readonly string _smartCardLibrary = "aetpkss1.dll";

		public string CSP
		{
			get {return _csp;}
		}

		public string SmartCardLibrary
		{
			get {return _smartCardLibrary;}
		}
		
	}
}
