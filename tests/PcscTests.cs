/*
 * Runs the smart-card reader classes against a real pcscd with two virtual readers, started by
 * pcsc.sh. PcscFixture starts the daemon in a fresh temporary folder for each test class and puts
 * a card with a chosen ATR in the first reader. It offers CardOut, CardIn and raw Script calls,
 * and Dispose stops the daemon and deletes the folder. Tests that remove the card or stop the
 * daemon restore it in finally, so later tests in the class again find a card in the first reader.
 * Polling tests wait through WaitFor, and timer-driven watchers are stopped twice through
 * StopTimer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
	/// <summary>pcscd with the virtual readers and a card in the first, run by stubs/pcsc.sh; by default the card
	/// presents the Gemalto ATR of ATR.xml.</summary>
	public class PcscFixture : IDisposable
	{
		/// <summary>
		/// These are the reader names as pcscd reports them; the first holds the card and the
		/// second stays empty.
		/// </summary>
		public const string Reader = "Virtual PCD 00 00", EmptyReader = "Virtual PCD 00 01";
		/// <summary>
		/// Root is the nearest ancestor of the output folder that holds the script; RunDir is this
		/// fixture's own daemon folder.
		/// </summary>
		public readonly string Atr, Root, RunDir;

		/// <summary>
		/// xUnit builds class fixtures through this public constructor, which takes the ATR from
		/// ATR.xml.
		/// </summary>
		public PcscFixture() : this(GemaltoAtr()) { }

		private static string GemaltoAtr()
		{
			var atrXml = new XmlDocument();
			atrXml.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ATR.xml"));
			// The XPath picks the ATR child of the first SmartCard element with that cardType;
			// with no match, SelectSingleNode gives null and InnerText throws.
			return atrXml.SelectSingleNode("//SmartCard[@cardType='Gemalto']/ATR").InnerText;
		}

		/// <summary>
		/// Internal, so TokenFixture can start the daemon with another ATR.
		/// </summary>
		internal PcscFixture(string atr)
		{
			Atr = atr;
			Root = AppDomain.CurrentDomain.BaseDirectory;
			// Climbs one folder per pass. TrimEnd drops a trailing slash so that GetDirectoryName
			// returns the parent: "/r/t/bin/" becomes "/r/t/bin" and then "/r/t".
			while (!File.Exists(Path.Combine(Root, "stubs", "pcsc.sh")))
				Root = Path.GetDirectoryName(Root.TrimEnd('/'));
			// The "N" format gives 32 hex digits without hyphens, so each fixture gets a folder of
			// its own.
			RunDir = Path.Combine(Path.GetTempPath(), "pcsc-" + Guid.NewGuid().ToString("N"));
			Script("start " + RunDir + " " + Atr);
		}

		public void Script(string args)
		{
			// Runs from Root because the script path is relative; stderr is captured for the error
			// message.
			var psi = new ProcessStartInfo("bash", "stubs/pcsc.sh " + args) { UseShellExecute = false, WorkingDirectory = Root, RedirectStandardError = true };
			using (Process p = Process.Start(psi))
			{
				// Stderr is drained before WaitForExit, so a child that fills the pipe cannot
				// block the wait.
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0) throw new Exception("pcsc.sh " + args + ": " + err);
			}
		}

		/// <summary>
		/// "nocard" empties the first reader; "card" puts the fixture's ATR back in it.
		/// </summary>
		public void CardOut() => Script("nocard " + RunDir);
		public void CardIn() => Script("card " + RunDir + " " + Atr);

		public void Dispose()
		{
			// The daemon is stopped before the folder it uses is deleted.
			Script("stop " + RunDir);
			Directory.Delete(RunDir, true);
		}
	}

	public class PcscTests : IClassFixture<PcscFixture>
	{
		private readonly PcscFixture _f;

		public PcscTests(PcscFixture f)
		{
			_f = f;
		}

		/// <summary>
		/// Polls up to 100 times at 100 ms, about 10 seconds, then checks once more so the result
		/// reflects the final state.
		/// </summary>
		private static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}

		/// <summary>The viewer restarts its timer after a tick that is under way; a second Stop catches that.</summary>
		private static void StopTimer(Action stop)
		{
			stop();
			// The pause lets a tick that is under way finish and restart the timer before the
			// second Stop.
			Thread.Sleep(500);
			stop();
		}

		[Fact]
		public void Viewer_CountsReaders_ReportsCardInThenCardOut()
		{
			// what the viewer told at each state change: the reader's state, AnyCardIn, ReadersCount
			var seen = new List<Tuple<ESmartCardReaderState, bool, int>>();
			var viewer = new SmartCardViewer();
			viewer.ReadersStateChange += states =>
			{
				// The handler runs on the viewer's timer thread, so the list is locked. Each entry
				// pairs the first reader's state with the viewer's totals at that moment.
				lock (seen) seen.Add(Tuple.Create(states[PcscFixture.Reader], viewer.AnyCardIn, viewer.ReadersCount));
			};
			// Gives the most recent entry with the given state, or null if there is none yet.
			Func<ESmartCardReaderState, Tuple<ESmartCardReaderState, bool, int>> last = state =>
			{
				lock (seen) return seen.FindLast(s => s.Item1 == state);
			};
			viewer.Start();
			try
			{
				Assert.True(WaitFor(() => last(ESmartCardReaderState.CardIn) != null));
				// Two readers are counted although only one holds a card.
				Assert.Equal(Tuple.Create(ESmartCardReaderState.CardIn, true, 2), last(ESmartCardReaderState.CardIn));

				_f.CardOut();
				Assert.True(WaitFor(() => last(ESmartCardReaderState.CardOut) != null));
				Assert.Equal(Tuple.Create(ESmartCardReaderState.CardOut, false, 2), last(ESmartCardReaderState.CardOut));
			}
			finally
			{
				StopTimer(viewer.Stop);
				// The card goes back in so that later tests start with the fixture's state.
				_f.CardIn();
			}
		}

		[Fact]
		public void Notifier_ResolvesReaderStatesAndCardTypeFromReportedAtr()
		{
			var detector = new SmartCardDetector();
			// CheckReaders is one synchronous pass, so the results can be read at once without
			// waiting.
			detector.Notifier.CheckReaders();

			Assert.Equal(2, detector.ReaderCount);
			SmartCardReader reader = detector.Reader(PcscFixture.Reader);
			Assert.Equal(ESmartCardReaderState.CardIn, reader.ReaderState);
			// ReadATR gives the ATR as the same hex string the fixture passed to the script.
			Assert.Equal(_f.Atr, reader.SmartCard.ReadATR());
			Assert.IsType<GemaltoSmartCard>(reader.SmartCard.CardType);
			Assert.True(detector.AnyCardIn);
			// CardCount counts readers holding a card: one of two here.
			Assert.Equal(1, detector.CardCount);

			SmartCardReader empty = detector.Reader(PcscFixture.EmptyReader);
			Assert.Equal(ESmartCardReaderState.CardOut, empty.ReaderState);
			// The empty reader still has a SmartCard object, but with no card type.
			Assert.Null(empty.SmartCard.CardType);

			_f.CardOut();
			try
			{
				// A second pass is needed before the removal shows.
				detector.Notifier.CheckReaders();
				Assert.Equal(ESmartCardReaderState.CardOut, detector.Reader(PcscFixture.Reader).ReaderState);
				Assert.False(detector.AnyCardIn);
				Assert.Equal(0, detector.CardCount);
			}
			finally
			{
				_f.CardIn();
			}
		}

		[Fact]
		public void Detector_WithoutDaemon_StaysUninitializedWithNoReaders()
		{
			// Stops pcscd itself; the next test in the class needs it back, hence the start in
			// finally.
			_f.Script("stop " + _f.RunDir);
			try
			{
				var detector = new SmartCardDetector();
				detector.Notifier.CheckReaders();
				// Without the daemon, the detector reports itself uninitialized with no readers
				// instead of throwing.
				Assert.False(detector.Initialized);
				Assert.Equal(0, detector.ReaderCount);
				Assert.False(detector.AnyCardIn);
			}
			finally
			{
				_f.Script("start " + _f.RunDir + " " + _f.Atr);
			}
		}

		[Fact]
		public void Pinger_ReadsWhenCardIsIn_ReportsCardOut()
		{
			var pinger = new SCPinger(false, true);
			int reads = 0;
			// The event fires on another thread, hence Interlocked.
			pinger.OnStopReading += (s, e) => Interlocked.Increment(ref reads);
			pinger.StartTracking();
			try
			{
				Assert.True(WaitFor(() => reads > 0));
				// Either status counts as a completed read of the card.
				Assert.Contains(pinger.CardStatus, new[] { CardStatus.CardEmpty, CardStatus.CardOk });

				_f.CardOut();
				Assert.True(WaitFor(() => pinger.CardStatus == CardStatus.CardOut));
				// After removal the pinger keeps no logins.
				Assert.Empty(pinger.Logins);
			}
			finally
			{
				StopTimer(pinger.StopTracking);
				_f.CardIn();
			}
		}

		// A card of no known type: the reader's status says so, and the watching goes on.
		[Fact]
		public void Pinger_UnknownCard_KeepsTrackingUntilCardOut()
		{
			// Replaces the card with one whose ATR no card type matches.
			_f.Script("card " + _f.RunDir + " 3B021450");
			var pinger = new SCPinger(false, true);
			pinger.StartTracking();
			try
			{
				// UnknownCard does not end tracking: the same pinger later sees the removal.
				Assert.True(WaitFor(() => pinger.CardStatus == CardStatus.UnknownCard));
				_f.CardOut();
				Assert.True(WaitFor(() => pinger.CardStatus == CardStatus.CardOut));
			}
			finally
			{
				StopTimer(pinger.StopTracking);
				// CardIn restores the fixture's ATR, not the unknown one.
				_f.CardIn();
			}
		}

		// A card finalized after the reader got another one leaves the new one in place.
		[Fact]
		public void Reader_KeepsItsNewCard_WhenTheOldOneIsFinalized()
		{
			// "R" is no pcscd reader; this test needs no daemon.
			var reader = new SmartCardReader(new SmartCardDetector(), "R");
			var card = new SmartCard(reader);
			reader.SmartCard = card;
			// The collection and finalizer wait let any SmartCard the reader held before the
			// assignment be finalized; card itself stays referenced.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Same(card, reader.SmartCard);
		}

		[Fact]
		public void ResolveReaderState_PresentGivesCardIn_FlagsOnNextPass_AbsentResets()
		{
			var reader = new SmartCardReader(new SmartCardDetector(), "R");
			// Flags are combined into the uint form that ResolveReaderState takes.
			uint inUse = (uint)(SCStates.Present | SCStates.InUse);

			reader.ResolveReaderState(inUse);
			Assert.Equal(ESmartCardReaderState.CardIn, reader.ReaderState);
			// The first pass with InUse only gives CardIn; CardInUse is set on the second pass
			// with the same flags.
			Assert.False(reader.CardInUse);

			reader.ResolveReaderState(inUse);
			Assert.True(reader.CardInUse);
			// A card in use is not available.
			Assert.False(reader.CardAvailable);

			reader.ResolveReaderState((uint)SCStates.Present);
			// Present without InUse makes it available again.
			Assert.True(reader.CardAvailable);

			reader.ResolveReaderState((uint)SCStates.Changed);
			// Changed alone, with neither Present nor Empty, leaves the state at CardIn.
			Assert.Equal(ESmartCardReaderState.CardIn, reader.ReaderState);

			reader.ResolveReaderState((uint)(SCStates.Empty | SCStates.Changed));
			// Empty resets the state to CardOut and clears availability.
			Assert.Equal(ESmartCardReaderState.CardOut, reader.ReaderState);
			Assert.False(reader.CardAvailable);
		}
	}
}
