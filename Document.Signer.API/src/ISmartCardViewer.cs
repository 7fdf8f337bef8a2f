/*
 * Contract for monitoring card readers, switched on and off by Start and Stop, with a count of
 * readers and the login infos gathered from them.
 */
using System.Collections.Generic;

namespace Document.Signer.API
{
    public interface ISmartCardViewer
    {
        bool AnyCardIn { get; }
        bool Stopped { get; }
        int TimerInterval { get; set; }

        void Start();
        void Stop();
        List<LoginInfo> GetLoginInfos();

        event ReadersStateChange ReadersStateChange;

        int ReadersCount { get; }
    }

    /// <summary>
    /// Handlers receive reader states keyed by string.
    /// </summary>
    public delegate void ReadersStateChange(IDictionary<string, ESmartCardReaderState> readersState);
}
