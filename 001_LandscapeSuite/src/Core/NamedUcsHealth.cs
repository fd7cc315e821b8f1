using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.UI;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The project's named UCSs judged against the ones the active drawing holds.
    /// </summary>
    public static class NamedUcsHealth
    {
        const string RenameKey = "pj_ucsrename";              // renamed project UCSs: an old name and its new one per line

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);
        static readonly Dictionary<string, Finding> _found = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);

        const string KeepPrefix = "pj_ucskeep_";              // a drawing's kept numbers · per drawing file and UCS name

        public const string Producer = "ucsnamed";
        public const string Key = "ucsn:differ";
        public const string DoorPrefix = "ucsn:";
        public const string TakeDoor = "ucsn:take";           // the project's numbers written into this drawing
        public const string KeepDoor = "ucsn:keep";           // its numbers are its own · asked again only if they change
        public const string TakeWord = "Take the Project's";
        public const string KeepWord = "Keep the Drawing's";

        /// <summary>
        /// The renames this project knows of: a previous name and its current one, a pair per line.
        /// </summary>
        public static List<KeyValuePair<string, string>> Renames()
        {
            var r = new List<KeyValuePair<string, string>>();
            string s = null;
            try { s = Db.GetSetting(RenameKey); } catch { }
            if (string.IsNullOrEmpty(s)) return r;
            foreach (var line in s.Split('\n'))
            {
                var p = line.Split('\t');
                // A line must hold exactly one tab with text on both sides. A blank, partial or
                // extra-tabbed line is skipped rather than failing the whole list.
                if (p.Length == 2 && p[0].Length > 0 && p[1].Length > 0) r.Add(new KeyValuePair<string, string>(p[0], p[1]));
            }
            return r;
        }

        /// <summary>
        /// A rename added to the project list, so a drawing that knows the old name follows it.
        /// </summary>
        public static void RememberRename(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName)) return;
            var cur = Renames();
            cur.Add(new KeyValuePair<string, string>(oldName.Trim(), newName.Trim()));
            // The list is only appended to, so a name renamed twice keeps both pairs in the order
            // they were made. Judge walks them in that order.
            try { Db.SetSetting(RenameKey, string.Join("\n", cur.Select(k => k.Key + "\t" + k.Value).ToArray())); }
            catch (Exception ex) { Fault.Note("NamedUcsHealth.RememberRename", ex); }
            // Clearing the tried set makes every open drawing be judged again at its next settle,
            // so the new rename reaches each of them.
            lock (_tried) { _tried.Clear(); }
        }

        public sealed class Finding
        {
            public List<NamedUcs> Write = new List<NamedUcs>();            // the project's, not held by the drawing
            public List<NamedUcs> Differs = new List<NamedUcs>();          // both hold it, and they stand differently · ASKED, never written
            public List<KeyValuePair<string, NamedUcs>> Renames = new List<KeyValuePair<string, NamedUcs>>();   // an old name the drawing holds, and the project's UCS it now names
            public Dictionary<string, double[]> Own = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase); // the drawing's own numbers, for the door
            public string Path = "";

            public bool Empty { get { return Write.Count == 0 && Differs.Count == 0 && Renames.Count == 0; } }
        }

        /// <summary>
        /// The judgment proper, no drawing in it: the project's systems against the UCSs one drawing holds. A rename is taken when the project holds the new name and not the old one, and the plan for the drawing's names applies it; every other project system is written, asked about or left as decided against the drawing's own numbers.
        /// </summary>
        public static Finding Judge(IList<NamedUcs> project, IDictionary<string, double[]> own, IList<KeyValuePair<string, string>> renames, bool ruleAsks, Func<string, double[]> keptAs)
        {
            var f = new Finding();
            var drawn = new HashSet<string>(own.Keys, StringComparer.OrdinalIgnoreCase);
            var all = renames ?? new List<KeyValuePair<string, string>>();
            int at = 0;
            foreach (var r in all)
            {
                // The new name is followed through the renames made after this one, so A→B then
                // B→C takes a drawing still holding A straight to C.
                string to = r.Value;
                foreach (var n in all.Skip(++at)) if (string.Equals(n.Key, to, StringComparison.OrdinalIgnoreCase)) to = n.Value;
                var u = project.FirstOrDefault(x => string.Equals(x.Name, to, StringComparison.OrdinalIgnoreCase));
                // A rename is skipped when the project no longer holds the new name. It is also
                // skipped when the project still holds the old name, since then the old name is a
                // live system of its own and not a leftover.
                if (u == null || project.Any(x => string.Equals(x.Name, r.Key, StringComparison.OrdinalIgnoreCase))) continue;
                if (NamedUcsMath.PlanRename(drawn.Contains(r.Key), drawn.Contains(to)) != NamedUcsMath.RenameAct.Rename) continue;
                f.Renames.Add(new KeyValuePair<string, NamedUcs>(r.Key, u));
                // The working set follows each applied rename. A later rename then sees the
                // drawing's names as they will stand.
                drawn.Remove(r.Key);
                drawn.Add(to);
            }
            foreach (var u in project)
            {
                // A system reached by rename is left out of the write-or-ask pass, because the
                // rename already puts it in place.
                if (f.Renames.Any(r => r.Value.Id == u.Id)) continue;
                double[] held; own.TryGetValue(u.Name, out held);
                // The kept numbers are looked up only when the drawing holds the name. A missing
                // UCS has nothing of its own to keep.
                var act = NamedUcsMath.Decide(u.Nums(), held, ruleAsks, held == null || keptAs == null ? null : keptAs(u.Name));
                if (act == NamedUcsMath.Act.Write) f.Write.Add(u);
                else if (act == NamedUcsMath.Act.Ask) (held == null ? f.Write : f.Differs).Add(u);
            }
            return f;
        }

        static string KeepKey(string path, string name)
        {
            // The path is reduced through DrawingPath.Key where it can be, and the name is trimmed
            // and lowercased. This makes the key match the case-insensitive name lookups used
            // elsewhere, so "Site" and "site " share one kept answer.
            return KeepPrefix + (DrawingPath.Key(path) ?? path) + "|" + (name ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The numbers this drawing's own UCS was kept at against the project's, or null when none were kept.
        /// </summary>
        static double[] KeptAs(string path, string name)
        {
            string v = null;
            try { v = Db.GetSetting(KeepKey(path, name)); } catch { }
            if (string.IsNullOrEmpty(v)) return null;
            var p = v.Split(';');
            // Kept numbers are stored as nine values, the same length Words reads. Fewer than
            // nine, or any value that fails to parse, counts as no keep at all, and the UCS is
            // asked about again.
            if (p.Length < 9) return null;
            var d = new double[9];
            for (int i = 0; i < 9; i++)
                if (!double.TryParse(p[i], NumberStyles.Float, Inv, out d[i])) return null;
            return d;
        }

        static string Sig(IList<NamedUcs> list)
        {
            // The "R" format round-trips each double, so a change in the last digit of any number
            // still changes the signature.
            return string.Join(";", list.Select(u => u.Name + "@" + string.Join(",", u.Nums().Select(n => n.ToString("R", Inv)).ToArray())).ToArray());
        }

        public static void OnSettle()
        {
            try
            {
                if (Db.GetCurrentProject() == null)
                {
                    // Clearing the ribbon names here means a closed project leaves none behind.
                    RibbonTab.SetUcsNames(null);                 // last project's names do not open the next one
                    return;
                }
                if (Quiescence.Busy() || Quiescence.SuiteRunOn() || RedoGuard.Holds() || DrawingLock.LockedHere()
                    || !ReadOnlyGate.MayWriteFront("Named UCSs Written Into Drawings")) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.IsReadOnly) return;
                var path = DrawingPath.Saved(doc.Name);
                if (string.IsNullOrEmpty(path)) return;

                var list = Db.NamedUcsList();
                var renames = Renames();
                RibbonTab.SetUcsNames(list.Select(u => u.Name).ToList());   // empty when the project has none, so a stale list does not survive a project's end
                if (list.Count == 0) return;
                bool asks = AutoFix.Asks("ucswrite");
                // The key pairs the file with the identity of this Database object, so a reopened
                // drawing under the same path is judged afresh. The signature holds every project
                // name and number, plus the rename count and the Ask First rule. If any of them
                // changes, the key changes and the drawing is judged again.
                string life = (DrawingPath.Key(path) ?? path) + "#" + RuntimeHelpers.GetHashCode(doc.Database) + "|" + Sig(list) + "|" + renames.Count + "|" + asks;   // a changed list, rename count or rule is another judgment of the same drawing
                // Add returns false when this exact key was already judged, so one settle runs the
                // judgment and every later settle with nothing changed returns here.
                // RememberRename and Forget clear the set to force a new judgment.
                lock (_tried) { if (!_tried.Add(life)) return; }

                var f = Read(doc, path, list, renames, asks);
                lock (_found)
                {
                    // The finding is kept only while it holds something to list: a differing UCS,
                    // or a missing one under Ask First. Otherwise the entry is dropped, so the
                    // problem list does not show an answer already settled.
                    if (f == null || (f.Differs.Count == 0 && !(asks && f.Write.Count > 0))) _found.Remove(doc.Name ?? "");
                    else _found[doc.Name ?? ""] = f;
                }
                if (f == null || f.Empty) return;

                if (f.Differs.Count > 0 || (asks && f.Write.Count > 0))
                {
                    var said = new List<string>();
                    if (f.Differs.Count > 0) said.Add("its own UCS " + Names(f.Differs) + " stand" + (f.Differs.Count == 1 ? "s" : "") + " elsewhere than the project's");
                    if (asks && f.Write.Count > 0) said.Add("the project's UCS " + Names(f.Write) + " " + (f.Write.Count == 1 ? "is" : "are") + " not in it (Automatic Fixes: Ask First)");
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + Path.GetFileNameWithoutExtension(path) + ": " + string.Join("; ", said.ToArray()) + ". LSUCSTAKE takes the project's · LSUCSKEEP keeps the drawing's.\n");
                }
                // Under Ask First, missing systems are only reported, so with no rename there is
                // nothing left to do. With the rule off and nothing missing and no rename, there
                // is likewise nothing to write.
                if (f.Renames.Count == 0 && (asks || f.Write.Count == 0)) return;

                // Renames are still applied under Ask First. Only the writing of missing systems
                // waits for LSUCSTAKE.
                var write = asks ? new List<NamedUcs>() : f.Write;   // ASKED, never written · LSUCSTAKE writes the project's in
                var ren = f.Renames;
                ActCommands.Run("LSUCSHEAL", delegate
                {
                    int tags = 0;
                    // When RunInDocument returns false, nothing is recorded or announced, so the
                    // record never claims a change that did not happen.
                    if (!CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
                        {
                            foreach (var r in ren)
                            {
                                NamedUcsDraw.Rename(d.Database, tr, r.Key, r.Value);
                                tags += CoordTagRename.Follow(d.Database, tr, r.Key, r.Value.Name);   // coordinate tags follow the new name
                            }
                            foreach (var u in write) NamedUcsDraw.Put(d.Database, tr, u);
                        })) return;
                    var said = new List<string>();
                    if (write.Count > 0) said.Add("UCS " + Names(write) + " written into its UCS table");
                    foreach (var r in ren) said.Add("UCS \"" + r.Key + "\" renamed \"" + r.Value.Name + "\"");
                    if (tags > 0) said.Add(tags + " coordinate tag" + (tags == 1 ? "" : "s") + " restamped");
                    var changed = string.Join(" · ", said.ToArray());
                    AutoFix.Record("ucswrite", path, changed, null);
                    try
                    {
                        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                            "\n" + Brand.LinePrefix + " The project's coordinate systems: " + changed + ".\n");
                    }
                    catch { }
                });
            }
            catch (Exception ex) { Fault.Note("NamedUcsHealth.OnSettle", ex); }
        }

        static string Names(IEnumerable<NamedUcs> l) { return string.Join(", ", l.Select(u => "\"" + u.Name + "\"").ToArray()); }

        static Finding Read(Document doc, string path, IList<NamedUcs> list, IList<KeyValuePair<string, string>> renames, bool asks)
        {
            Dictionary<string, double[]> own = null;
            // The UCS table is read under the read lock and in a transaction that is committed.
            // Nothing is written during the judgment itself.
            using (UndoGroup.ReadLock(doc))
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    own = NamedUcsDraw.Table(doc.Database, tr);
                    tr.Commit();
                }
            }
            var f = Judge(list, own, renames, asks, n => KeptAs(path, n));
            foreach (var kv in own) f.Own[kv.Key] = kv.Value;
            f.Path = path;
            return f;
        }

        /// <summary>
        /// The project's UCSs into this drawing: every one the project holds and the drawing lacks or holds differently.
        /// </summary>
        public static void TakeTheProjects(Document doc)
        {
            if (doc == null) return;
            var list = Db.NamedUcsList();
            if (list.Count == 0) { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " The project has no named UCS.\n"); return; }
            int put = 0;
            bool ok = CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                var have = NamedUcsDraw.Table(d.Database, tr);
                foreach (var u in list)
                {
                    double[] h;
                    if (!have.TryGetValue(u.Name, out h) || !UcsSame.Same(h, u.Nums()))
                    {
                        NamedUcsDraw.Put(d.Database, tr, u);
                        put++;
                    }
                }
            });
            var path = DrawingPath.Saved(doc.Name);
            if (ok && put > 0 && !string.IsNullOrEmpty(path))
                foreach (var u in list) try { Db.DropSetting(KeepKey(path, u.Name)); } catch { }   // the project's numbers standing again, the old keep forgotten
            doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + (put == 0 ? "This drawing already holds the project's coordinate systems." : put + " UCS record" + (put == 1 ? "" : "s") + " now as the project has " + (put == 1 ? "it" : "them") + ". One Ctrl+Z puts them back.") + "\n");
            // Forgetting the drawing makes the next settle judge it again against its new table,
            // and the stale row is dropped from the problem list.
            Forget(doc);
        }

        /// <summary>
        /// This drawing keeps its own UCSs against the project's: their numbers are recorded, and they are asked about again only when their numbers change. A UCS the project does not hold is not touched.
        /// </summary>
        public static void KeepTheDrawings(Document doc)
        {
            if (doc == null) return;
            var path = DrawingPath.Saved(doc.Name);
            if (string.IsNullOrEmpty(path)) { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Save the drawing first: its answer is kept by its file.\n"); return; }
            var list = Db.NamedUcsList();
            Dictionary<string, double[]> own = null;
            CommandBridge.RunInDocument(delegate(Document d, Transaction tr) { own = NamedUcsDraw.Table(d.Database, tr); });
            // own stays null when the document could not be read, and nothing is recorded in that
            // case.
            if (own == null) return;
            int kept = 0;
            foreach (var u in list)
            {
                double[] h;
                // Only a UCS that both hold and that differs is kept. A matching one needs no
                // keep, and one the drawing lacks has nothing to keep.
                if (own.TryGetValue(u.Name, out h) && !UcsSame.Same(h, u.Nums()))
                {
                    // The drawing's numbers are written with "R", so KeptAs reads back the exact
                    // doubles it compares against.
                    Db.SetSetting(KeepKey(path, u.Name), string.Join(";", h.Select(x => x.ToString("R", Inv)).ToArray()));
                    kept++;
                }
            }
            doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + (kept == 0 ? "Nothing differs from the project here." : "This drawing keeps its own " + kept + " UCS" + (kept == 1 ? "" : "s") + "; asked again only if " + (kept == 1 ? "it changes" : "they change") + ".") + "\n");
            Forget(doc);
        }

        public static void Problems(ProblemList list)
        {
            if (list == null) return;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Finding f;
                lock (_found) _found.TryGetValue(doc.Name ?? "", out f);
                var p = Row(f, AutoFix.Asks("ucswrite"));
                if (p != null) list.Add(p);
            }
            catch (Exception ex) { Fault.Note("NamedUcsHealth.Problems", ex); }
        }

        public static Problem Row(Finding f, bool asks)
        {
            if (f == null) return null;
            // With Ask First off, missing systems are written at settle without asking, so only
            // differing ones make up the row.
            var write = asks ? f.Write : new List<NamedUcs>();   // asking, a missing project system is an ask too
            int total = f.Differs.Count + write.Count;
            if (total == 0) return null;
            var p = new Problem
            {
                Producer = Producer, Kind = Producer, Key = Key,
                Sev = Severity.Decide, Rank = 46,
                Icon = "⚠",
                Text = "Coordinate Systems Not As the Project's · " + total,
                Subject = "Coordinate Systems Not As the Project's",
                What = (total == 1 ? "One of the project's named UCSs stands differently in this drawing, or is missing from it."
                                   : total + " of the project's named UCSs stand differently in this drawing, or are missing from it."),
                Path = f.Path,
                Locates = string.IsNullOrEmpty(f.Path) ? Locates.Nowhere : Locates.File,
                Fix = TakeWord, FixDoor = TakeDoor, FixWord = TakeWord,
                Fix2Word = KeepWord, Fix2Door = KeepDoor,
                Fix2Tip = "The drawing keeps its own; asked again only if its numbers change.",
                Tip = "Take the Project's writes the project's numbers into this drawing's UCS table — one Ctrl+Z."
            };
            p.Lines = new List<ProblemLine>();
            foreach (var n in f.Differs)
            {
                double[] held; f.Own.TryGetValue(n.Name, out held);
                p.Lines.Add(new ProblemLine
                {
                    Text = "\"" + n.Name + "\" · here " + Words(held) + " · the project " + Words(n.Nums()),
                    Detail = "the drawing's own UCS of that name stands elsewhere",
                    Word = "Show", Door = "ucsn:show:" + n.Name,
                    Tip = "the project's origin and axes lit, the drawing's own origin ringed beside it; nothing changes"
                });
            }
            foreach (var u in write)
                p.Lines.Add(new ProblemLine
                {
                    Text = "\"" + u.Name + "\" · not in this drawing · the project " + Words(u.Nums()),
                    Detail = "Automatic Fixes: Ask First",
                    Word = "Show", Door = "ucsn:show:" + u.Name,
                    Tip = "where the project's origin and axes stand, lit; nothing changes"
                });
            return p;
        }

        public static string Words(double[] n)
        {
            if (n == null || n.Length < 9) return "—";
            // Rounding to three places before formatting keeps the shown numbers as short as the
            // pattern's three decimals.
            Func<double, string> num = d => Math.Round(d, 3).ToString("#,##0.###", CultureInfo.InvariantCulture);
            // The angle comes from the fourth and fifth numbers through Atan2. For example, values
            // of 0 and 1 there give 90 degrees, before NamedUcsMath normalises it and puts it into
            // words.
            return num(n[0]) + ", " + num(n[1]) + " at " + NamedUcsMath.DegWords(NamedUcsMath.Deg(NamedUcsMath.Norm(Math.Atan2(n[4], n[3]))));
        }

        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith(DoorPrefix, StringComparison.Ordinal)) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                if (door == TakeDoor)
                    ActCommands.Run("LSUCSTAKE", () => TakeTheProjects(Application.DocumentManager.MdiActiveDocument));
                else if (door == KeepDoor)
                    ActCommands.Run("LSUCSKEEP", () => KeepTheDrawings(Application.DocumentManager.MdiActiveDocument));
                else if (door.StartsWith("ucsn:show:", StringComparison.Ordinal))
                {
                    string nm = door.Substring("ucsn:show:".Length);
                    Finding f; lock (_found) _found.TryGetValue(doc.Name ?? "", out f);
                    var u = Db.NamedUcsByName(nm);
                    double[] held = null;
                    if (f != null) f.Own.TryGetValue(nm, out held);
                    // The project's origin and axes, and the drawing's own origin beside them, so the disagreement reads at one look.
                    var pts = new List<Point3d>();
                    var axes = new List<Point2d[]>();
                    double arm = 0;
                    // The axes are drawn at a fifth of the view height, so they read at any zoom.
                    // For example, a view 500 units high gives arms of 100.
                    try { arm = doc.Editor.GetCurrentView().Height * 0.2; } catch { arm = 0; }
                    // This also catches a NaN or negative height, which fails the test and falls
                    // back to 10.
                    if (!(arm > 0)) arm = 10;
                    if (u != null)
                    {
                        pts.Add(new Point3d(u.Ox, u.Oy, u.Oz));   // the project's origin
                        foreach (var loop in NamedUcsMath.AxesLoops(u.Ox, u.Oy, u.Angle, arm))
                        {
                            var pl = new Point2d[loop.Length / 2];
                            for (int i = 0; i < pl.Length; i++) pl[i] = new Point2d(loop[2 * i], loop[2 * i + 1]);
                            axes.Add(pl);
                        }
                    }
                    // The drawing's origin is known only when a finding for this document holds
                    // that name. Otherwise only the project's axes are lit.
                    if (held != null) pts.Add(new Point3d(held[0], held[1], held[2]));   // the drawing's own origin
                    // The message appears only when nothing was shown and there were no points to
                    // show.
                    if (Lights.Show(doc, null, LightCase.HealthShow, LightLook.ShowChip("UCS \"" + nm + "\" · the Project's Axes", pts.Count), pts, axes) == 0 && pts.Count == 0)
                        doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " UCS \"" + nm + "\" is in neither the project nor this drawing now.\n");
                }
            }
            catch (Exception ex) { Fault.Note("NamedUcsHealth.Door " + door, ex); }
        }

        static void Forget(Document doc)
        {
            lock (_tried) _tried.Clear();
            // The finding is keyed by document name, the same key OnSettle stores it under.
            if (doc != null) lock (_found) _found.Remove(doc.Name ?? "");
        }
    }
}
