using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core.SendOut
{
    // What the preview reads. It knows no AutoCAD type: the queue reads the drawings and hands the result over,
    // so this part opens nothing itself.
    //
    // A layer "0" or "Defpoints" is never counted as a clash, whatever it holds.
    //
    // A reference is looked for by its Saved Path first, the way the bind looks, and then beside its holder BY NAME.
    public static class SendCheck
    {
        // How deep the walk follows references nested inside references.
        public const int Deepest = 12;

        // The longest name a bound copy keeps:
        //   bound name = <xref name> + "$0$" + <name>
        // This is a warning, never a refusal.
        public const int Longest = 255;

        // ---- reading the file: where it is, what it is, whether anything of it is here ----

        /// <summary>
        /// A reference's resolved path: the one the Saved Path names, looked for beside the file that names it,
        /// and else the same file name beside that file. Null when neither is there.
        /// </summary>
        public static string FindFile(string holderPath, string saved, Func<string, bool> exists)
        {
            // A blank or all-space Saved Path resolves to nothing, and no lookup is tried, not
            // even by name beside the holder.
            string s = (saved ?? "").Trim();
            if (s.Length == 0) return null;
            // A missing probe falls back to the disk, so callers and tests can pass their own
            // existence check.
            exists = exists ?? File.Exists;
            string folder = null;
            // A holder path that cannot be made full leaves no folder, so only an absolute Saved
            // Path can still be found.
            try { folder = string.IsNullOrEmpty(holderPath) ? null : Path.GetDirectoryName(Path.GetFullPath(holderPath)); }
            catch { folder = null; }
            try
            {
                // An absolute Saved Path is tried exactly as saved. A relative one is tried only
                // against the holder's folder, never against the process's current folder.
                if (XrefPaths.IsFull(s))
                {
                    if (exists(s)) return Full(s);
                }
                else if (folder != null)
                {
                    // A relative path such as "..\Base\site.dwg" is resolved from the holder's
                    // folder, so ".." segments collapse before the probe.
                    string beside = Path.GetFullPath(Path.Combine(folder, s));
                    if (exists(beside)) return beside;
                }
                // The same FILE NAME beside the file that holds it.
                if (folder != null)
                {
                    // This fallback runs after either failed attempt. It finds "C:\Old\site.dwg"
                    // as "site.dwg" beside the holder when the saved folder is gone.
                    string bare = Path.Combine(folder, Path.GetFileName(s));
                    if (exists(bare)) return Full(bare);
                }
            }
            catch { }
            return null;
        }

        /// <summary>What the row says: where the preview looked, for a Saved Path that did not resolve.</summary>
        public static string LookedIn(string holderPath, string saved)
        {
            string s = (saved ?? "").Trim();
            string inside = null;
            try
            {
                // This mirrors FindFile's first attempt, so the folder named here is the one that
                // was actually probed.
                inside = XrefPaths.IsFull(s)
                    ? Path.GetDirectoryName(s)
                    : Path.GetDirectoryName(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(holderPath)) ?? "", s)));
            }
            catch { inside = null; }
            string holder = FileName(holderPath).Replace(".dwg", "");
            // When no folder could be worked out, the row still says it looked beside the holder,
            // because that fallback is always named.
            return (string.IsNullOrEmpty(inside) ? "looked" : "looked in " + inside.TrimEnd('\\') + "\\") + " and beside " + holder;
        }

        // ---- what the preview is given ----

        /// <summary>One sheet to check: its file, the layout prepared from it and its number.</summary>
        public sealed class SheetIn
        {
            public string Path = "", Layout = "", Number = "";

            public SheetIn()
            {
            }

            public SheetIn(string path, string layout, string number = "")
            {
                Path = path ?? "";
                Layout = layout ?? "";
                Number = number ?? "";
            }
        }

        /// <summary>
        /// What the drawing says, as the part that reads it states it; a drawing that does not open is a row to be
        /// named, never a reason for the whole preview to fail.
        /// </summary>
        public sealed class DwgRead
        {
            public string Path = "";
            public string Error;
            public bool Exists = true;
            public List<XrefIn> Xrefs = new List<XrefIn>();
            public List<FontIn> Fonts = new List<FontIn>();
            public List<NamedIn> Layers = new List<NamedIn>();
            public List<NamedIn> TextStyles = new List<NamedIn>();
            public List<NamedIn> Blocks = new List<NamedIn>();
            public List<LayoutIn> Layouts = new List<LayoutIn>();
            /// <summary>What its raster images point at, as each one saved it.</summary>
            public List<string> Images = new List<string>();
        }
        public sealed class XrefIn { public string Name = "", SavedPath = ""; public bool Overlay, Unloaded; }
        /// <summary>One font the drawing names: its style's SHX and big font, or its TrueType font.</summary>
        public sealed class FontIn
        {
            public string Style = "", File = "", BigFont = "", TrueType = "";
            public bool? Found; // null when it was not asked
        }

        /// <summary>One named entry (layer, text style, block) plus, where one could be got, what it is like.</summary>
        public sealed class NamedIn
        {
            public string Name = "", Like = "";
            public NamedIn() { }
            public NamedIn(string name, string like) { Name = name ?? ""; Like = like ?? ""; }
        }

        /// <summary>A layout and the Style Sheet it points at.</summary>
        public sealed class LayoutIn
        {
            public string Name = "";
            public string StyleSheet = "";
        }

        // ---- the answers, which the form keeps and hands back each time ----

        /// <summary>One Xref, by the drawing that holds it and the name it points by.</summary>
        public static string KeyOf(string heldIn, string xrefName)
        {
            // The holder is normalised but the xref name is only trimmed. Send compares keys
            // case-insensitively, so a saved answer survives a change of letter case or of path
            // spelling.
            return Norm(heldIn) + "|" + (xrefName ?? "").Trim();
        }

        /// <summary>What the form keeps between runs: the references left out, and the ones pointed elsewhere.</summary>
        public sealed class Send
        {
            /// <summary>
            /// These are keyed by KeyOf, so one answer applies to one reference in one holder,
            /// wherever that holder appears in the walk.
            /// </summary>
            public readonly HashSet<string> LeftOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Repoints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // ---- what the preview says, and the counts it sorts the files by ----

        public enum Tone { Fine, Amber, Stop }

        public enum Kind
        {
            Xref, Font, PlotStyle, Names, Clash,
            /// <summary>A raster image a drawing points at.</summary>
            Image,
            /// <summary>A sheet file itself — missing or not readable.</summary>
            Sheet,
        }

        /// <summary>One line of the preview.</summary>
        public sealed class Row
        {
            public Kind Kind;
            public Tone Tone;
            public string File = "";
            public string Path = "";
            /// <summary>A word or two: what it is.</summary>
            public string State = "";
            public string Will = "";
            public string Note = "";

            /// <summary>The reason, the note and AutoCAD's own words, one per line.</summary>
            public string Under
            {
                get
                {
                    List<string> a = new List<string>();
                    if (!string.IsNullOrEmpty(Reason)) a.Add(Reason);
                    if (!string.IsNullOrEmpty(Note)) a.Add(Note);
                    // Only AutoCAD's words get the "AutoCAD said:" prefix. The reason and the note
                    // appear as written.
                    if (!string.IsNullOrEmpty(AutoCadSaid)) a.Add(AutoCadSays(AutoCadSaid));
                    return string.Join("\n", a.ToArray());
                }
            }
            /// <summary>Why it was found at all.</summary>
            public string Reason = "";
            /// <summary>What AutoCAD says about it, in its own words.</summary>
            public string AutoCadSaid = "";

            // Which reference this is, and in which drawing.
            public string HeldIn = "";
            public string XrefName = "";
            public string SavedPath = "";
            public string Sheet = "";
            public int Depth;
            public bool HolderOurs;
            public bool Ours;
            public bool Missing;
            public bool Unloaded;
            public bool Nested;
            public bool Circular;
            public bool OverlayInside;
            public bool Absolute;
            public bool LeftOut;
            public bool Repointed;
            public bool Unreadable;

            /// <summary>The key an answer is found again by, on the next send as well.</summary>
            public string Key { get { return KeyOf(HeldIn, XrefName); } }

            public bool HasActs
            {
                // Only Xref rows offer actions. A Sheet, PlotStyle or Clash row has none, even
                // when its tone is Stop.
                get { return Kind == Kind.Xref && (Missing || Unloaded || Circular || Unreadable || LeftOut || Repointed); }
            }
        }

        public sealed class SheetGroup
        {
            public string Path = "";
            public string Name = "";
            public List<string> Layouts = new List<string>();
            public List<Row> Rows = new List<Row>();
            public int Xrefs { get { return Rows.Count(r => r.Kind == Kind.Xref); } }

            /// <summary>
            /// These three tallies together always equal Rows.Count, since every row carries
            /// exactly one tone.
            /// </summary>
            public int Stops { get { return Rows.Count(r => r.Tone == Tone.Stop); } }
            public int Amber { get { return Rows.Count(r => r.Tone == Tone.Amber); } }
            public int Fine { get { return Rows.Count(r => r.Tone == Tone.Fine); } }

            /// <summary>"sheet file · 29 xrefs": what the group is.</summary>
            public string Line { get { int n = Xrefs; return "sheet file · " + n + " xref" + (n == 1 ? "" : "s"); } }
        }

        public sealed class Result
        {
            public DateTime At = DateTime.Now;

            /// <summary>Every drawing that was read without an error.</summary>
            public int FilesRead;

            public List<SheetGroup> Sheets = new List<SheetGroup>();
            public List<Row> General = new List<Row>();

            /// <summary>
            /// Sheet rows come first, in set order, and the general rows follow. StopLine relies on
            /// this order for which stops it names in full.
            /// </summary>
            public IEnumerable<Row> All { get { foreach (SheetGroup g in Sheets) foreach (Row r in g.Rows) yield return r; foreach (Row r in General) yield return r; } }
            public int Stops { get { return All.Count(r => r.Tone == Tone.Stop); } }
            public int Amber { get { return All.Count(r => r.Tone == Tone.Amber); } }
            public int Fine { get { return All.Count(r => r.Tone == Tone.Fine); } }
            /// <summary>
            /// Only Xref rows under sheets are counted. General rows never carry Kind.Xref.
            /// </summary>
            public int Xrefs { get { return Sheets.Sum(g => g.Xrefs); } }
            public bool AnyStops { get { return Stops > 0; } }
        }

        // ---- the walk ----

        /// <summary>
        /// Run the preview. <paramref name="sheets"/> are the drawings to send; a sheet may prepare more than one
        /// layout, and each file is read once anyway. <paramref name="read"/> is the only place that opens a
        /// drawing: it answers with what it read and with the error when there was one. <paramref name="ctbPresent"/>
        /// answers whether a .ctb is in this PC's plot styles folder, null when that could not be asked.
        /// </summary>
        public static Result Run(IList<SheetIn> sheets, Func<string, DwgRead> read,
            Func<string, bool> isOurs, Func<string, bool?> ctbPresent, Func<string, bool> exists, Send send)
        {
            Result res = new Result();
            send = send ?? new Send();
            exists = exists ?? File.Exists;
            isOurs = isOurs ?? (p => false);
            // Every drawing, sheet or reference, is read at most once per run. Keys are
            // normalised, so two spellings of one path share an entry.
            Dictionary<string, DwgRead> cache = new Dictionary<string, DwgRead>(StringComparer.OrdinalIgnoreCase);
            Func<string, DwgRead> get = delegate(string p)
            {
                string k = Norm(p);
                DwgRead seen;
                if (cache.TryGetValue(k, out seen)) return seen;
                // A reader that throws becomes a row with the error text, and a reader that
                // returns null becomes a missing file, so one bad drawing never aborts the run.
                try { seen = read != null ? read(p) : null; }
                catch (Exception e) { seen = new DwgRead { Path = p, Error = e.Message }; }
                if (seen == null) seen = new DwgRead { Path = p, Exists = false };
                cache[k] = seen;
                return seen;
            };

            // The sheets, in set order, with the layouts each was prepared from: the file is what is read once.
            List<string> order = new List<string>();
            // Sheets are grouped by file. Two set entries for "A.dwg" with layouts "L1" and "L2"
            // make one group with both layouts, in the order first met.
            Dictionary<string, List<string>> layoutsOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (SheetIn b in sheets ?? new List<SheetIn>())
            {
                // Entries with no path are dropped silently and never become rows.
                if (b == null || string.IsNullOrWhiteSpace(b.Path)) continue;
                string k = Norm(b.Path);
                List<string> l;
                if (!layoutsOf.TryGetValue(k, out l)) { l = new List<string>(); layoutsOf[k] = l; order.Add(b.Path); }
                if (!string.IsNullOrEmpty(b.Layout) && !l.Contains(b.Layout, StringComparer.OrdinalIgnoreCase)) l.Add(b.Layout);
            }

            // The style sheets the sheets' layouts point at, with the layouts that name each.
            Dictionary<string, List<string>> styles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, DwgRead>> bound = new List<KeyValuePair<string, DwgRead>>();
            Dictionary<string, FontIn> fonts = new Dictionary<string, FontIn>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, KeyValuePair<string, string>> images = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, List<DwgRead>>> trees = new List<KeyValuePair<string, List<DwgRead>>>();

            foreach (string sheet in order)
            {
                SheetGroup g = new SheetGroup { Path = sheet, Name = FileName(sheet), Layouts = layoutsOf[Norm(sheet)] };
                res.Sheets.Add(g);

                DwgRead head = get(sheet);
                // A missing sheet gets one Stop row, and its references are not walked, since
                // there is nothing to read them from.
                if (head == null || !head.Exists)
                {
                    g.Rows.Add(new Row { Kind = Kind.Sheet, Tone = Tone.Stop, File = g.Name, Path = sheet, Sheet = sheet,
                        State = "Missing", Missing = true, Will = "Stops: the sheet file is not where the set says",
                        Note = "looked for " + sheet });
                    continue;
                }
                // The Exists check comes first, so a missing file is reported as Missing even if
                // the reader also set an error.
                if (head.Error != null)
                {
                    g.Rows.Add(new Row { Kind = Kind.Sheet, Tone = Tone.Stop, File = g.Name, Path = sheet, Sheet = sheet,
                        State = "Could Not Be Read", Unreadable = true,
                        Will = "Stops: nothing can be copied from a file that does not read", Note = head.Error });
                    continue;
                }

                // The tree is the set of drawings one sheet pulls in. Name clashes are judged only
                // within a tree, never across sheets.
                List<DwgRead> tree = new List<DwgRead> { head };
                trees.Add(new KeyValuePair<string, List<DwgRead>>(sheet, tree));
                foreach (LayoutIn ly in head.Layouts)
                {
                    if (ly == null || string.IsNullOrWhiteSpace(ly.StyleSheet)) continue;
                    // When the set names layouts for this sheet, only those layouts' style sheets
                    // count. An empty list means every layout counts.
                    if (g.Layouts.Count > 0 && !g.Layouts.Contains(ly.Name, StringComparer.OrdinalIgnoreCase)) continue;
                    List<string> who;
                    // Style sheet names are trimmed before they become keys, so " a.ctb" and
                    // "a.ctb" are one row.
                    if (!styles.TryGetValue(ly.StyleSheet.Trim(), out who)) styles[ly.StyleSheet.Trim()] = who = new List<string>();
                    string on = g.Name.Replace(".dwg", "") + " (" + ly.Name + ")";
                    if (!who.Contains(on)) who.Add(on);
                }
                // The sheet's own fonts and images are gathered before any reference's. For
                // images, the first drawing to name a path is the one it is resolved against.
                Collect(head, fonts, images, exists);

                // The chain holds the current path from the sheet down. Walk pushes and pops it,
                // so only an ancestor makes a reference circular, not a sibling branch.
                List<string> chain = new List<string> { sheet };
                Walk(res, g, head, sheet, 0, chain, get, isOurs, exists, send, bound, tree, fonts, images);
            }
            // The cache holds the sheets and every reference that was read, so this counts all
            // readable drawings, not just sheets.
            res.FilesRead = cache.Values.Count(d => d != null && d.Exists && d.Error == null);

            // The rows the trees above do not carry.
            foreach (FontIn f in fonts.Values.OrderBy(x => x.TrueType.Length > 0 ? 1 : 0).ThenBy(x => FontWord(x), StringComparer.OrdinalIgnoreCase))
            {
                if (f.TrueType.Length > 0)
                    res.General.Add(new Row { Kind = Kind.Font, Tone = Tone.Amber, File = f.TrueType, State = "TrueType",
                        Will = "Listed by name: whoever opens it needs it installed" });
                else if (f.Found == false)
                    res.General.Add(new Row { Kind = Kind.Font, Tone = Tone.Amber, File = FontWord(f), State = "Not Found Here",
                        Will = "Not copied: AutoCAD here cannot find it either · listed by name", Note = "style " + f.Style });
                else
                    res.General.Add(new Row { Kind = Kind.Font, Tone = Tone.Fine, File = FontWord(f), State = f.Found == true ? "Found" : "Not Asked",
                        Will = "Copied into the package" });
            }
            foreach (KeyValuePair<string, List<string>> s in styles.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                bool? has = null;
                // A probe that throws is treated like one that could not be asked. The row stays
                // fine, with a note saying so.
                try { has = ctbPresent == null ? (bool?)null : ctbPresent(s.Key); }
                catch { has = null; }
                // Only a definite "not present" stops the send. An unknown answer never does.
                if (has == false)
                    res.General.Add(new Row { Kind = Kind.PlotStyle, Tone = Tone.Stop, File = s.Key, State = "Missing",
                        Will = "Stops: not on this PC — the PDF would print in screen colours",
                        Reason = CtbReason(s.Key, s.Value), Note = "named by " + string.Join(", ", s.Value.ToArray()) + " · not in AutoCAD's Plot Styles folder",
                        AutoCadSaid = CtbSaid(s.Key) });
                else
                    res.General.Add(new Row { Kind = Kind.PlotStyle, Tone = Tone.Fine, File = s.Key, State = has == true ? "Found" : "Not Asked",
                        Will = "Copied · the PDFs print with it",
                        Note = has == null ? "AutoCAD's Plot Styles folder could not be asked here" : "" });
            }

            // This runs after every sheet is walked, so `bound` holds each bound reference from
            // all sheets.
            NamesPast255(res, bound);
            Clashes(res, trees);

            // The raster images: one row each, found or not.
            foreach (KeyValuePair<string, KeyValuePair<string, string>> im in images.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The inner pair is (drawing that named it, resolved path). A null resolved path
                // means FindFile found it nowhere.
                bool here = im.Value.Value != null;
                res.General.Add(new Row { Kind = Kind.Image, Tone = here ? Tone.Fine : Tone.Amber, File = FileName(im.Key),
                    Path = im.Value.Value ?? im.Key, State = here ? "Found" : "Missing",
                    Will = here ? "Copied beside, path relative" : "Not in the package: its frame prints empty",
                    Note = "in " + FileName(im.Value.Key) });
            }

            return res;
        }

        // ---- the walk's pieces ----

        static void Walk(Result res, SheetGroup g, DwgRead holder, string holderPath, int depth, List<string> chain,
            Func<string, DwgRead> get, Func<string, bool> isOurs, Func<string, bool> exists, Send send,
            List<KeyValuePair<string, DwgRead>> bound, List<DwgRead> tree, Dictionary<string, FontIn> fonts,
            Dictionary<string, KeyValuePair<string, string>> images)
        {
            // Depth counts from 0 at the sheet, so references are followed down to depth 12 and
            // anything deeper gets no row at all.
            if (holder == null || depth > Deepest) return;
            foreach (XrefIn x in holder.Xrefs)
            {
                if (x == null) continue;
                Row r = new Row
                {
                    Kind = Kind.Xref, Depth = depth, HeldIn = holderPath, XrefName = x.Name ?? "", SavedPath = x.SavedPath ?? "",
                    Sheet = g.Path, Nested = depth > 0, Absolute = XrefPaths.IsFull(x.SavedPath), HolderOurs = depth == 0 || isOurs(holderPath)
                };
                g.Rows.Add(r);

                // A path you pointed it at comes first; else the Saved Path, then the same name beside the holder.
                string remap;
                // A repoint is used only while its target exists. Otherwise the reference falls
                // back to the normal lookup, so a stale answer does no harm.
                string found = send.Repoints.TryGetValue(r.Key, out remap) && !string.IsNullOrEmpty(remap) && exists(remap)
                    ? Full(remap) : FindFile(holderPath, x.SavedPath, exists);
                // Repointed is true only when the file actually used is the repoint target. A
                // stale repoint whose target vanished leaves it false.
                r.Repointed = remap != null && found != null && string.Equals(Norm(found), Norm(remap), StringComparison.OrdinalIgnoreCase);
                r.Path = found ?? x.SavedPath ?? "";
                // With no path found and no Saved Path, the file name falls back to "<name>.dwg"
                // so the row still shows something.
                r.File = FileName(found ?? (string.IsNullOrEmpty(x.SavedPath) ? x.Name + ".dwg" : x.SavedPath));
                r.Ours = found != null && isOurs(found);
                r.LeftOut = send.LeftOut.Contains(r.Key);
                string holderName = FileName(holderPath).Replace(".dwg", "");

                // The branch order sets precedence. A left-out reference is never reported missing
                // or unloaded, and an unloaded one is reported only if it was found.
                if (r.LeftOut)
                {
                    r.Tone = Tone.Amber; r.State = "Left Out" + (r.Nested ? " · Nested" : "");
                    r.Will = "Left out of this send by you · named on the transmittal";
                }
                else if (x.Overlay && depth > 0)
                {
                    // An overlay inside another reference is not carried along; it is named so the count reconciles.
                    r.OverlayInside = true; r.Tone = Tone.Amber; r.State = "Overlay Inside";
                    r.Will = "Left out, as AutoCAD does · named on the transmittal";
                }
                else if (found == null)
                {
                    r.Missing = true; r.Tone = Tone.Stop; r.State = "Missing" + (r.Nested ? " · Nested" : "");
                    r.Will = "Stops: " + SheetWord(g) + " would print without " + Plain(x.Name);
                    r.Note = LookedIn(holderPath, x.SavedPath);
                    // For a nested reference the reason names its holder. At depth 0 it passes
                    // null, which gives the short sentence.
                    r.Reason = MissingReason(SheetWord(g), r.Nested ? holderName : null, x.Name, x.SavedPath);
                    r.AutoCadSaid = MissingSaid(x.Name);
                }
                else if (x.Unloaded)
                {
                    // An unloaded reference gives nothing of itself to a bind.
                    r.Unloaded = true; r.Tone = Tone.Stop; r.State = "Unloaded" + (r.Nested ? " · Nested" : "");
                    r.Will = "Stops: unloaded in " + holderName + ", nothing of it would be sent";
                    r.Note = "reload it in " + holderName + " (External References ▸ Reload), or leave it out of this send";
                    r.Reason = UnloadedReason(x.Name, holderName);
                    r.AutoCadSaid = UnloadedSaid(x.Name);
                }
                else
                {
                    string key = Norm(found);
                    // Norm has already upper-cased both sides, so an ordinal compare is enough
                    // here.
                    int at = chain.FindIndex(c => string.Equals(Norm(c), key, StringComparison.Ordinal));
                    if (at >= 0)
                    {
                        // A reference back to a file already in the chain is circular.
                        r.Circular = true; r.Tone = Tone.Amber; r.State = "Circular";
                        // The looping chain: from the first time this file was met to this reference, in order.
                        List<string> loop = chain.Skip(at).Select(c => FileName(c).Replace(".dwg", "")).ToList();
                        loop.Add(FileName(found).Replace(".dwg", ""));
                        r.Will = CircularWords(loop);
                        r.Note = string.Join(" → ", loop.ToArray());
                        r.AutoCadSaid = CircularSaid(holderName, x.Name);
                    }
                    else
                    {
                        DwgRead d = get(found);
                        // A file that resolved on disk but did not read stops the send. Its
                        // references go unwalked.
                        if (d == null || !d.Exists || d.Error != null)
                        {
                            r.Unreadable = true; r.Tone = Tone.Stop; r.State = "Could Not Be Read";
                            r.Will = "Stops: a file that does not read cannot be copied or bound";
                            r.Note = d != null && d.Error != null ? d.Error : "";
                        }
                        else
                        {
                            string side = r.Ours ? "Ours" : "Theirs";
                            // An absolute path that does resolve is only a warning. The copy
                            // rewrites it as AbsoluteWill describes.
                            if (r.Absolute) { r.Tone = Tone.Amber; r.State = "Path Absolute";
                                r.Will = AbsoluteWill(holderPath, x.SavedPath, found);
                                r.Note = r.Nested ? "nested: attached directly, once, in the copy" : ""; }
                            else { r.Tone = Tone.Fine; r.State = "Found · " + side + (r.Nested ? " · Nested" : "");
                                r.Will = r.Nested ? "Attached directly, once, in the copy (SX1 Q4 B)" : r.Ours
                                    ? "Bound or linked as each party's form says" : "Theirs: read, never written · named on the transmittal"; }
                            if (r.Repointed)
                            {
                                // Only a fine row's state is reworded. An absolute one keeps "Path
                                // Absolute" and gets the note instead.
                                if (r.Tone == Tone.Fine) r.State = "Found by You · " + side;
                                r.Note = (r.Note.Length > 0 ? r.Note + " · " : "") + "pointed at " + found + " in this send's copy only";
                            }
                            if (x.Overlay && depth == 0) r.Note = (r.Note.Length > 0 ? r.Note + " · " : "") + "an overlay of the sheet itself: sent with it";

                            // Each bound pair is (xref name, its drawing), used later to measure
                            // "$0$" names. A drawing reached twice is measured twice, and
                            // duplicates are dropped by name.
                            bound.Add(new KeyValuePair<string, DwgRead>(x.Name ?? "", d));
                            // A drawing reached by two branches joins the tree once, so it is not
                            // compared against itself for clashes.
                            if (!tree.Contains(d)) tree.Add(d);
                            Collect(d, fonts, images, exists);
                            // Push before recursing and pop after, so the chain again matches this
                            // holder's own path when the next sibling is checked.
                            chain.Add(found);
                            Walk(res, g, d, found, depth + 1, chain, get, isOurs, exists, send, bound, tree, fonts, images);
                            chain.RemoveAt(chain.Count - 1);
                        }
                    }
                }
            }
        }

        /// <summary>The fonts and images one drawing names, each kept once; a font not found is kept over one that is.</summary>
        static void Collect(DwgRead d, Dictionary<string, FontIn> fonts, Dictionary<string, KeyValuePair<string, string>> images, Func<string, bool> exists)
        {
            foreach (FontIn f in d.Fonts)
            {
                if (f == null) continue;
                // TrueType and SHX names get separate prefixes, so a TrueType face and an SHX file
                // of the same name never merge.
                string key = f.TrueType.Length > 0 ? "ttf|" + f.TrueType : "shx|" + FontWord(f);
                // A style with neither an SHX nor a big font names no file and is skipped.
                if (key == "shx|") continue;
                FontIn had;
                if (!fonts.TryGetValue(key, out had)) fonts[key] = f;
                else if (had.Found != false && f.Found == false) fonts[key] = f;
            }
            foreach (string image in d.Images)
            {
                // Image paths are matched as saved, ignoring case, and only the first drawing to
                // name one is recorded.
                if (!string.IsNullOrWhiteSpace(image) && !images.ContainsKey(image))
                    images[image] = new KeyValuePair<string, string>(d.Path, FindFile(d.Path, image, exists));
            }
        }

        /// <summary>The length of a name once bound: the xref's name, "$0$" and the name.</summary>
        public static int BoundLength(string xrefName, string name)
        {
            // For example, xref "Site" (4) plus "$0$" (3) plus a 250-character layer name gives
            // 257, which is past Longest.
            return (xrefName ?? "").Length + 3 + (name ?? "").Length;
        }

        static void NamesPast255(Result res, List<KeyValuePair<string, DwgRead>> bound)
        {
            int count = 0;
            int longest = 0;
            string example = null;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, DwgRead> b in bound)
            {
                foreach (NamedIn n in b.Value.Layers.Concat(b.Value.Blocks).Concat(b.Value.TextStyles))
                {
                    int length = BoundLength(b.Key, n.Name);
                    // The same bound name coming from two branches is counted once. Any name past
                    // 255 adds to the count, but only the longest is shown.
                    if (length > Longest && seen.Add(b.Key + "$0$" + n.Name))
                    {
                        count++;
                        if (length > longest) { longest = length; example = b.Key + "$0$" + n.Name; }
                    }
                }
            }
            if (count == 0) return;
            res.General.Add(new Row { Kind = Kind.Names, Tone = Tone.Amber, File = "Bound names",
                State = count + " past " + Longest + " (" + longest + ")",
                Will = "Shortened in the copy: ours to the drawing code, theirs to the file name's first word",
                Note = Clip(example, 90) });
        }

        static void Clashes(Result res, List<KeyValuePair<string, List<DwgRead>>> trees)
        {
            HashSet<string> said = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<DwgRead>> t in trees)
            {
                List<DwgRead> files = t.Value;
                Clash(res, files, d => d.Layers, "Layer", said);
                Clash(res, files, d => d.TextStyles, "Text Style", said);
                Clash(res, files, d => d.Blocks, "Block", said);
            }
        }

        /// <summary>A name that two drawings of one tree hold with different contents, said once.</summary>
        static void Clash(Result res, List<DwgRead> files, Func<DwgRead, List<NamedIn>> of, string word, HashSet<string> said)
        {
            // A tree of one drawing cannot clash with itself.
            if (files.Count < 2) return;
            Dictionary<string, KeyValuePair<DwgRead, string>> first = new Dictionary<string, KeyValuePair<DwgRead, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<DwgRead>> differs = new Dictionary<string, List<DwgRead>>(StringComparer.OrdinalIgnoreCase);
            foreach (DwgRead f in files)
            {
                foreach (NamedIn n in of(f) ?? new List<NamedIn>())
                {
                    if (n == null || string.IsNullOrEmpty(n.Name)) continue;
                    // Layers "0" and "Defpoints" exist in every drawing, so they are never
                    // reported as a clash.
                    if (word == "Layer" && Fixed.Contains(n.Name)) continue;
                    KeyValuePair<DwgRead, string> had;
                    if (!first.TryGetValue(n.Name, out had))
                        first[n.Name] = new KeyValuePair<DwgRead, string>(f, n.Like ?? "");
                    else if (!ReferenceEquals(had.Key, f) && !string.Equals(had.Value, n.Like ?? "", StringComparison.Ordinal))
                    {
                        List<DwgRead> who;
                        if (!differs.TryGetValue(n.Name, out who)) differs[n.Name] = who = new List<DwgRead>();
                        if (!who.Contains(f)) who.Add(f);
                    }
                }
            }
            foreach (KeyValuePair<string, List<DwgRead>> kv in differs.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                string name = kv.Key;
                List<string> codes = kv.Value.Select(d => CodeOf(d.Path)).ToList();
                // The same clash among the same drawings, met again under another sheet's tree, is
                // reported once.
                string once = word + "|" + name + "|" + string.Join(",", codes.ToArray());
                if (!said.Add(once)) continue;
                // The first holder appears in the state but not in the renames: only the drawings
                // that differ are listed with a code.
                string firstCode = CodeOf(first[name].Key.Path);
                res.General.Add(new Row { Kind = Kind.Clash, Tone = Tone.Amber, File = word + " " + name,
                    State = "Differs: " + firstCode + " · " + string.Join(" · ", codes.ToArray()),
                    Will = "Insert keeps them apart: " + string.Join(", ", codes.Select(c => "\"" + Renamed(name, c) + "\"").ToArray()),
                    Note = "Bind keeps every one apart by its own $0$ name" });
            }
        }

        public static string Renamed(string name, string code)
        {
            return name + " (" + code + ")";
        }

        /// <summary>A drawing's code: its file name's first word, at most sixteen characters.</summary>
        public static string CodeOf(string path)
        {
            string name = FileName(path);
            if (name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            int space = name.IndexOf(' ');
            // "L-101 Planting Plan.dwg" gives "L-101". A name that starts with a space has its
            // space at index 0, so it stays whole before the cut to sixteen characters.
            string code = space > 0 ? name.Substring(0, space) : name;
            return code.Length <= 16 ? code : code.Substring(0, 16);
        }

        // ---- the reasons: prose beside facts ----

        /// <summary>The sentence for a Xref that is not where it was saved.</summary>
        public static string MissingReason(string sheet, string holder, string xrefName, string savedPath)
        {
            string must = Plain(xrefName);
            // A blank Saved Path is described as "where it was saved" rather than as an empty
            // path.
            string where = string.IsNullOrWhiteSpace(savedPath) ? "where it was saved" : savedPath.Trim();
            // A holder is passed only for nested references. That form says the whole sheet fails
            // to bind, not only this reference.
            if (!string.IsNullOrEmpty(holder))
                return "Nothing in " + (string.IsNullOrWhiteSpace(sheet) ? "the sheet" : sheet.Trim())
                    + " could be bound: " + holder + " holds " + must + ", which is not at " + where
                    + ". AutoCAD binds nothing while a file inside is missing.";
            return must + " is not at " + where + ": the copy would go out half bound.";
        }

        /// <summary>AutoCAD's own words for a Xref that is not found.</summary>
        public static string MissingSaid(string xrefName)
        {
            return "xref \"" + Plain(xrefName) + "\" is currently not found. Reload or detach before binding.";
        }

        public static string UnloadedReason(string xrefName, string holder)
        {
            return Plain(xrefName) + " is unloaded in " + (string.IsNullOrWhiteSpace(holder) ? "its drawing" : holder.Trim())
                + ". AutoCAD binds only loaded references.";
        }

        /// <summary>AutoCAD's own words for a Xref that cannot be bound because it is unloaded.</summary>
        public static string UnloadedSaid(string xrefName)
        {
            return "Cannot bind unloaded xref(s). Reload them first: Xref \"" + Plain(xrefName) + "\" is unloaded.";
        }

        /// <summary>A plot style missing from this PC, with the layouts that name it.</summary>
        public static string CtbReason(string ctb, IList<string> namedBy)
        {
            string by = namedBy != null && namedBy.Count > 0 ? " (named on " + string.Join(", ", namedBy.ToArray()) + ")" : "";
            return (ctb ?? "").Trim() + by + " is not in this PC's Plot Styles: the PDF would come out in screen colours.";
        }

        /// <summary>AutoCAD's warning for a missing plot style, as a plot reports it.</summary>
        public static string CtbSaid(string ctb)
        {
            return "Plotted with Warning(s) · WARNING: Incompatible or missing plot style \"" + (ctb ?? "").Trim() + "\"";
        }

        /// <summary>
        /// A reference loop in the WORDS of the drawings that hold it — "A and B reference each other",
        /// or the long way when three or more do — not as a chain of filenames shown twice.
        /// </summary>
        public static string CircularWords(IList<string> loop)
        {
            List<string> names = (loop ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
            // The walk's loop repeats its first file at the end, as in A, B, A. The repeat is
            // dropped here so each drawing is named once.
            if (names.Count > 1 && string.Equals(names[0], names[names.Count - 1], StringComparison.OrdinalIgnoreCase)) names.RemoveAt(names.Count - 1);
            // With two names the order is reversed: the loop A, B gives "B and A reference each
            // other".
            if (names.Count == 2) return names[1] + " and " + names[0] + " reference each other — AutoCAD broke the loop and bound the copy whole";
            // Zero names fall back to "It". One name, such as A, A reduced to A, is a drawing that
            // references itself.
            if (names.Count < 2) return (names.Count == 1 ? names[0] : "It") + " references itself — AutoCAD broke the loop and bound the copy whole";
            return string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1]
                + " reference each other in a loop — AutoCAD broke the loop and bound the copy whole";
        }

        /// <summary>AutoCAD's own message for a reference that points back.</summary>
        public static string CircularSaid(string from, string to)
        {
            return "Breaking circular reference from \"" + Plain(from) + "\" to \"" + Plain(to) + "\".";
        }

        /// <summary>AutoCAD's own words, prefixed once by what is reporting them.</summary>
        public static string AutoCadSays(string words) { return "AutoCAD said: " + (words ?? "").Trim(); }

        // ---- the lines above and below the table ----

        /// <summary>What stops the send, the first two said in full; null when nothing does.</summary>
        public static string StopLine(Result r)
        {
            if (r == null) return null;
            List<Row> stops = r.All.Where(x => x.Tone == Tone.Stop).ToList();
            if (stops.Count == 0) return null;
            // Only the first two stops are written in full, in All order, so sheet rows come
            // before plot styles. Five stops give two sentences and "and 3 more".
            List<string> said = stops.Take(2).Select(x => Sentence(x)).ToList();
            if (stops.Count > 2) said.Add("and " + (stops.Count - 2) + " more");
            return stops.Count + " thing" + (stops.Count == 1 ? " stops" : "s stop") + " the send: " + string.Join("; ", said.ToArray()) + ".";
        }

        /// <summary>One row in a sentence.</summary>
        public static string Sentence(Row x)
        {
            if (x == null) return "";
            // General rows have no HeldIn, so they get no "inside" phrase.
            string inside = x.HeldIn.Length > 0 ? ", inside " + FileName(x.HeldIn).Replace(".dwg", "") : "";
            if (x.Kind == Kind.Sheet) return x.File + (x.Missing ? " cannot be found" : " cannot be read");
            if (x.Kind == Kind.PlotStyle) return x.File + " is not on this PC — the PDF would print in screen colours";
            if (x.Missing) return x.File + inside + ", cannot be found";
            if (x.Unloaded) return x.File + " is unloaded" + (x.HeldIn.Length > 0 ? " in " + FileName(x.HeldIn).Replace(".dwg", "") : "");
            // A circular row's Note holds the loop joined by " → ". Splitting on the same
            // separator rebuilds the list for CircularWords.
            if (x.Circular) return CircularWords((x.Note ?? "").Split(new[] { " → " }, StringSplitOptions.None).ToList());
            if (x.Unreadable) return x.File + inside + ", cannot be read";
            return x.File + " · " + x.State;
        }

        public static string CountLine(Result r)
        {
            if (r == null) return "Not checked";
            // The all-fine wording is used only when there are no stops and no warnings. Otherwise
            // the fine count is always listed last.
            if (r.Stops == 0 && r.Amber == 0)
                return "Every xref, font and plot style is fine · " + r.Xrefs + " xref" + (r.Xrefs == 1 ? "" : "s");
            List<string> parts = new List<string>();
            if (r.Stops > 0) parts.Add(r.Stops + (r.Stops == 1 ? " stops" : " stop"));
            if (r.Amber > 0) parts.Add(r.Amber + " to look at");
            parts.Add(r.Fine + " fine");
            return string.Join(" · ", parts.ToArray());
        }

        public static string CheckedLine(Result r)
        {
            if (r == null) return "";
            // The time comes from Result.At, which is set when the Result is created at the start
            // of Run.
            return "checked " + r.At.ToString("HH:mm", CultureInfo.InvariantCulture) + " · " + r.Sheets.Count + " sheet file"
                + (r.Sheets.Count == 1 ? "" : "s") + " · " + r.Xrefs + " xref" + (r.Xrefs == 1 ? "" : "s");
        }

        public static string OpenFixWord(Row x)
        {
            return "Open & Fix in " + (x == null ? "" : FileName(x.HeldIn).Replace(".dwg", ""));
        }

        // ---- small helpers ----

        /// <summary>What an absolute Saved Path becomes in the copy: relative where a relative path reaches it.</summary>
        static string AbsoluteWill(string holderPath, string saved, string found)
        {
            // A null relative path means no relative path reaches the file, for example another
            // drive, so the absolute path is kept.
            string relative = XrefPaths.Relative(holderPath, found);
            string was = "";
            try { was = Path.GetDirectoryName(saved ?? "") ?? ""; }
            catch { was = ""; }
            if (relative == null) return was + "\\ kept in the copy (another drive: no relative path reaches it)";
            string to = "";
            try { to = Path.GetDirectoryName(relative) ?? ""; }
            catch { to = ""; }
            // A target in the holder's own folder has an empty directory, which is shown as ".\".
            return was.TrimEnd('\\') + "\\ → " + (to.Length == 0 ? ".\\" : to.TrimEnd('\\') + "\\") + " in the copy";
        }

        /// <summary>The word for a sheet: its one layout, else its file name.</summary>
        static string SheetWord(SheetGroup g)
        {
            // One layout names the sheet by that layout. None, or several, fall back to the file
            // name.
            return g.Layouts.Count == 1 ? g.Layouts[0] : g.Name.Replace(".dwg", "");
        }

        static string Plain(string xrefName)
        {
            string s = (xrefName ?? "").Trim();
            // An empty name reads as "it", so the sentences built from it stay grammatical.
            return s.Length != 0 ? s : "it";
        }

        static string FontWord(FontIn f)
        {
            if (f == null) return "";
            if (f.TrueType.Length > 0) return f.TrueType;
            string file = WithShx(f.File);
            string big = WithShx(f.BigFont);
            // "simplex" with big font "bigfont" reads "simplex.shx + bigfont.shx". If only one is
            // set, that one is shown alone.
            return big.Length > 0 && file.Length > 0 ? file + " + " + big : file + big;
        }

        static string WithShx(string file)
        {
            string name = Path.GetFileName((file ?? "").Trim());
            if (name.Length == 0) return "";
            // ".shx" is added only when no extension is present, so a name given with another
            // extension keeps it.
            return Path.HasExtension(name) ? name : name + ".shx";
        }

        public static string FileName(string path)
        {
            try { return Path.GetFileName((path ?? "").Trim()); }
            catch { return path ?? ""; }
        }

        static string Full(string p)
        {
            try { return Path.GetFullPath(p); }
            catch { return p; }
        }

        static string Norm(string p)
        {
            string s = (p ?? "").Trim();
            try { if (s.Length > 0) s = Path.GetFullPath(s); }
            catch { }
            // Full path, no trailing backslash, upper-case: "c:\Jobs\a.dwg" and "C:\JOBS\A.DWG\"
            // give the same key. Run and Walk rely on this for the cache, grouping and loop
            // checks.
            return s.TrimEnd('\\').ToUpperInvariant();
        }

        static string Clip(string s, int n)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= n) return s ?? "";
            // The result is never longer than n. A long name is cut to n - 1 characters plus "…",
            // so 90 gives 89 characters and the ellipsis.
            return s.Substring(0, n - 1) + "…";
        }

        static readonly HashSet<string> Fixed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0", "Defpoints" };
    }
}
