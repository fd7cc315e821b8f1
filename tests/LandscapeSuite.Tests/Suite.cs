using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core.Licence;
using StandIn.Host;

namespace LandscapeSuite.Tests
{
    /// <summary>The suite started once for the run, as the host starts it: the stand-in application with one
    /// drawing, the suite's Initialize, its commands registered. What it says goes to <see cref="Said"/>.</summary>
    internal static class Suite
    {
        static readonly StringWriter Out = new StringWriter();
        static bool _loaded;

        internal static string Said { get { lock (Out) return Out.ToString(); } }

        internal static void Start()
        {
            if (TestRoot.Dir == null) return;
            HostIO.Out = Out;
            Session.Start();
            if (_loaded) return;
            _loaded = true;
            Session.Load(typeof(PluginEntry).Assembly);
        }

        /// <summary>A command run through the dispatcher with its prompts answered, behind a paid licence for this PC.</summary>
        internal static CommandOutcome RunLicensed(string command, params string[] answers)
        {
            Start();
            DateTime now = DateTime.UtcNow;
            Licence.UseForTest(new LicencePayload
            {
                Pc = PcParts.This.Code, Kind = "paid",
                IssuedAt = now.AddDays(-1), EndsAt = now.AddDays(30), OfflineUntil = now.AddDays(7),
            }, now);
            try
            {
                // On the host's kind of thread: AutoCAD runs commands in a single-threaded apartment.
                CommandOutcome outcome = CommandOutcome.Unknown;
                System.Exception thrown = null;
                var t = new System.Threading.Thread(() =>
                {
                    try { outcome = Session.Dispatcher.Run(command, answers); }
                    catch (System.Exception ex) { thrown = ex; }
                });
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                t.Join();
                if (thrown != null) throw thrown;
                return outcome;
            }
            finally { Licence.UseForTest(null, now); }
        }

        internal static Document Drawing => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
    }
}
