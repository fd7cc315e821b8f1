using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// A hatch that hosts a soft-domain bed whose pattern lines do not run
    /// with the drawing's site angle is reported as a problem row. Tiles
    /// laid at true size keep their own true angle and are not judged.
    /// The "Turn Them Square" fix rebuilds the off beds from the site.
    /// </summary>
    public static class HatchSiteHealth
    {
        // Per-document reads, kept so a redo pass does not read again.
        private static readonly KeptReads<Read> _kept =
            new KeptReads<Read>("hatchsite");
        /// <summary>
        /// Last rows per document name, case-blind; served again during a redo and when a read
        /// comes back nested. Locked because the health pass and the fix can both reach it.
        /// </summary>
        private static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One read of one document. Off pairs each off bed with the degrees it is off by; KeptText
        /// ties the read to the site frame's kept state.
        /// </summary>
        private sealed class Read
        {
            public HatchSite.Frame Site;
            public string KeptText = "";
            public List<KeyValuePair<HatchSite.Bed, double>> Off =
                new List<KeyValuePair<HatchSite.Bed, double>>();
        }

        /// <summary>
        /// The health contract. During a redo the last rows for the
        /// document are served again; otherwise the kept read is asked,
        /// and a nested (not kept) read falls back to the last rows.
        /// </summary>
        public static void Problems(Project p, ProblemList list)
        {
            // No list means nowhere to put rows: nothing is read.
            if (list == null) return;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // A redo pass serves the last rows and never reads the drawing again.
                bool again = RedoGuard.Holds();
                List<Problem> rows;
                if (again)
                {
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    bool nested;
                    // The kept read is keyed by the site frame's kept text, so a changed frame
                    // causes a fresh read; an unsaved drawing keys on an empty file name.
                    var got = _kept.Get(doc,
                        k => SiteFrame.Kept(doc.Database.Filename ?? ""),
                        Kept, ReadNow, out nested);
                    // A nested read is not kept: the last rows stand.
                    rows = nested ? null
                        : Rows(got, doc.Database.Filename ?? "");
                    // Fresh rows replace the last ones; an empty list is kept too, so a fixed
                    // drawing clears its earlier rows.
                    if (rows != null)
                        lock (_last) _last[doc.Name] = rows;
                    else
                        lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                // A document never read and met only in a redo or a nested read adds no rows.
                if (rows != null) foreach (var r in rows) list.Add(r);
            }
            catch (Exception ex)
            {
                // A retry signal is not a fault.
                if (!(ex is HealthLive.Again))
                    Fault.Note("HatchSiteHealth — the drawing in front was not read", ex);
            }
        }

        /// <summary>The kept text of a read; empty when there is none.</summary>
        private static string Kept(Read r)
        {
            // A null read and a null text both give the empty text.
            return r == null || r.KeptText == null ? "" : r.KeptText;
        }

        /// <summary>The read against a document: its site frame and the
        /// beds whose lines are off it. Without a site frame no bed is
        /// judged.</summary>
        private static Read ReadNow(Document doc)
        {
            var d = doc.Database;
            var r = new Read();
            r.KeptText = SiteFrame.Kept(d.Filename ?? "");
            r.Site = SiteFrame.Of(d);
            // With no site frame the read is returned with an empty Off list, so no rows come of
            // it.
            if (r.Site == null) return r; // unknown ≠ off: neither written nor claimed
            var all = new List<HatchSite.Bed>();
            // The read lock keeps the beds from changing while they are read.
            using (UndoGroup.ReadLock(doc))
            {
                using (Transaction tr = d.TransactionManager.StartTransaction())
                {
                    all = Beds(tr, d, null);
                    tr.Commit();
                }
            }
            // Judging is done after the transaction closes, on the copied bed values only.
            r.Off = HatchSite.OffBeds(all, r.Site);
            return r;
        }

        // The read against a database that is not the one in front; no
        // site frame gives no rows.
        internal static List<Problem> Closed(Database db, string path)
        {
            // The path, not the database's Filename, keys the kept text and goes on the rows.
            var r = new Read { KeptText = SiteFrame.Kept(path ?? "") };
            r.Site = SiteFrame.Of(db);
            // An empty list here means the beds were not judged, not that they are square.
            if (r.Site == null) return new List<Problem>(); // unknown ≠ fine
            List<HatchSite.Bed> all;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                all = Beds(tr, db, null);
                tr.Commit();
            }
            r.Off = HatchSite.OffBeds(all, r.Site);
            return Rows(r, path);
        }

        // One bed per model-space hatch whose plant identity names a
        // block of the soft domain. Hatches with a tilted or downward
        // normal are skipped. A true-size tile is marked so its angle is
        // left off the finding.
        internal static List<HatchSite.Bed> Beds(Transaction tr, Database db,
            Dictionary<string, ObjectId> ids)
        {
            var found = new List<HatchSite.Bed>();
            // Domain verdict cached per block name for this pass, case-blind, so each name hits
            // the store once.
            var soft = new Dictionary<string, bool>(
                StringComparer.OrdinalIgnoreCase);
            // Categories are loaded lazily, only when the first unjudged name turns up.
            List<Category> cats = null;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // The class check runs before the open, so no non-hatch entity is opened.
                if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Hatch))))
                    continue;
                Hatch h;
                // A hatch that cannot be opened is skipped rather than failing the whole read.
                try { h = tr.GetObject(id, OpenMode.ForRead) as Hatch; }
                catch { continue; }
                if (h == null) continue;
                string name, what;
                if (!CountEngine.PlantIdentity(h, out name, out what)
                    || string.IsNullOrEmpty(name)) continue;
                bool isSoft;
                if (!soft.TryGetValue(name, out isSoft))
                {
                    // Judged once per name: the job's block and its domain.
                    try
                    {
                        if (cats == null) cats = Db.GetCategoriesFlat();
                        var b0 = Db.BlockJobFirst(name);
                        // A name with no job block, or a store error, counts as not soft and is
                        // cached that way.
                        isSoft = b0 != null && Domain.Of(b0, cats) == "soft";
                    }
                    catch { isSoft = false; }
                    soft[name] = isSoft;
                }
                if (!isSoft) continue;
                try
                {
                    // Only hatches whose normal is +Z are taken; a tilted or flipped plane has its
                    // own pattern frame and is not compared with the site.
                    if (Math.Abs(h.Normal.X) > 1e-9
                        || Math.Abs(h.Normal.Y) > 1e-9 || h.Normal.Z < 0) continue;
                }
                catch { continue; }

                // The handle string is the key that ties a bed to its ObjectId and to its Show
                // door.
                var b = new HatchSite.Bed { Handle = h.Handle.ToString(), Name = what ?? "" };
                try { b.LaidTrueSize = LayHatch.IsTrueSize(h); }
                catch { b.LaidTrueSize = false; }
                // Solid fills have no pattern lines to judge.
                string pat;
                try { pat = h.PatternName ?? ""; }
                catch { pat = ""; }
                // An empty pattern name is treated like SOLID.
                b.Solid = pat.Length == 0
                    || string.Equals(pat, "SOLID", StringComparison.OrdinalIgnoreCase);
                // Solid and true-size beds are kept in the list with no line reads, so the judge
                // can pass them over.
                if (!b.Solid && !b.LaidTrueSize)
                {
                    ReadLines(h, pat, b);
                }
                found.Add(b);
                // When asked, the ObjectId is recorded by handle so the write can reopen each off
                // bed.
                if (ids != null) ids[b.Handle] = id;
            }
            return found;
        }

        // The pattern reads, in degrees: the pattern angle, the first
        // definition line's angle, and the family angle of the pattern.
        internal static void ReadLines(Hatch h, string name, HatchSite.Bed b)
        {
            try
            {
                // Radians to degrees, e.g. π/6 gives 30.
                b.PatternAngleDeg = h.PatternAngle * 180.0 / Math.PI;
                if (h.NumberOfPatternDefinitions > 0)
                {
                    // Only definition line 0 is read; later lines are not looked at.
                    b.FirstLineDeg = h.GetPatternDefinitionAt(0).Angle
                        * 180.0 / Math.PI;
                    // A user-defined hatch has family 0; any other takes
                    // the first family of its .pat definition, when found.
                    if (h.PatternType == HatchPatternType.UserDefined)
                    {
                        // A user-defined hatch has no .pat file, so its family counts as 0°.
                        b.FamilyDeg = 0;
                    }
                    else
                    {
                        // If no .pat family is found, FamilyDeg keeps whatever value the bed
                        // already held.
                        var fs = PatHatch.LayFamilies(name);
                        if (fs != null && fs.Count > 0)
                            b.FamilyDeg = fs[0].Angle;
                    }
                }
                else b.FirstLineDeg = double.NaN;
            }
            catch { b.FirstLineDeg = double.NaN; }
        }

        /// <summary>
        /// All off beds make a single row, with one line per bed under it; no off beds means no
        /// row.
        /// </summary>
        private static List<Problem> Rows(Read r, string path)
        {
            var outp = new List<Problem>();
            if (r == null || r.Site == null || r.Off == null
                || r.Off.Count == 0) return outp;
            Problem pr = new Problem
            {
                Producer = "hatchsite",
                Family = "fault",
                Kind = "hatchsite",
                Key = "hsite:off",
                Sev = Severity.Decide,
                Rank = 45,
                Icon = "⚠",
                Text = HatchSite.Row(r.Off.Count),
                Subject = "Hatch Lines Off the Site",
                What = HatchSite.What(r.Site, r.Off.Count),
                Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Fix = "Turn Them Square",
                FixDoor = "hsite:square",
                FixWord = "Turn Them Square",
                Tip = "A bed made or edited while World was current is built "
                    + "from World. Only the suite's beds are judged; tiles laid "
                    + "at true size keep their own true angle."
            };
            // Each line's Show door only lights the bed and writes nothing.
            pr.Lines = r.Off.Select(kv => new ProblemLine
            {
                Text = HatchSite.Line(kv.Key.Name, kv.Value),
                Detail = "its lines were built from another UCS than the site",
                Word = "Show",
                Door = HatchSite.ShowDoor(kv.Key.Handle),
                Tip = "the bed lit and in view; nothing changes"
            }).ToList();
            outp.Add(pr);
            return outp;
        }

        /// <summary>"hsite:show|&lt;handle&gt;" shows the bed;
        /// "hsite:square" asks to turn the beds square.</summary>
        public static void Door(string door)
        {
            string act, data;
            // A door that does not parse is ignored.
            if (!HatchSite.ReadDoor(door, out act, out data)) return;
            try
            {
                if (act == "show")
                {
                    // Show with no handle does nothing.
                    if (!string.IsNullOrEmpty(data))
                        Kerbs.KerbHealth.Show(data);
                    return;
                }
                if (act == "square")
                    SquareAsked();
            }
            catch (Exception ex) { Fault.Note("HatchSiteHealth.Door " + door, ex); }
        }

        // Turn Them Square, asked: the beds are read again, the user is
        // asked, and only a yes runs the command.
        private static void SquareAsked()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Read r;
            // The beds are read again here and not taken from the kept read, so the question
            // counts the drawing as it is now.
            try { r = ReadNow(doc); }
            catch (Exception ex) { Fault.Note("HatchSiteHealth — the beds were not read", ex); return; }
            if (r.Site == null || r.Off.Count == 0)
            {
                Say("every bed's lines run from the site: nothing to turn.");
                return;
            }
            try
            {
                System.Windows.ResourceDictionary res = null;
                // Without the palette the window opens with no suite resources; a failure there
                // does not stop the question.
                try { PluginEntry.EnsurePalette(); res = PluginEntry.View != null ? PluginEntry.View.Resources as System.Windows.ResourceDictionary : null; }
                catch { }
                string which = r.Off.Count == 1 ? "1 Bed" : r.Off.Count + " Beds";
                var w = new AskWindow(res,
                    "Turn " + which + " Square to the Site?",
                    "One Ctrl+Z puts them back.",
                    "Turn Them Square");
                w.Para("Their lines were built from another UCS than this "
                    + "drawing's site (" + HatchSite.CardWords(r.Site) + "), so a sheet "
                    + "turned to the site prints them tilted.");
                w.Para("Each is rebuilt from the site at the angle its card and "
                    + "Properties show. Nothing else changes: outline, scale, "
                    + "origin, colour and layer stay.");
                w.Stay.Content = "Leave Them";
                // The window is owned by the AutoCAD main window.
                try { new System.Windows.Interop.WindowInteropHelper(w).Owner = AcApp.MainWindow.Handle; } catch { }
                // Anything other than an explicit yes, including closing the window, leaves the
                // drawing untouched.
                if (w.ShowDialog() != true) return;
            }
            catch (Exception ex)
            {
                Fault.Note("HatchSiteHealth — the question did not open; nothing is turned", ex);
                return;
            }
            // The write goes through the command path so it runs in the document context as one
            // undoable command.
            LandscapeSuite.Core.ActCommands.Run("LSHATCHSQUARE", Square);
        }

        /// <summary>The write, in one document turn: each off bed is
        /// squared to the site and read back; the outcome is said on the
        /// command line and in the health foot.</summary>
        public static void Square()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The site frame is read again at write time; the one the question saw is not reused.
            var site = SiteFrame.Of(doc.Database);
            if (site == null)
            {
                Say("this drawing has no site frame (its Drawings card's Site "
                    + "Frame row): its beds follow the current UCS.");
                return;
            }
            int turned = 0, failed = 0, still = 0, total = 0;
            bool stopped = false;
            if (!CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                var ids = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                // Off beds are found again inside the write transaction, and ids is filled for the
                // reopen.
                var off = HatchSite.OffBeds(Beds(tr, db, ids), site);
                total = off.Count;
                if (total == 0) return;
                Say(HatchSite.SquareStart(total));
                using (TagProgress.Run("Turn Them Square", total, "Turn Them Square"))
                {
                    TagProgress.DrawStops = true;
                    TagProgress.Drawing(false, total, 0, 0, 0);
                    // HatchLook.Hold spans every rebuild in this pass.
                    using (HatchLook.Hold(db))
                    {
                        // A stop partway still commits the beds already turned; stopped goes to
                        // the summary.
                        stopped = SquareEach(tr, ids, off, site, ref turned, ref failed, ref still);
                    }
                }
            }))
            {
                // A false return means the document turn did not run or did not commit, so the
                // counts say nothing.
                Say("Turn Them Square did not go through: nothing written (the command line above says why).");
                return;
            }
            string said = HatchSite.SquareSaid(turned, failed, still, total, stopped, site);
            Say(said);
            try
            {
                if (PluginEntry.View != null)
                    PluginEntry.View.TellHealthFoot("Hatch Lines › " + said);
            }
            catch { }
        }

        private static bool SquareEach(Transaction tr, Dictionary<string, ObjectId> ids,
            List<KeyValuePair<HatchSite.Bed, double>> off, HatchSite.Frame site,
            ref int turned, ref int failed, ref int still)
        {
            // Notes only the first disagreement, so a whole drawing of them leaves a single fault
            // entry.
            bool odd = false; // only the first bed still off is noted
            foreach (var kv in off)
            {
                // A stop, or an ESC: the beds already turned stay turned.
                if (TagProgress.StopNow || TagProgress.StopDrawing || ActPulse.EscPressed())
                {
                    TagProgress.EscSeen();
                    return true;
                }
                ObjectId id;
                // A handle missing from ids still advances the progress bar but is counted neither
                // turned nor failed.
                if (!ids.TryGetValue(kv.Key.Handle, out id))
                {
                    TagProgress.Drew();
                    continue;
                }
                var h = (Hatch)tr.GetObject(id, OpenMode.ForWrite);
                // A false from Square counts as failed; the bed is left as Square left it.
                if (HatchLook.Square(h))
                {
                    HatchLook.Evaluate(h, false);
                    turned++;
                    // Read the rebuilt bed back against the site.
                    var re = new HatchSite.Bed { Handle = kv.Key.Handle, Name = kv.Key.Name };
                    string pat = "";
                    try { pat = h.PatternName ?? ""; } catch { pat = ""; }
                    ReadLines(h, pat, re);
                    // With no readable first line or family the bed counts as turned but is not
                    // checked.
                    if (!double.IsNaN(re.FamilyDeg) && !double.IsNaN(re.FirstLineDeg))
                    {
                        // The rebuilt bed is judged by the same OffDeg and IsOff the finding used,
                        // so a mismatch shows up here.
                        double back = HatchSite.OffDeg(re.FirstLineDeg, re.PatternAngleDeg, re.FamilyDeg, site.Deg);
                        if (HatchSite.IsOff(back))
                        {
                            still++;
                            if (!odd)
                            {
                                odd = true;
                                Fault.Note("Turn Them Square — a rebuilt bed still reads off the site: "
                                    + pat + " first line " + re.FirstLineDeg.ToString("0.###")
                                    + "°, number " + re.PatternAngleDeg.ToString("0.###")
                                    + "°, .pat family " + re.FamilyDeg.ToString("0.###")
                                    + "°, site " + site.Deg.ToString("0.###")
                                    + "°, off " + back.ToString("0.###") + "°", new InvalidOperationException("judge and writer disagree"));
                            }
                        }
                    }
                }
                else failed++;
                TagProgress.Drew();
            }
            return false;
        }

        /// <summary>
        /// Any message failure is swallowed: reporting never breaks the caller.
        /// </summary>
        private static void Say(string s)
        {
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix
                        + " Hatch Lines › " + s + "\n");
            }
            catch { }
        }
    }
}
