using System;
using System.Globalization;

namespace LandscapeSuite.Core.SendOut
{
    /// <summary>The way the suite has AutoCAD write a sheet set's PDFs: the built-in PUBLISH command.</summary>
    public static class PublishSend
    {
        /// <summary>The system variable set for the duration of a send.</summary>
        public const string TransparencyVar = "PLOTTRANSPARENCYOVERRIDE";
        /// <summary>For a send, always: 1 = on.</summary>
        public const int TransparencyForSend = 1;

        /// <summary>What the PUBLISH command is given: "_.-PUBLISH" (the dash asks for the command-line prompts instead
        ///  of the dialog), then the sheet list file with forward slashes. Null when there is no file.</summary>
        public static string CommandText(string dsdPath)
        {
            string p = (dsdPath ?? "").Trim().Trim('"').Trim();
            if (p.Length == 0) return null;
            // Backslashes become forward slashes, and each newline answers one command-line
            // prompt.
            return "_.-PUBLISH\n" + p.Replace('\\', '/') + "\n";
        }

        /// <summary>Whether the variable has to be set for a send: only a value that is not already the
        ///  send's costs a set. A missing or non-integer value is left alone.</summary>
        public static bool NeedsSetting(object userValue)
        {
            if (userValue == null) return false;
            int v;
            // Conversion failure leaves the variable untouched: the send goes ahead without
            // setting it.
            try { v = Convert.ToInt32(userValue, CultureInfo.InvariantCulture); }
            catch { return false; } // non-integer reads are reported, not repositioned
            return v != TransparencyForSend;
        }

        /// <summary>Putting the variable back after a send: exactly one of the endings below takes the restore,
        ///  whichever comes first.</summary>
        public sealed class PutBack
        {
            private bool _began;
            private bool _done;
            public bool Done { get { return _done; } }

            public void Began() { _began = true; }

            /// <summary>The command ended before the publish process began: this ending takes the restore only then.</summary>
            public bool CommandEnded() { return !_began && Take(); }
            /// <summary>The command was cancelled.</summary>
            public bool CommandCancelled() { return Take(); }
            /// <summary>The publish is over.</summary>
            public bool PublishOver() { return Take(); }
            /// <summary>The watch gave up waiting.</summary>
            public bool GaveUp() { return Take(); }

            /// <summary>
            /// Only the first caller gets true; every later ending is refused, so the variable is
            /// restored exactly once.
            /// </summary>
            private bool Take()
            {
                if (_done) return false;
                _done = true;
                return true;
            }
        }
    }
}
