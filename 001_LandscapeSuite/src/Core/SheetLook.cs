/*
 * Holds one sheet's per-group display state, plot style and transparency flag, and converts it to
 * and from one string. Pack writes every group in SheetLooks.Groups, unlisted ones as shown;
 * Unpack skips malformed entries, so stray groups survive unpacking but not repacking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>One sheet's harmonize state.
    /// States are shown (S), greyed (G) or hidden (H), per group.</summary>
    public sealed class SheetLook
    {
        public const char Shown = 'S', Grey = 'G', Hidden = 'H';

        public string Name = "";
        public Dictionary<string, char> States = new Dictionary<string, char>(StringComparer.Ordinal);
        public string PlotStyle = "LS-Office.ctb";
        public bool Transparency;

        public char StateOf(string group)
        {
            // A null or absent group reads as shown.
            char c; return States.TryGetValue(group ?? "", out c) ? c : Shown;
        }

        /// <summary>Packed as 'group=S;group=H|plotstyle|1'.</summary>
        public string Pack()
        {
            var sb = new StringBuilder();
            foreach (string g in SheetLooks.Groups)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(g).Append('=').Append(StateOf(g));
            }
            // Pipes are stripped from the plot style so its field cannot split into two.
            return sb.ToString() + "|" + (PlotStyle ?? "").Replace("|", "") + "|" + (Transparency ? "1" : "0");
        }

        public static SheetLook Unpack(string name, string value)
        {
            var look = new SheetLook { Name = name ?? "" };
            var parts = (value ?? "").Split('|');
            foreach (string item in (parts.Length > 0 ? parts[0] : "").Split(';'))
            {
                int eq = item.IndexOf('=');
                // Needs a nonempty name and a character after '='; only that first character is
                // read.
                if (eq > 0 && eq + 1 < item.Length)
                {
                    char st = item[eq + 1];
                    if (st == Shown || st == Grey || st == Hidden) look.States[item.Substring(0, eq)] = st;
                }
            }
            // A blank style field keeps the default; a missing third field leaves transparency
            // off.
            if (parts.Length > 1 && parts[1].Trim().Length > 0) look.PlotStyle = parts[1].Trim();
            if (parts.Length > 2) look.Transparency = parts[2].Trim() == "1";
            return look;
        }

        public SheetLook Copy()
        {
            // States is copied so editing the copy leaves this look's states unchanged.
            return new SheetLook { Name = Name, States = new Dictionary<string, char>(States, StringComparer.Ordinal), PlotStyle = PlotStyle, Transparency = Transparency };
        }
    }
}
