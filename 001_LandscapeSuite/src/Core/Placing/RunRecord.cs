/*
 * Holds one laid run: its identity, rule, the handle and print of the edge it follows and of an
 * optional second edge, scale, start rotation, and one RunRecordPiece per placed position. ToText
 * writes it as a "RUN1" header followed by escaped key=value lines and one "P|" line per piece.
 * Parse reads that text back into a new record. From turns a freshly computed RunResult and the
 * handles drawn for it into pieces, pairing them by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Placing
{
    public sealed class RunRecordPiece
    {
        public int Station;
        public int Side;
        public int Row;
        public int Letter;
        public bool Mid;
        public bool Out;
        public double X;
        public double Y;
        public double AngleDeg;
        public double Chainage;
        public string Handle = "";
        /// <summary>
        /// NaN means the piece has no rotation of its own. LayRotDeg then falls back to the run's
        /// StartDeg, and ToText leaves the field off.
        /// </summary>
        public double RotDeg = double.NaN;

        public string Key
        {
            // Side, row, station and the mid flag identify a position. Letter, handle and
            // coordinates are left out, so RunRelay.Plan can match a rebuilt piece to the old one
            // at the same place even if it moved or changed type.
            get { return Side.ToString() + "|" + Row.ToString() + "|" + Station.ToString() + "|" + (Mid ? 1 : 0).ToString(); }
        }

        public RunRecordPiece Copy()
        {
            // MemberwiseClone copies each field one level deep, which for these number, flag and
            // string fields gives a separate piece.
            return (RunRecordPiece)MemberwiseClone();
        }
    }

    public sealed class RunRecord
    {
        public const string Dict = "LS_RUNS";

        public string Id = "";
        public string TypeKey = "";
        public string Name = "";
        public string Rule = "";
        public string EdgeHandle = "";
        public string EdgePrint = "";
        public string OtherHandle = "";
        public string OtherPrint = "";
        public int Side = 1;
        public double MmPerU = 1d;
        public double StartDeg;
        public List<RunRecordPiece> Pieces = new List<RunRecordPiece>();
        public string Kind = "";
        public string Extra = "";
        public List<string> Keys = new List<string>();
        public List<string> Sources = new List<string>();

        public double LayRotDeg(RunRecordPiece p)
        {
            if (p == null || double.IsNaN(p.RotDeg))
                return StartDeg;
            return p.RotDeg;
        }

        public RunRule RuleOf()
        {
            return RunRule.Parse(Rule);
        }

        public string LetterKey(int letter)
        {
            // When Keys has entries they decide alone, and a letter outside them gives "", even
            // letter 0. Without Keys, letter 0 (or a negative one) is the run's TypeKey and higher
            // letters come from the parsed Rule.
            if (Keys != null && Keys.Count > 0)
            {
                if (letter < 0 || letter >= Keys.Count)
                    return "";
                return Keys[letter] ?? "";
            }
            if (letter > 0)
                return RuleOf().LetterKey(letter);
            return TypeKey;
        }

        public string ToText()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("RUN1\n");
            Kv(sb, "id", Id);
            Kv(sb, "type", TypeKey);
            Kv(sb, "name", Name);
            Kv(sb, "rule", Rule);
            Kv(sb, "edge", EdgeHandle);
            Kv(sb, "edgeprint", EdgePrint);
            Kv(sb, "other", OtherHandle);
            Kv(sb, "otherprint", OtherPrint);
            Kv(sb, "side", Side.ToString(inv));
            Kv(sb, "mmperu", MmPerU.ToString("R", inv));
            // kind, extra and keys are written only for a run with a Kind. Otherwise Parse leaves
            // them at their empty defaults.
            if (!string.IsNullOrEmpty(Kind))
            {
                Kv(sb, "kind", Kind);
                Kv(sb, "extra", Extra);
                Kv(sb, "keys", string.Join("\t", (Keys ?? new List<string>()).ToArray()));
            }
            if (Sources != null && Sources.Count > 0)
                Kv(sb, "srcs", string.Join("\t", Sources.ToArray()));
            // A start rotation this close to zero is omitted and reads back as 0.
            if (Math.Abs(StartDeg) > 1e-12)
                Kv(sb, "rot0", StartDeg.ToString("R", inv));
            foreach (var p in Pieces)
            {
                // Eleven fields follow "P". A twelfth, RotDeg, is appended only when it is set,
                // which is why Parse accepts either form. Numbers use the round-trip "R" format in
                // the invariant culture so they read back to the same value.
                sb.Append("P|").Append(p.Handle)
                  .Append('|').Append(p.Station)
                  .Append('|').Append(p.Side)
                  .Append('|').Append(p.Row)
                  .Append('|').Append(p.Letter)
                  .Append('|').Append(p.Mid ? 1 : 0)
                  .Append('|').Append(p.Out ? 1 : 0)
                  .Append('|').Append(p.X.ToString("R", inv))
                  .Append('|').Append(p.Y.ToString("R", inv))
                  .Append('|').Append(p.AngleDeg.ToString("R", inv))
                  .Append('|').Append(p.Chainage.ToString("R", inv))
                  .Append(double.IsNaN(p.RotDeg) ? "" : "|" + p.RotDeg.ToString("R", inv))
                  .Append('\n');
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Only a backslash before "n" or before another backslash is an escape. Any other
                // backslash, including a trailing one, is copied as it stands.
                if (s[i] == '\\' && i + 1 < s.Length && (s[i + 1] == 'n' || s[i + 1] == '\\'))
                {
                    sb.Append(s[i + 1] == 'n' ? '\n' : '\\');
                    i++;
                }
                else
                    sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static void Kv(StringBuilder sb, string k, string v)
        {
            // Backslashes are doubled before newlines are replaced. In the other order, the
            // backslash inserted for a newline would be doubled too, and the newline would read
            // back as a backslash and an "n".
            sb.Append(k).Append('=').Append((v ?? "").Replace("\\", "\\\\").Replace("\n", "\\n")).Append('\n');
        }

        public static RunRecord Parse(string text)
        {
            // Text that is empty or lacks the RUN1 header gives null, not an empty record.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("RUN1", StringComparison.Ordinal))
                return null;
            var inv = CultureInfo.InvariantCulture;
            var rec = new RunRecord();
            foreach (string line in text.Split('\n'))
            {
                if (line.Length == 0 || line == "RUN1")
                    continue;
                if (line.StartsWith("P|", StringComparison.Ordinal))
                {
                    string[] f = line.Split('|');
                    // Lines with fewer fields than a full piece are dropped. A number that fails
                    // to parse is left as 0, because TryParse writes its default on failure.
                    if (f.Length < 12)
                        continue;
                    var p = new RunRecordPiece { Handle = f[1] };
                    int.TryParse(f[2], NumberStyles.Integer, inv, out p.Station);
                    int.TryParse(f[3], NumberStyles.Integer, inv, out p.Side);
                    int.TryParse(f[4], NumberStyles.Integer, inv, out p.Row);
                    int.TryParse(f[5], NumberStyles.Integer, inv, out p.Letter);
                    p.Mid = f[6] == "1";
                    p.Out = f[7] == "1";
                    double.TryParse(f[8], NumberStyles.Float, inv, out p.X);
                    double.TryParse(f[9], NumberStyles.Float, inv, out p.Y);
                    double.TryParse(f[10], NumberStyles.Float, inv, out p.AngleDeg);
                    double.TryParse(f[11], NumberStyles.Float, inv, out p.Chainage);
                    double rot;
                    if (f.Length > 12 && double.TryParse(f[12], NumberStyles.Float, inv, out rot))
                        p.RotDeg = rot;
                    rec.Pieces.Add(p);
                    continue;
                }
                int eq = line.IndexOf('=');
                // A line with no '=' or with an empty key is skipped. Unknown keys fall through
                // the switch, so extra lines are ignored.
                if (eq <= 0)
                    continue;
                string key = line.Substring(0, eq);
                // Escapes are read in one pass, so a written "\\n" comes back as a backslash then "n".
                string value = Unescape(line.Substring(eq + 1));
                switch (key)
                {
                    case "id": rec.Id = value; break;
                    case "type": rec.TypeKey = value; break;
                    case "name": rec.Name = value; break;
                    case "rule": rec.Rule = value; break;
                    case "edge": rec.EdgeHandle = value; break;
                    case "edgeprint": rec.EdgePrint = value; break;
                    case "other": rec.OtherHandle = value; break;
                    case "otherprint": rec.OtherPrint = value; break;
                    // A side or mmperu that fails to parse becomes 0, replacing the defaults of 1.
                    case "side": int.TryParse(value, NumberStyles.Integer, inv, out rec.Side); break;
                    case "mmperu": double.TryParse(value, NumberStyles.Float, inv, out rec.MmPerU); break;
                    case "kind": rec.Kind = value; break;
                    case "extra": rec.Extra = value; break;
                    // An empty value gives an empty list rather than a list holding one empty key.
                    case "keys": rec.Keys = value.Length == 0 ? new List<string>() : value.Split('\t').ToList(); break;
                    case "srcs": rec.Sources = value.Length == 0 ? new List<string>() : value.Split('\t').ToList(); break;
                    case "rot0": double.TryParse(value, NumberStyles.Float, inv, out rec.StartDeg); break;
                }
            }
            return rec;
        }

        public static List<RunRecordPiece> From(RunResult res, IList<string> handles)
        {
            var list = new List<RunRecordPiece>();
            for (int i = 0; i < res.Pieces.Count; i++)
            {
                RunPiece p = res.Pieces[i];
                list.Add(new RunRecordPiece
                {
                    Handle = handles == null || i >= handles.Count ? "" : handles[i] ?? "",
                    Station = p.Station,
                    Side = p.Side,
                    Row = p.Row,
                    Letter = p.Letter,
                    Mid = p.Mid,
                    X = p.X,
                    Y = p.Y,
                    AngleDeg = p.AngleDeg,
                    Chainage = p.Chainage,
                    RotDeg = p.RotDeg,
                });
            }
            return list;
        }
    }
}
