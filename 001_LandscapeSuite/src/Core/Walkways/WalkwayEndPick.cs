using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// What an end of a walkway is to be where it meets a crossing — a kerb cut, a cut through, or a
    /// surface's own word. The console and the lay both read these words.
    /// </summary>
    public sealed class WalkwayEndPick
    {
        /// <summary>The crossing an end stands against, whichever of the two it is.</summary>
        public string CrossingId = "";
        /// <summary>"Kerb Cut" or "Cut Through", or a surface's own word.</summary>
        public string Word = "";
        /// <summary>The run's own middle, at the last show — the hand the console starts from.</summary>
        public LayPt Mid;
        /// <summary>The half span it was shown with, so the editor keeps the size when it is moved.</summary>
        public double HalfRunMm;

        public const string KerbCut = "Kerb Cut", CutThrough = "Cut Through";
        public bool IsKerbCut => Word == KerbCut;
        public bool IsCutThrough => Word == CutThrough;
        /// <summary>A surface's material word — empty for a kerb cut or a cut through.</summary>
        public string TypeWord => IsKerbCut || IsCutThrough ? "" : Word;

        /// <summary>
        /// Fields are split by '|', so a crossing id or word holding '|' would shift every later
        /// field when read back.
        /// </summary>
        public string ToWord() => CrossingId + "|" + Word + "|" + Mid.X.ToString("R", Inv) + "," + Mid.Y.ToString("R", Inv) + "|"
            + HalfRunMm.ToString("R", Inv);
        public static WalkwayEndPick Parse(string s)
        {
            var f = (s ?? "").Split('|');
            // At least four fields and a crossing id are required; any fields past the fourth are
            // ignored.
            if (f.Length < 4 || f[0].Length == 0) return null;
            var m = f[2].Split(',');
            // All three numbers must parse, or the whole pick is rejected rather than left half
            // filled.
            if (m.Length != 2 || !double.TryParse(m[0], NumberStyles.Float, Inv, out double x)
                || !double.TryParse(m[1], NumberStyles.Float, Inv, out double y)
                || !double.TryParse(f[3], NumberStyles.Float, Inv, out double h)) return null;
            return new WalkwayEndPick { CrossingId = f[0], Word = f[1], Mid = new LayPt(x, y), HalfRunMm = h };
        }
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
