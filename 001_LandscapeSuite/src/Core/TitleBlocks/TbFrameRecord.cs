using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// The border a title block was fitted against, recorded where the block goes: one
    /// line of text with the signature of the block version that wrote it, four numbers,
    /// the border's file name and id, and the names it carried before.
    /// </summary>
    public sealed class TbFrameRecord
    {
        /// <summary>The border's left edge and top.</summary>
        public double Sx0, STop;

        /// <summary>The offset to model space.</summary>
        public double Dx, Dy;

        public string Sig = "";

        public string File = "", Id = "";

        /// <summary>Names the border carried before its present one, newest first, at most eight.</summary>
        public List<string> Was = new List<string>();

        public bool Ready { get { return File.Length > 0; } }

        /// <summary>The mapping and the name it was read from — a changed mapping changes
        /// the text.</summary>
        public string Mark { get { return Ready ? Geo + "|" + File : "none"; } }

        /// <summary>Whether a label's name is this border — its present name or one it
        /// carried before.</summary>
        public bool Names(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            if (string.Equals(fileName, File, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string w in Was)
                if (string.Equals(fileName, w, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The border carried a new name: the old one is remembered first, the
        /// new one leaves the remembered names.</summary>
        public void RenamedTo(string name)
        {
            // A repeat of the present name changes nothing and leaves Was in its order.
            if (string.IsNullOrEmpty(name) || string.Equals(name, File, StringComparison.OrdinalIgnoreCase)) return;
            // The old name goes first only once, keeping the list newest-first without duplicates.
            if (File.Length > 0 && !Was.Any(w => string.Equals(w, File, StringComparison.OrdinalIgnoreCase)))
                Was.Insert(0, File);
            // The new name is removed from the remembered names so a border renamed back is not
            // matched twice.
            Was.RemoveAll(w => string.Equals(w, name, StringComparison.OrdinalIgnoreCase));
            // The list is capped at eight; the oldest names fall off the end.
            if (Was.Count > 8) Was.RemoveRange(8, Was.Count - 8);
            File = name;
        }

        public string Geo
        {
            get
            {
                return !Ready ? "none" :
                    N(Sx0) + "," + N(STop) + "," + N(Dx) + "," + N(Dy);
            }
        }

        /// <summary>
        /// The marker is rounded to 0.01, so moves smaller than that leave Mark unchanged.
        /// </summary>
        static string N(double d) { return Math.Round(d, 2).ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>v2|signature|sx0|stop|dx|dy|file|id|was;was… — the signature of the block
        /// version that wrote it; a record it cannot read is no record at all.</summary>
        public string ToText()
        {
            return "v2|" + Sig + "|" + R(Sx0) + "|" + R(STop) + "|" + R(Dx) + "|" + R(Dy)
                + "|" + Clean(File) + "|" + Clean(Id)
                + "|" + string.Join(";", Was.Select(Clean).Where(w => w.Length > 0).ToArray());
        }
        /// <summary>
        /// The stored text keeps six decimal places with round-trip formatting, so Read restores
        /// what was written.
        /// </summary>
        static string R(double d) { return Math.Round(d, 6).ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>The text splits on | and ;, which a file name may carry — blank them.</summary>
        static string Clean(string s) { return (s ?? "").Replace("|", " ").Replace(";", " ").Trim(); }

        public static TbFrameRecord Read(string raw)
        {
            TbFrameRecord r = new TbFrameRecord();
            if (string.IsNullOrEmpty(raw)) return r;
            string[] f = raw.Split('|');
            // Both "v1" and "v2" are accepted. Anything shorter than seven fields, or with another
            // tag, yields an empty record that is not Ready.
            if (f.Length < 7 || (f[0] != "v1" && f[0] != "v2")) return r;
            double sx0, st, dx, dy;
            // If any of the four numbers fails to parse, the record is empty as a whole, with no
            // partial fill.
            if (!double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out sx0)
                || !double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out st)
                || !double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                || !double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out dy)) return r;
            r.Sig = f[1]; r.Sx0 = sx0; r.STop = st; r.Dx = dx; r.Dy = dy; r.File = f[6].Trim();
            // The id and the old names are optional trailing fields, so shorter lines still read.
            if (f.Length > 7) r.Id = f[7].Trim();
            if (f.Length > 8)
                r.Was = f[8].Split(';').Select(w => w.Trim()).Where(w => w.Length > 0).ToList();
            return r;
        }
    }
}
