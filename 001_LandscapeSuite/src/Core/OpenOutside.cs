using System;
using System.Diagnostics;
using System.IO;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Opening a file the suite wrote in the program that opens it (a report, a PDF, a
    /// spreadsheet). Under a test host, or with no AutoCAD behind the suite, nothing is opened:
    /// the file stays where it was written, and the answer says so.
    /// </summary>
    public static class OpenOutside
    {
        /// <summary>Whether opening is held back here: a test host drives the suite, or it runs
        /// without AutoCAD. With a path, also when that file is not there to open.</summary>
        public static bool Sandboxed(string path)
        {
            if (RealProfileGuard.UnderTestHost || PluginEntry.Headless) return true;
            return path != null && !System.IO.File.Exists(path);
        }

        /// <summary>Opens the file; null when it opened, else why it did not.</summary>
        public static string File(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "there is no file to open";
            if (!System.IO.File.Exists(path)) return "the file is not there";
            if (Sandboxed(path)) return "not opened here: the suite runs without a desktop to open it on";
            try
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                Fault.Note("OpenOutside.File — " + System.IO.Path.GetFileName(path) + " did not open", ex);
                return ex.Message;
            }
        }
    }
}
