/*
 * Turns a tag-engine input into a self-contained JSON text and back. Save picks a file name from
 * the target kinds and writes the output of Write to a fixed path in the temp folder. Write builds
 * the text in one StringBuilder through small local helpers for numbers, strings and point rings,
 * renaming ids and codes and shifting coordinates as it goes. Read parses that text with the Json
 * helper and rebuilds a TidyInput field by field. Read expects the key layout Write produces and
 * does not undo the renaming or the shift, so a run played back from the file uses the shifted
 * frame and the token ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Core;

namespace LandscapeSuite.Annotation.Tidy
{
    // The tag engine's input as it was handed over, printed as JSON with every number in full
    // and nothing shortened, so a run can be played back elsewhere. Ids and codes are replaced
    // by the order they first appear, and everything is shifted to the working area's own zero,
    // which erases which drawing it was. The file goes to the temp folder only.
    internal static class TidyDump
    {
        internal static void Save(TidyInput inp)
        {
            // Any failure in building or writing the file is swallowed, so a failed dump never
            // interrupts the caller.
            try
            {
                // Nothing is written for an empty input, so the previous file of that kind stays
                // as it was.
                if (inp == null || inp.Targets == null || inp.Targets.Count == 0) return;
                // The hatches file is used only when every target is an area; a single block or
                // mixed target sends the dump to the blocks file. Each kind keeps only its latest
                // run, because the fixed file name is overwritten each time.
                bool areas = inp.Targets.TrueForAll(t => t.Kind == TidyKind.Area);
                string name = (areas ? "hatches" : "blocks");
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LandscapeSuite");
                Directory.CreateDirectory(dir);
                File.WriteAllText(System.IO.Path.Combine(dir, "tidy-last-" + name + ".json"), TidyDump.Write(inp));
            }
            catch { }
        }

        // The text alone, no temp folder.
        internal static string Write(TidyInput inp)
        {
            // Ids and codes are numbered in two separate maps, so their counters are independent.
            // Both maps are keyed ordinally, so ids that differ only in case get different tokens.
            Dictionary<string, string> ids = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ids become i0, i1, and so on, in order of first sight. One map serves targets,
            // members, crowns, hatches, covers and fixed entries, so an id keeps the same token
            // wherever it recurs. For example, A7, B2, A7 gives i0, i1, i0. Null passes through as
            // null.
            Func<string, string> id = delegate(string s)
            { if (s == null) return null; string v; if (!ids.TryGetValue(s, out v)) { v = "i" + ids.Count; ids[s] = v; } return v; };
            // Codes start at C1 rather than C0: the first code seen becomes C1 and the next new
            // one C2.
            Func<string, string> cd = delegate(string s)
            { if (s == null) return null; string v; if (!codes.TryGetValue(s, out v)) { v = "C" + (codes.Count + 1); codes[s] = v; } return v; };
            // The lower corner of the bounds becomes the new zero. With bounds from 1000,500 to
            // 1300,700, a point at 1050,520 is written as 50,20 and the bounds as [0,0,300,200].
            // Radii, K, M and Ink are sizes rather than positions, so they are written unshifted.
            double ox = inp.Bounds.X0, oy = inp.Bounds.Y0;
            StringBuilder sb = new StringBuilder();
            // The round-trip format keeps every digit Read needs to get back the same double. NaN
            // and infinities have no JSON form, so they are written as 0.
            Action<double> num = delegate(double v)
            { sb.Append(double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("R", Inv)); };
            Action<string> str = delegate(string v) { Json.Str(sb, v); };
            // A ring is flattened into one array of the form x,y,x,y,...; Read rebuilds the points
            // by taking the values in pairs.
            Action<Pt[]> ring = delegate(Pt[] r)
            { sb.Append('['); for (int i = 0; i < r.Length; i++) { if (i > 0) sb.Append(','); num(r[i].X - ox); sb.Append(','); num(r[i].Y - oy); } sb.Append(']'); };
            // A null list is written as JSON null, which Read turns back into null rather than
            // into an empty list.
            Action<List<Pt[]>> rings = delegate(List<Pt[]> l)
            { if (l == null) { sb.Append("null"); return; } sb.Append('['); for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(','); ring(l[i]); } sb.Append(']'); };
            sb.Append("{\"note\":\"the tag engine's input as Tag All handed it, numbers only; his PC only, never in the repository\"");
            sb.Append(",\"K\":"); num(inp.K); sb.Append(",\"M\":"); num(inp.M);
            sb.Append(",\"bounds\":["); num(0); sb.Append(','); num(0); sb.Append(','); num(inp.Bounds.X1 - ox); sb.Append(','); num(inp.Bounds.Y1 - oy); sb.Append(']');
            sb.Append(",\"targets\":[");
            for (int i = 0; i < inp.Targets.Count; i++)
            {
                TidyTarget t = inp.Targets[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":"); str(id(t.Id)); sb.Append(",\"code\":"); str(cd(t.Code));
                sb.Append(",\"kind\":"); sb.Append((int)t.Kind);
                sb.Append(",\"x\":"); num(t.X - ox); sb.Append(",\"y\":"); num(t.Y - oy); sb.Append(",\"r\":"); num(t.R);
                sb.Append(",\"rings\":"); rings(t.Rings); sb.Append(",\"wire\":"); rings(t.Wire);
                // Ink is written only when it is positive. Read gets 0 for the missing key, so a
                // zero or negative ink comes back as 0.
                if (t.Ink > 0) { sb.Append(",\"ink\":"); num(t.Ink); }
                sb.Append(",\"members\":");
                if (t.Members == null) sb.Append("null");
                else
                {
                    sb.Append('[');
                    for (int m = 0; m < t.Members.Count; m++)
                    {
                        TidyMember x = t.Members[m];
                        if (m > 0) sb.Append(',');
                        sb.Append("{\"id\":"); str(id(x.Id)); sb.Append(",\"x\":"); num(x.X - ox); sb.Append(",\"y\":"); num(x.Y - oy); sb.Append(",\"r\":"); num(x.R);
                        sb.Append('}');
                    }
                    sb.Append(']');
                }
                sb.Append('}');
            }
            sb.Append("],\"crowns\":[");
            for (int i = 0; i < inp.Crowns.Count; i++)
            {
                TidyCrown c = inp.Crowns[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":"); str(id(c.Id));
                sb.Append(",\"x\":"); num(c.X - ox); sb.Append(",\"y\":"); num(c.Y - oy); sb.Append(",\"r\":"); num(c.R);
                sb.Append('}');
            }
            sb.Append("],\"keepOff\":"); rings(inp.KeepOff);
            sb.Append(",\"hatches\":[");
            for (int i = 0; i < inp.Hatches.Count; i++)
            {
                TidyHatch h = inp.Hatches[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":"); str(id(h.Id)); sb.Append(",\"code\":"); str(cd(h.Code)); sb.Append(",\"rings\":"); rings(h.Rings); sb.Append('}');
            }
            // The covers key is written only when there are covers. The bracket that closes the
            // hatches array is therefore emitted either here or at the existing key.
            if (inp.Covers != null && inp.Covers.Count > 0)
            {
                sb.Append("],\"covers\":[");
                for (int i = 0; i < inp.Covers.Count; i++)
                {
                    TidyHatch h = inp.Covers[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"id\":"); str(id(h.Id)); sb.Append(",\"rings\":"); rings(h.Rings); sb.Append('}');
                }
            }
            // This leading bracket closes whichever array is still open, hatches or covers.
            sb.Append("],\"existing\":[");
            for (int i = 0; i < inp.Existing.Count; i++)
            {
                TidyExisting e = inp.Existing[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"box\":[");
                num(e.X0 - ox); sb.Append(','); num(e.Y0 - oy); sb.Append(','); num(e.X1 - ox); sb.Append(','); num(e.Y1 - oy);
                sb.Append("],\"lines\":"); rings(e.Lines); sb.Append('}');
            }
            sb.Append("],\"fixed\":[");
            for (int i = 0; i < inp.Fixed.Count; i++)
            {
                TidyFixed f = inp.Fixed[i];
                if (i > 0) sb.Append(',');
                // The target id goes through the same map as the targets' own ids, so it carries
                // the same token as the target it refers to.
                sb.Append("{\"target\":"); str(id(f.TargetId)); sb.Append(",\"x\":"); num(f.X - ox); sb.Append(",\"y\":"); num(f.Y - oy);
                sb.Append('}');
            }
            // A missing options object is written as a default one, so Read always finds the o
            // key.
            TidyOptions o = inp.O ?? new TidyOptions();
            sb.Append("],\"o\":{\"layout\":"); str(o.Layout); sb.Append(",\"group\":"); sb.Append(o.Group ? "true" : "false");
            sb.Append(",\"side\":"); str(o.Side);
            sb.Append(",\"landing\":"); num(o.Landing); sb.Append(",\"landMin\":"); num(o.LandMin); sb.Append(",\"landMax\":"); num(o.LandMax);
            sb.Append(",\"tagGap\":"); num(o.TagGap); sb.Append(",\"corridor\":"); num(o.Corridor);
            sb.Append(",\"stack\":"); sb.Append(o.Stack ? "true" : "false");
            sb.Append(",\"makeRoom\":"); sb.Append(o.MakeRoom ? "true" : "false");
            sb.Append(",\"gather\":"); sb.Append(o.Gather ? "true" : "false");
            sb.Append(",\"offPlants\":"); sb.Append(o.OffPlants ? "true" : "false");
            sb.Append(",\"steadiness\":"); sb.Append(o.Steadiness ? "true" : "false");
            // AreaSpots is always written here; Read falls back to 60 only for a file that lacks
            // it.
            sb.Append(",\"seconds\":"); num(o.Seconds); sb.Append(",\"areaSpots\":"); sb.Append(o.AreaSpots);
            if (o.Bubble != null) { sb.Append(",\"bubble\":{\"hw\":"); num(o.Bubble.HW); sb.Append(",\"hh\":"); num(o.Bubble.HH); sb.Append(",\"dy\":"); num(o.Bubble.Dy); sb.Append(",\"round\":"); sb.Append(o.Bubble.Round ? "true" : "false"); sb.Append('}'); }
            if (o.Ladder != null)
            {
                TidyLadder l = o.Ladder;
                // The numbers in full.
                sb.Append(",\"ladder\":{\"pref\":"); num(l.Pref); sb.Append(",\"from\":"); num(l.From); sb.Append(",\"to\":"); num(l.To);
                // A missing angle is written as null, which Read turns back into an angle with no
                // value.
                sb.Append(",\"tries\":"); sb.Append(l.Tries); sb.Append(",\"angle\":"); if (l.Angle.HasValue) num(l.Angle.Value); else sb.Append("null");
                sb.Append(",\"never\":"); sb.Append(l.Never ? "true" : "false");
                sb.Append(",\"coarse\":"); num(l.Coarse); sb.Append(",\"fine\":"); num(l.Fine);
                sb.Append(",\"tightest\":"); sb.Append(l.Tightest ? "true" : "false");
                sb.Append(",\"mix\":"); sb.Append(l.Mix ? "true" : "false");
                sb.Append(",\"maxTries\":"); sb.Append(l.MaxTries); sb.Append('}');
            }
            if (o.Clumps != null) { sb.Append(",\"clumps\":{\"ratio\":"); num(o.Clumps.Ratio); sb.Append(",\"split\":"); num(o.Clumps.Split); sb.Append(",\"min\":"); sb.Append(o.Clumps.Min); sb.Append('}'); }
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a period on every machine, both when
        /// writing numbers and when parsing them.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The other side of the file: it is the whole input, so the whole run can be played
        // back from it.
        internal static TidyInput Read(string text)
        {
            // The rebuilt input stays in the file's frame: the bounds start at 0,0 and ids and
            // codes are the tokens.
            Json.Node root = Json.Parse(text);
            // A missing or non-number node reads as 0, so an absent optional number such as ink
            // comes back as 0.
            Func<Json.Node, double> num = delegate (Json.Node x) { return x == null || x.Kind != Json.Kind.Num ? 0 : double.Parse(x.Text, Inv); };
            // Only a real boolean true counts; a missing key or a node of any other kind reads as
            // false.
            Func<Json.Node, bool> bol = delegate (Json.Node x) { return x != null && x.Kind == Json.Kind.Bool && x.Text == "true"; };
            Func<Json.Node, Pt[]> ring = delegate (Json.Node x)
            {
                // Values are taken in pairs, so an odd trailing value is dropped by the integer
                // halving. Unlike rings, this helper does not check for null and takes x to be an
                // array.
                Pt[] r = new Pt[x.Count / 2];
                for (int i = 0; i < r.Length; i++) r[i] = new Pt(num(x.Items[2 * i]), num(x.Items[2 * i + 1]));
                return r;
            };
            Func<Json.Node, List<Pt[]>> rings = delegate (Json.Node x)
            {
                if (x == null || x.Kind != Json.Kind.Arr) return null;
                List<Pt[]> list = new List<Pt[]>();
                foreach (Json.Node r in x.Items) list.Add(ring(r));
                return list;
            };
            // The keys bounds, targets, crowns, hatches, existing, fixed and o are read without a
            // null check, so the text must carry all of them, as Write's output does.
            TidyInput inp = new TidyInput { K = num(root["K"]), M = num(root["M"]) };
            Json.Node b = root["bounds"];
            inp.Bounds = new BoxD(num(b.Items[0]), num(b.Items[1]), num(b.Items[2]), num(b.Items[3]));
            foreach (Json.Node t in root["targets"].Items)
            {
                TidyTarget x = new TidyTarget
                {
                    Id = t["id"].AsString, Code = t["code"].AsString, Kind = (TidyKind)(int)num(t["kind"]),
                    X = num(t["x"]), Y = num(t["y"]), R = num(t["r"]), Rings = rings(t["rings"]), Wire = rings(t["wire"]),
                    Ink = num(t["ink"])
                };
                Json.Node members = t["members"];
                if (members != null && members.Kind == Json.Kind.Arr)
                {
                    x.Members = new List<TidyMember>();
                    foreach (Json.Node m in members.Items) x.Members.Add(new TidyMember { Id = m["id"].AsString, X = num(m["x"]), Y = num(m["y"]), R = num(m["r"]) });
                }
                inp.Targets.Add(x);
            }
            foreach (Json.Node c in root["crowns"].Items) inp.Crowns.Add(new TidyCrown { Id = c["id"].AsString, X = num(c["x"]), Y = num(c["y"]), R = num(c["r"]) });
            // A keepOff written as null, or missing, comes back as an empty list.
            inp.KeepOff = rings(root["keepOff"]) ?? new List<Pt[]>();
            foreach (Json.Node h in root["hatches"].Items) inp.Hatches.Add(new TidyHatch { Id = h["id"].AsString, Code = h["code"].AsString, Rings = rings(h["rings"]) });
            Json.Node covers = root["covers"];
            // Covers are optional, matching Write, which omits the key when there are none.
            if (covers != null && covers.Kind == Json.Kind.Arr) foreach (Json.Node h in covers.Items) inp.Covers.Add(new TidyHatch { Id = h["id"].AsString, Rings = rings(h["rings"]) });
            foreach (Json.Node e in root["existing"].Items)
            {
                Json.Node q = e["box"];
                // A null lines entry becomes an empty list rather than null.
                inp.Existing.Add(new TidyExisting { X0 = num(q.Items[0]), Y0 = num(q.Items[1]), X1 = num(q.Items[2]), Y1 = num(q.Items[3]), Lines = rings(e["lines"]) ?? new List<Pt[]>() });
            }
            foreach (Json.Node f in root["fixed"].Items) inp.Fixed.Add(new TidyFixed { TargetId = f["target"].AsString, X = num(f["x"]), Y = num(f["y"]) });
            Json.Node v = root["o"];
            // A missing areaSpots becomes 60. Other missing numbers become 0 and missing flags
            // become false.
            TidyOptions o = new TidyOptions
            {
                Layout = v["layout"].AsString, Group = bol(v["group"]), Side = v["side"].AsString,
                Landing = num(v["landing"]), LandMin = num(v["landMin"]), LandMax = num(v["landMax"]),
                TagGap = num(v["tagGap"]), Corridor = num(v["corridor"]),
                Stack = bol(v["stack"]), MakeRoom = bol(v["makeRoom"]), Gather = bol(v["gather"]), OffPlants = bol(v["offPlants"]), Steadiness = bol(v["steadiness"]),
                Seconds = num(v["seconds"]), AreaSpots = v["areaSpots"] != null && v["areaSpots"].Kind == Json.Kind.Num ? (int)num(v["areaSpots"]) : 60
            };
            Json.Node bu = v["bubble"];
            if (bu != null && bu.Kind == Json.Kind.Obj) o.Bubble = new TidyBubble { HW = num(bu["hw"]), HH = num(bu["hh"]), Dy = num(bu["dy"]), Round = bol(bu["round"]) };
            Json.Node l = v["ladder"];
            // A missing or non-number angle stays null. Tries and maxTries are truncated to int.
            if (l != null && l.Kind == Json.Kind.Obj) o.Ladder = new TidyLadder { Pref = num(l["pref"]), From = num(l["from"]), To = num(l["to"]), Tries = (int)num(l["tries"]), Angle = l["angle"] != null && l["angle"].Kind == Json.Kind.Num ? (double?)num(l["angle"]) : null, Never = bol(l["never"]),
                Coarse = num(l["coarse"]), Fine = num(l["fine"]), Tightest = bol(l["tightest"]), Mix = bol(l["mix"]), MaxTries = (int)num(l["maxTries"]) };
            Json.Node cl = v["clumps"];
            if (cl != null && cl.Kind == Json.Kind.Obj) o.Clumps = new TidyClumps { Ratio = num(cl["ratio"]), Split = num(cl["split"]), Min = (int)num(cl["min"]) };
            inp.O = o;
            return inp;
        }
    }
}
