using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A command a release cannot be trusted with yet. Each returns at once and says so,
    /// instead of opening something that waits, or drawing something unfounded. One file so
    /// releasing is a single edit.
    /// </summary>
    internal static class Frozen
    {
        // The commands held back from a release, each with the name it is refused under.
        internal static readonly string[][] List = new string[][]
        {
            new string[] { "LSPRESENT",    "Presentation" },
            new string[] { "LSPRESSET",    "Presentation Settings" },
            new string[] { "LSPRESPALETTE", "Presentation Palette" },
            new string[] { "LSBOARD",      "Furniture Board" },
            new string[] { "LSBOARDPDF",   "Furniture Board" },
            new string[] { "LSTEST",       "Test" },
            new string[] { "LSPRESLOOK",   "Presentation" },
            new string[] { "LSLIBLOOK",    "Presentation" },
        };

        // Found, not said. The owner pc still gets everything.
        private static int _owner = -1;

        internal static bool OwnerPc
        {
            get
            {
                // The file check runs once per session: -1 means not yet looked, then 1 or 0 is
                // kept, so adding or removing the file takes effect only after a reload.
                if (_owner < 0)
                {
                    bool o = false;
                    try
                    {
                        string dir = System.IO.Path.GetDirectoryName(
                            typeof(Frozen).Assembly.Location);
                        // An empty directory, as for an assembly loaded from bytes, counts as not
                        // the owner pc rather than probing the current folder.
                        o = !string.IsNullOrEmpty(dir) && System.IO.File.Exists(
                            System.IO.Path.Combine(dir, "LandscapeSuite.OwnerTools.dll"));
                    }
                    catch { o = false; }
                    // Any failure reading the location or the disk is kept as 0, so a broken check
                    // hides the listed commands and is not retried.
                    _owner = o ? 1 : 0;
                }
                return _owner == 1;
            }
        }

        // A command shows unless it is on the list and this is not the owner pc.
        internal static bool Shows(string command) { return !Hides(command, OwnerPc); }
        internal static bool ShowsAny(params string[] commands)
        {
            // True when at least one of the commands shows; an empty argument list gives false.
            foreach (string c in commands) if (Shows(c)) return true;
            return false;
        }

        /// <summary>
        /// The name shown when a command is refused, matched without regard to case; null for a
        /// blank command or one not on the list.
        /// </summary>
        internal static string NameOf(string command)
        {
            if (string.IsNullOrEmpty(command)) return null;
            // The first row that matches wins, so a command listed twice is refused under its
            // first name.
            foreach (string[] c in List)
                if (string.Equals(c[0], command, StringComparison.OrdinalIgnoreCase)) return c[1];
            return null;
        }

        /// <summary>True for every command on the list, on a build everyone gets.</summary>
        internal static bool Hides(string command, bool ownerPc) { return !ownerPc && NameOf(command) != null; }

        internal static string Line(string command, bool ownerPc)
        {
            // Null means the command runs: either it is not on the list, or this is the owner pc.
            if (!Hides(command, ownerPc)) return null;
            return NameOf(command) + " comes in a later update.";
        }

        /// <summary>Says why, and returns true — for a command method to open with.</summary>
        internal static bool Refuse(string command)
        {
            string line = Line(command, OwnerPc);
            if (line == null) return false;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no open drawing there is nowhere to write, but the command is still
                // refused.
                if (doc != null) doc.Editor.WriteMessage("\n" + line + "\n");
            }
            catch { }
            // True even when the message could not be written, so the calling command still stops.
            return true;
        }
    }
}
