using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    // Layer problems of the project's drawings, with the active drawing read live.
    public static class LayerHealthLive
    {
        static readonly KeptReads<DrawingLayers> _kept = new KeptReads<DrawingLayers>("layers");
        static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        // last live read of each drawing, by saved path
        static readonly Dictionary<string, DrawingLayers> _lastLive =
            new Dictionary<string, DrawingLayers>(StringComparer.OrdinalIgnoreCase);

        // the library stamp each drawing's kept read was made under
        static readonly Dictionary<string, string> _extraOf =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // what the morning pass already tried, so the same heal is not run twice
        static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);

        static DrawingLayers Read(Document doc)
        {
            // The read lock and transaction close in reverse order; the transaction is committed
            // only after the census has finished reading.
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var d = LayerCensus.Read(doc.Database, tr,
                    DrawingPath.Saved(doc.Name) ?? doc.Name);
                tr.Commit();
                // The page setup is remembered from the same read, so a later page setup act sees
                // the layers this read saw.
                PageSetupAct.Remember(doc.Name, d);
                return d;
            }
        }
        // the library stamp — a kept read made under another stamp is read again
        static string Extra() => Db.LibraryStamp.ToString();

        // annotation style drift per drawing, read while the drawing is open and kept for later rows
        static readonly Dictionary<string, List<string>> _annoDrift =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        internal static void KeepAnnoDrift(string path, List<string> drift)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (_annoDrift) _annoDrift[path] = drift ?? new List<string>();
        }

        // the layers of this drawing — kept between reads, read again when the library stamp moves
        static DrawingLayers Now(Document doc, out bool queued)
        {
            string extraNow = Extra();
            // The kept read is read again when the stamp it was made under differs from the stamp
            // now; a drawing never read has the empty stamp, so its first call always reads.
            return _kept.Get(doc, r => extraNow,
                r => _extraOf.TryGetValue(doc.Name ?? "", out var e) ? e : "",
                d => { var fresh = Read(d); _extraOf[d.Name ?? ""] = Extra(); return fresh; },
                out queued);
        }

        public static void Problems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                // the register's facts are the back-up; with this drawing open the live read wins
                var drawings = new List<DrawingLayers>();
                string cur = null;
                DrawingLayers live = null, prev = null, vpLive = null;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    cur = DrawingPath.Saved(doc.Name);
                    // Reading now would be lost to REDO, so this pass leaves live null and judges
                    // from what was kept before.
                    if (!RedoGuard.Holds())           // an undo in step would be lost by this read
                    {
                        // When the library stamp has not moved since this drawing's kept read, the
                        // kept read is returned and the drawing is not read again.
                        live = Now(doc, out bool liveQueued);
                        if (live != null && cur != null)
                            lock (_lastLive) _lastLive[cur] = live;
                        // annotation style drift, read here while the drawing is open and kept
                        if (cur != null)
                        {
                            try
                            {
                                var drift = AnnoStandardWriter.DriftOf(doc.Database);
                                lock (_annoDrift) _annoDrift[cur] = drift;
                            }
                            catch (Exception ex) { Fault.Note("LayerHealthLive — the annotation styles were not read", ex); }
                        }
                    }
                    // prev is taken even when the live read was skipped, so a drawing read earlier
                    // still has a picture while an undo is in step; PickActive weighs it against
                    // this read and the register's row.
                    if (cur != null) { lock (_lastLive) _lastLive.TryGetValue(cur, out prev); }
                }
                // the project's drawings in the register, and the layer facts stored for them
                var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The inner try drops one bad path; the outer try lets the check go on with an
                // empty set when the register cannot be read.
                try { foreach (var o in Db.GetProjectDrawings(p.Id)) try { mine.Add(System.IO.Path.GetFullPath(o.Path ?? "")); } catch { } }
                catch (Exception ex) { Fault.Note("LayerHealthLive — the register was not read", ex); }
                foreach (var d in Db.GetLayerFacts(null))
                {
                    // A register path that cannot be made full is skipped, not allowed to end the
                    // whole check.
                    string fp; try { fp = System.IO.Path.GetFullPath(d.Path); } catch { continue; }
                    // The active drawing's stored row is kept apart and never added twice; it only
                    // competes with the live read.
                    if (cur != null && string.Equals(fp, cur, StringComparison.OrdinalIgnoreCase))
                        vpLive = d;                                             // weighed with the live read below
                    else if (mine.Contains(fp)) drawings.Add(d);
                }
                var liveRow = LayerHealth.PickActive(live, prev, vpLive);
                // The active drawing is put first, so its rows come before those of the other
                // drawings.
                if (liveRow != null && cur != null) drawings.Insert(0, liveRow);
                foreach (var r in LayerHealth.Rows(drawings, StandardBook.JudgedStandard(),
                             LayerState.MapNames(), k => { try { return CountEngine.NameForKey(k); } catch { return k; } },
                             StandardBook.StandardName()))
                    list.Add(r);
                // the annotation styles that drifted are a row too
                if (cur != null)
                {
                    List<string> drift;
                    lock (_annoDrift) _annoDrift.TryGetValue(cur, out drift);
                    var r = AnnoHealth.Row(cur, drift);
                    if (r != null) list.Add(r);
                }
                // the office's plot style note for this drawing
                if (cur != null)
                {
                    var ink = StandardBook.InkNote(cur, CtbInstall.ChangedAtLoad);
                    if (ink != null) list.Add(ink);
                }
                // no office standard imported — one note instead of judging against another office's
                if (cur != null && !StandardBook.OfficeImported())
                {
                    string office = string.IsNullOrWhiteSpace(p.Code) ? p.Name : p.Code;
                    var nr = LayerHealth.NoStandardNote(cur, office);
                    if (nr != null) list.Add(nr);
                }
                // each row gets the command that answers it
                foreach (var q in list.All()) StandardBook.AnswerBring(q);
                ExtraRows(p, drawings, list);              // WILL IT READ + BEFORE YOU PLOT
            }
            catch (Exception ex)
            {
                // Again is not noted as a fault, but it still yields the blocking row, so the list
                // never comes back empty without a word.
                if (!(ex is HealthLive.Again)) Fault.Note("LayerHealthLive — the layers were not read", ex);
                list.Add(new Problem
                {
                    Producer = "layers", Family = "fault", Key = "err:layers",
                    Sev = Severity.Blocks, Rank = 90, CouldNotRun = true, Icon = "⛔",
                    Text = "the layers check could not read this drawing — " + ex.Message
                });
            }
        }

        static bool PaperJudged(DrawingLayers d)
        {
            if (d == null || string.IsNullOrEmpty(d.Path)) return false;
            try
            {
                if (LandscapeSuite.Core.Laying.SheetStore.Of(d.Path) != null) return true;
                if (LandscapeSuite.Core.Laying.SheetStore.Kept(d.Path, out _) != null) return true;
                // With a project open, a drawing the sheet set does not hold counts as judged by
                // paper even with no sheets stored.
                return !string.IsNullOrEmpty(Db.CurrentProjectId()) && !SheetSet.HoldsSheets(d.Path);
            }
            catch { return false; }
        }

        static HashSet<string> PaperSheets(DrawingLayers d)
        {
            if (d == null || string.IsNullOrEmpty(d.Path)) return null;
            try
            {
                var s = LandscapeSuite.Core.Laying.SheetStore.Of(d.Path)
                        ?? LandscapeSuite.Core.Laying.SheetStore.Kept(d.Path, out _);
                return BeforeYouPlot.SheetsJudged(s);
            }
            catch { return null; }
        }

        // WILL IT READ (each drawing not judged by its sheets) and BEFORE YOU PLOT, on the same facts.
        static void ExtraRows(Project p, List<DrawingLayers> drawings, ProblemList list)
        {
            PenMath.Limits(out double lo, out double hi);
            foreach (var d in drawings)
            {
                // A drawing whose Den is zero or less, or that is judged by its sheets, gets no
                // WILL IT READ row; lo is read but not used here.
                if (d == null || d.Den <= 0 || PaperJudged(d)) continue;
                var r = WillItRead.Row(d, WillItRead.Judge(d, hi));
                if (r != null) list.Add(r);
            }
            PlotRows(p, drawings, list);
        }

        // one plot row per drawing, sheet sets judged on their own sheets
        static void PlotRows(Project p, List<DrawingLayers> drawings, ProblemList list)
        {
            var chosen = OfficePlotStyle.Chosen();
            foreach (var d in drawings)
            {
                var r = BeforeYouPlot.Row(d, chosen, PaperSheets(d));
                if (r != null) list.Add(r);
            }
        }

        static string HealedWords(string done, string wordsSaid) => LayerDrift.HealedWords(done, wordsSaid != null);

        // When the drawing settles: layer standard drift and things left on layer 0 are healed through
        // the same commands the boxes use, under the same project/lock/write gates, once per state.
        public static void OnSettle()
        {
            try
            {
                // Asks being true means the fix waits for the user, so each heal runs quietly only
                // when it does not ask.
                bool std = !AutoFix.Asks("layerstd"), zero = !AutoFix.Asks("layer0");
                if (!std && !zero) return;                       // both off
                if (Db.GetCurrentProject() == null) return;      // only with a project open
                if (Quiescence.Busy() || RedoGuard.Holds()) return;
                if (DrawingLock.LockedHere()) return;
                if (!ReadOnlyGate.MayWriteFront("Bring This Drawing to Standard")) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                bool queued;
                // A queued read means the picture is not ready yet; the heal waits for a later
                // settle, not for stale facts.
                var d = Now(doc, out queued);                    // the same picture the boxes read
                if (queued || d == null) return;
                string path = DrawingPath.Saved(doc.Name) ?? doc.Name;
                if (std)
                {
                    // the drawing's layers against the standard it is judged by
                    var judge = StandardBook.JudgedStandard();
                    var ns = LayerState.MapNames();
                    var plan = LayerDrift.PlanFor(d, judge, ns);
                    List<string> words;
                    // The drift was kept under a full path, so the path is made full the same way;
                    // if that fails, the raw path is used.
                    lock (_annoDrift) { string fp; try { fp = System.IO.Path.GetFullPath(path); } catch { fp = path; } _annoDrift.TryGetValue(fp ?? path, out words); }
                    bool wordsDrift = words != null && words.Count > 0;
                    if (!plan.Nothing || wordsDrift)
                    {
                        // The key holds the plan's lines and the words that drifted, so one drift
                        // state is healed only once; a new drift makes a new key and is tried
                        // again.
                        string key = "std|" + path + "|" + string.Join(";", LayerDrift.Lines(plan)) + "|" + (wordsDrift ? string.Join(";", words) : "");
                        // Add fails for a key already tried, so a heal that did nothing or failed
                        // is not repeated on every settle.
                        if (_tried.Add(key))
                            ActCommands.Run("LSSTANDARDFIX", () =>
                            {
                                var word = "";
                                int n = plan.Nothing ? 0 : LayerActs.BringToStandard(out word);
                                // The annotation styles are brought after the layers, in the same
                                // command.
                                string sw = wordsDrift ? AnnoStandardWriter.BringActive() : null;  // annotation styles last
                                string line = HealedWords(word, sw);
                                // A heal is recorded only when something changed and there are
                                // words to say.
                                if ((n > 0 || sw != null) && line.Length > 0)
                                    AutoFix.Record("layerstd", path, line, null);
                            });
                    }
                }
                var z = d.Find("0");
                if (zero && z != null && z.Billed > 0)
                {
                    // The key holds the count on layer 0, so a changed count allows a new try; for
                    // example 5 things, then 3 things, give two keys.
                    string key = "zero|" + path + "|" + z.Billed;
                    if (_tried.Add(key))
                        ActCommands.Run("LSLAYERPUT", () =>
                        {
                            int n = LayerActs.PutOnTheirLayer();
                            if (n > 0) AutoFix.Record("layer0", path, n.ToString() + (n == 1 ? " thing" : " things") + " moved off layer 0", null);
                        });
                }
            }
            catch (Exception ex) { Fault.Note("LayerHealthLive.OnSettle", ex); }
        }
    }

    // SELECT WHAT IS ON IT — selects every drawn thing on the chosen layer in the current layout;
    // things on that layer in other layouts are counted and said, never selected.
    public static class LayerSelect
    {
        // Returns how many drawn things were selected.
        public static int SelectOn(string layer)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrWhiteSpace(layer)) return 0;
            try { if (RedoGuard.Holds()) { Say(doc, "Select What Is On It waits: an undo is in step (REDO would be lost). Try again after your next command."); return 0; } } catch { }
            var ours = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();   // things on the layer in this layout
            int that = 0;                                                        // same layer, other layouts — said, never selected
            string layoutName = "Model";
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var db = doc.Database;
                    ObjectId csId = db.CurrentSpaceId;
                    foreach (ObjectId oid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                    {
                        var ms = tr.GetObject(oid, OpenMode.ForRead) as BlockTableRecord;
                        if (ms == null || !ms.IsLayout) continue;
                        bool layoutIsOurs = oid == csId;
                        // Model space keeps the name Model; a paper layout whose name cannot be
                        // read is called this layout.
                        if (layoutIsOurs && !ms.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))
                        {
                            try { var lay = tr.GetObject(ms.LayoutId, OpenMode.ForRead) as Layout; if (lay != null) layoutName = lay.LayoutName; }
                            catch { layoutName = "this layout"; }
                        }
                        foreach (ObjectId id in ms)
                        {
                            if (id.IsErased) continue;
                            Entity ent;
                            try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                            if (ent == null || !LayerSelectWords.Same(ent.Layer, layer)) continue;
                            // Viewports on the layer in other layouts are left out of the count;
                            // one in this layout is selected.
                            if (ent is Autodesk.AutoCAD.DatabaseServices.Viewport && !layoutIsOurs) continue; // other layouts' viewports are not counted
                            if (layoutIsOurs) ours.Add(id); else that++;
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Fault.Note("LayerSelect — " + layer + " was not read", ex);
                Say(doc, "Select What Is On It stopped: " + ex.Message);
                return 0;
            }
            // set the implied selection outside the lock and the transaction
            try { doc.Editor.SetImpliedSelection(ours.ToArray()); }
            catch (Exception ex) { Fault.Note("LayerSelect — the selection was not set", ex); }
            Say(doc, LayerSelectWords.Said(ours.Count, that, layer, layoutName));
            return ours.Count;
        }

        static void Say(Document doc, string s) { try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n"); } catch { } }
    }

    // SEE WHAT IS ON IT — lights the drawn things of one layer (or of the layers the drawing's
    // standard check names) in the current space, without selecting them.
    public static class LayerShow
    {
        // the layers one word asks about: a named layer alone (trimmed); otherwise the layers the
        // drift plan would change, plus 0 when things are billed on it.
        public static System.Collections.Generic.List<string> LayersFor(string named, LandscapeSuite.Core.LayerDrift.Plan plan, bool zeroBilled)
        {
            var want = new System.Collections.Generic.List<string>();
            // A named layer wins alone; the plan and layer 0 are ignored then.
            if (!string.IsNullOrWhiteSpace(named)) { want.Add(named.Trim()); return want; }
            if (plan != null)
                foreach (var c in plan.Changes)
                    if (!System.Linq.Enumerable.Contains(want, c.Layer, System.StringComparer.OrdinalIgnoreCase)) want.Add(c.Layer);
            if (zeroBilled && !want.Contains("0")) want.Add("0");
            return want;
        }

        // the office blocks that stand on layer 0 in the current space — what PutOnTheirLayer would move
        public static int ShowOursOnZero()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            try { if (RedoGuard.Holds()) return 0; } catch { }
            var ids = new System.Collections.Generic.List<ObjectId>();
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead))
                    {
                        if (id.IsErased) continue;
                        Entity ent; try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (ent == null || ent is Autodesk.AutoCAD.DatabaseServices.Viewport) continue;
                        // Layer 0 is matched by exact name; only blocks carrying an office block
                        // id are lit.
                        if (!string.Equals(ent.Layer ?? "", "0", StringComparison.Ordinal)) continue;
                        if (LandscapeSuite.Drawing.HatchPlacer.TryReadBlockId(ent, out string bid) && !string.IsNullOrEmpty(bid))
                            ids.Add(id);          // an office block on 0
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("LayerShow — what stands on 0 was not read", ex); return 0; }
            return Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip("On 0", ids.Count), null);
        }

        public static int Show(string layer)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            try { if (RedoGuard.Holds()) return 0; } catch { }
            System.Collections.Generic.List<string> names;
            try
            {
                var d = LayerActs.ReadActive();
                // With no active read, there is no plan and no count on 0, so only a named layer
                // can be lit.
                var plan = d == null ? null : LayerDrift.PlanFor(d, StandardBook.JudgedStandard(), LayerState.MapNames());
                var z = d == null ? null : d.Find("0");
                names = LayersFor(layer, plan, z != null && z.Billed > 0);
            }
            catch (Exception ex) { Fault.Note("LayerShow — the layers were not read", ex); return 0; }
            // Nothing to ask about lights nothing and returns 0.
            if (names.Count == 0) return 0;
            var set = new System.Collections.Generic.HashSet<string>(names, System.StringComparer.OrdinalIgnoreCase);
            var ids = new System.Collections.Generic.List<ObjectId>();
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead))
                    {
                        if (id.IsErased) continue;
                        Entity ent; try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (ent == null || ent is Autodesk.AutoCAD.DatabaseServices.Viewport) continue;
                        if (set.Contains(ent.Layer ?? "")) ids.Add(id);
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("LayerShow — the drawing was not read", ex); return 0; }
            // Several layers are titled by their count, for example 3 Layers Not As and the
            // standard's title.
            string chip = names.Count == 1 ? "On " + names[0] : names.Count + " Layers Not As " + StandardBook.StandardTitle();
            return Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip(chip, ids.Count), null);
        }
    }

    // The record of one lay order.
    public sealed class LayRecord
    {
        public LandscapeSuite.Core.Lay.LaySpec Spec;
        /// <summary>
        /// The direction starts as the text "0"; DirValue holds its number.
        /// </summary>
        public string Dir = "0";
        public double DirValue;
        public string Start = "edge", StartRef = "";
        /// <summary>
        /// -1 means no start edge is chosen.
        /// </summary>
        public int StartEdge = -1;
        /// <summary>
        /// NaN means no UCS angle is held.
        /// </summary>
        public double UcsDeg = double.NaN, UcsSign = 1;
        public string UcsName = "";
        public LandscapeSuite.Core.Lay.LayMixChoice Mix;
        public string Fp = "", Floor = "", Mates = "";
        public string PrintsAs;
        public string KeptFp = "", KeptWant = "";
        public LandscapeSuite.Core.Follow.FollowChoice Follow;
        public string FollowPat = "";
        public int H1Type = 1;
        public double H1Scale = 1, H1Angle;
        public double H1Ox, H1Oy;
        public string H1Pattern;
    }
}
