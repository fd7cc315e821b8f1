using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Clean Background: a consultant's drawing brought in as the background, cleaned in eight
    /// steps in this order — audit, zero-length lines and empty text out, flattened to Z = 0, its
    /// units set, its layers moved by the mapping rules, greyed, locked, purged. The suite's own
    /// objects and layers (the standard's, L-*, LS-*) are never touched. Preview reads the drawing
    /// and resolves every layer without writing; Run does it.
    /// </summary>
    public static class BackgroundCleaner
    {
        /// <summary>The operations ticked, and the mapping rules ("pattern=target" a line).</summary>
        public sealed class Options
        {
            public bool Audit, Junk, FlattenZ, SetUnits, Grey, Lock, Purge;
            /// <summary>INSUNITS to set: 4 (mm) or 6 (m).</summary>
            public int Insunits = 4;
            /// <summary>The grey's colour index: 8 or 253.</summary>
            public int GreyColor = 8;
            /// <summary>The rules, "pattern=target" one a line; "" when the mapping is off.</summary>
            public string Mappings = "";

            /// <summary>The ticks as one line of key=value pairs (the mappings are kept apart).</summary>
            public string Serialize()
            {
                return "audit=" + B(Audit) + ";junk=" + B(Junk) + ";flatten=" + B(FlattenZ) + ";units=" + B(SetUnits)
                    + ";insunits=" + Insunits.ToString(CultureInfo.InvariantCulture) + ";grey=" + B(Grey)
                    + ";greycolor=" + GreyColor.ToString(CultureInfo.InvariantCulture) + ";lock=" + B(Lock) + ";purge=" + B(Purge);
            }

            /// <summary>The ticks read back; a missing or unreadable line gives every tick off,
            /// millimetres and dark grey.</summary>
            public static Options Parse(string text)
            {
                var o = new Options();
                foreach (string part in (text ?? "").Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = part.Substring(0, eq).Trim().ToLowerInvariant(), v = part.Substring(eq + 1).Trim();
                    int n;
                    switch (k)
                    {
                        case "audit": o.Audit = v == "1"; break;
                        case "junk": o.Junk = v == "1"; break;
                        case "flatten": o.FlattenZ = v == "1"; break;
                        case "units": o.SetUnits = v == "1"; break;
                        case "insunits": if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) o.Insunits = n == 6 ? 6 : 4; break;
                        case "grey": o.Grey = v == "1"; break;
                        case "greycolor": if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) o.GreyColor = n == 253 ? 253 : 8; break;
                        case "lock": o.Lock = v == "1"; break;
                        case "purge": o.Purge = v == "1"; break;
                    }
                }
                return o;
            }

            private static string B(bool b) { return b ? "1" : "0"; }
        }

        /// <summary>One layer as the clean resolves it. Kind: "suite" (ours, untouched),
        /// "default" (0 and Defpoints), "current" (CLAYER) or "" (the background's own).
        /// Target: the layer a rule moves it onto, else null.</summary>
        public sealed class LayerFate
        {
            public string Name = "";
            public string Kind = "";
            public string Target;
            public int Objects;
        }

        /// <summary>What a preview found, or what a clean did.</summary>
        public sealed class Report
        {
            public string Error;
            public bool Ok { get { return Error == null; } }
            public List<LayerFate> Layers = new List<LayerFate>();
            /// <summary>Layers caught, by the rule's place among the complete rules.</summary>
            public Dictionary<int, int> RuleHits = new Dictionary<int, int>();
            public int ZeroLen, EmptyText, Proxies;
            public int Flattened, Moved, Greyed, Locked, Purged;
            public bool Audited, UnitsSet;
            /// <summary>Objects or steps the drawing refused.</summary>
            public int NotDone;
            public List<string> Notes = new List<string>();

            /// <summary>What was done, one line a step; <paramref name="whole"/> adds the notes.</summary>
            public string Text(bool whole)
            {
                if (!Ok) return "Not cleaned — " + Error;
                var lines = new List<string>();
                if (Audited) lines.Add("audited");
                if (ZeroLen + EmptyText > 0) lines.Add(ZeroLen + " zero-length line" + (ZeroLen == 1 ? "" : "s") + " and " + EmptyText + " empty text" + (EmptyText == 1 ? "" : "s") + " removed");
                if (Flattened > 0) lines.Add(Flattened.ToString("N0", CultureInfo.InvariantCulture) + " object" + (Flattened == 1 ? "" : "s") + " flattened");
                if (UnitsSet) lines.Add("units set");
                if (Moved > 0) lines.Add(Moved.ToString("N0", CultureInfo.InvariantCulture) + " object" + (Moved == 1 ? "" : "s") + " moved by the mapping");
                if (Greyed > 0) lines.Add(Greyed + " layer" + (Greyed == 1 ? "" : "s") + " greyed");
                if (Locked > 0) lines.Add(Locked + " layer" + (Locked == 1 ? "" : "s") + " locked");
                if (Purged > 0) lines.Add(Purged + " unused thing" + (Purged == 1 ? "" : "s") + " purged");
                if (NotDone > 0) lines.Add(NotDone + " not done (locked or refused)");
                if (lines.Count == 0) lines.Add("nothing to change");
                if (whole) lines.AddRange(Notes);
                return string.Join("\n", lines.ToArray());
            }
        }

        private sealed class Rule { public Regex Pat; public string Target; }

        /// <summary>The drawing in front read and every layer resolved through the options; nothing is written.</summary>
        public static Report Preview(Options opt)
        {
            var rep = new Report();
            opt = opt ?? new Options();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { rep.Error = "no drawing is open"; return rep; }
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    Resolve(doc.Database, tr, opt, rep);
                    Census(doc.Database, tr, rep);
                    tr.Commit();
                }
            }
            catch (Exception ex) { rep.Error = ex.Message; Fault.Note("BackgroundCleaner.Preview", ex); }
            return rep;
        }

        /// <summary>The clean, in the document, as one undo; <paramref name="done"/> hears the report.</summary>
        public static void Run(Options opt, Action<Report> done)
        {
            var rep = new Report();
            opt = opt ?? new Options();
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { rep.Error = "no drawing is open"; Tell(done, rep); return; }
            bool ran = false;
            try
            {
                ran = CommandBridge.RunInDocument((d, tr) =>
                {
                    Database db = d.Database;
                    Resolve(db, tr, opt, rep);
                    var ours = LayerState.Ours();
                    if (opt.Junk) Junk(db, tr, ours, rep);
                    if (opt.FlattenZ) Flatten(db, tr, ours, rep);
                    if (opt.SetUnits) { db.Insunits = (UnitsValue)opt.Insunits; rep.UnitsSet = true; }
                    if (opt.Mappings.Length > 0) Map(db, tr, rep);
                    if (opt.Grey || opt.Lock) GreyAndLock(db, tr, opt, rep);
                    if (opt.Purge) PurgeAll(db, tr, rep);
                });
            }
            catch (Exception ex) { rep.Error = ex.Message; Fault.Note("BackgroundCleaner.Run", ex); }
            if (rep.Error == null && !ran) rep.Error = "the drawing refused the change";
            // AutoCAD's AUDIT runs as its own step, outside the clean's undo.
            if (rep.Ok && opt.Audit)
            {
                try { doc.SendStringToExecute("_.AUDIT _Y ", true, false, false); rep.Audited = true; }
                catch (Exception ex) { rep.NotDone++; rep.Notes.Add("AUDIT did not start: " + ex.Message); }
            }
            Tell(done, rep);
        }

        private static void Tell(Action<Report> done, Report rep)
        {
            if (done == null) return;
            try { done(rep); } catch (Exception ex) { Fault.Note("BackgroundCleaner — the report", ex); }
        }

        // ------------------------------------------------------------ reading

        /// <summary>Every layer with its kind, its objects and the rule that takes it.</summary>
        private static void Resolve(Database db, Transaction tr, Options opt, Report rep)
        {
            var ours = LayerState.Ours();
            List<Rule> rules = Rules(opt.Mappings);
            string current = "";
            try { current = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name; } catch { }
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Entity e in Entities(db, tr))
            {
                int n; counts.TryGetValue(e.Layer ?? "", out n); counts[e.Layer ?? ""] = n + 1;
            }
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in lt)
            {
                var l = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                if (l == null || l.IsErased || l.Name.IndexOf('|') >= 0) continue;
                var f = new LayerFate { Name = l.Name };
                int c; counts.TryGetValue(l.Name, out c); f.Objects = c;
                if (ours.Has(l.Name)) f.Kind = "suite";
                else if (l.Name == "0" || string.Equals(l.Name, "Defpoints", StringComparison.OrdinalIgnoreCase)) f.Kind = "default";
                else if (string.Equals(l.Name, current, StringComparison.OrdinalIgnoreCase)) f.Kind = "current";
                if (f.Kind == "" || f.Kind == "current")
                    for (int i = 0; i < rules.Count; i++)
                        if (rules[i].Pat.IsMatch(l.Name))
                        {
                            // A rule whose target is the layer itself moves nothing.
                            if (!string.Equals(rules[i].Target, l.Name, StringComparison.OrdinalIgnoreCase)) f.Target = rules[i].Target;
                            int h; rep.RuleHits.TryGetValue(i, out h); rep.RuleHits[i] = h + 1;
                            break;
                        }
                rep.Layers.Add(f);
            }
        }

        /// <summary>The junk and the proxies the preview counts.</summary>
        private static void Census(Database db, Transaction tr, Report rep)
        {
            var ours = LayerState.Ours();
            foreach (Entity e in Entities(db, tr))
            {
                if (IsProxy(e)) { rep.Proxies++; continue; }
                if (Touched(e, ours) && IsZeroLength(e)) rep.ZeroLen++;
                else if (Touched(e, ours) && IsEmptyText(e)) rep.EmptyText++;
            }
        }

        /// <summary>The complete rules, in order: pattern with * and ? wildcards, any case.</summary>
        private static List<Rule> Rules(string mappings)
        {
            var rules = new List<Rule>();
            foreach (string line in (mappings ?? "").Split('\n'))
            {
                string r = line.Trim();
                int eq = r.IndexOf('=');
                if (eq <= 0) continue;
                string pat = r.Substring(0, eq).Trim(), tgt = r.Substring(eq + 1).Trim();
                if (pat.Length == 0 || tgt.Length == 0) continue;
                string rx = "^" + Regex.Escape(pat).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                rules.Add(new Rule { Pat = new Regex(rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), Target = tgt });
            }
            return rules;
        }

        /// <summary>Every object of Model space.</summary>
        private static IEnumerable<Entity> Entities(Database db, Transaction tr)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e = null;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
                if (e != null) yield return e;
            }
        }

        /// <summary>An object the clean may change: not a suite object, not on one of our layers.</summary>
        private static bool Touched(Entity e, OurLayers ours)
        {
            if (ours.Has(e.Layer)) return false;
            return CountEngine.ItemKeyFromXData(e) == null;
        }

        private static bool IsProxy(Entity e)
        {
            try { return e.ObjectId.ObjectClass != null && e.ObjectId.ObjectClass.DxfName == "ACAD_PROXY_ENTITY"; }
            catch { return false; }
        }

        private static bool IsZeroLength(Entity e)
        {
            var ln = e as Line;
            if (ln != null) return ln.StartPoint.DistanceTo(ln.EndPoint) < 1e-9;
            var pl = e as Polyline;
            if (pl != null) { try { return pl.Length < 1e-9; } catch { return false; } }
            return false;
        }

        private static bool IsEmptyText(Entity e)
        {
            var t = e as DBText;
            if (t != null) return string.IsNullOrWhiteSpace(t.TextString);
            var m = e as MText;
            if (m != null) return string.IsNullOrWhiteSpace(m.Text);
            return false;
        }

        // ------------------------------------------------------------ the steps

        private static void Junk(Database db, Transaction tr, OurLayers ours, Report rep)
        {
            foreach (Entity e in Entities(db, tr).ToList())
            {
                if (IsProxy(e) || !Touched(e, ours)) continue;
                bool zero = IsZeroLength(e), empty = !zero && IsEmptyText(e);
                if (!zero && !empty) continue;
                try { e.UpgradeOpen(); e.Erase(); if (zero) rep.ZeroLen++; else rep.EmptyText++; }
                catch { rep.NotDone++; }
            }
        }

        /// <summary>Each object lying flat at some height brought down to Z = 0.</summary>
        private static void Flatten(Database db, Transaction tr, OurLayers ours, Report rep)
        {
            foreach (Entity e in Entities(db, tr).ToList())
            {
                if (IsProxy(e) || !Touched(e, ours)) continue;
                Extents3d x;
                try { x = e.GeometricExtents; } catch { continue; }
                double z = x.MinPoint.Z;
                if (Math.Abs(z) < 1e-9 && Math.Abs(x.MaxPoint.Z) < 1e-9) continue;
                try
                {
                    e.UpgradeOpen();
                    var ln = e as Line;
                    if (Math.Abs(x.MaxPoint.Z - z) < 1e-9)
                        e.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -z)));
                    else if (ln != null)
                    {
                        // A sloping line keeps its plan and loses its heights.
                        ln.StartPoint = new Point3d(ln.StartPoint.X, ln.StartPoint.Y, 0);
                        ln.EndPoint = new Point3d(ln.EndPoint.X, ln.EndPoint.Y, 0);
                    }
                    else
                    {
                        // Anything else not lying flat is left as it is, and said.
                        rep.NotDone++;
                        continue;
                    }
                    rep.Flattened++;
                }
                catch { rep.NotDone++; }
            }
        }

        /// <summary>Every object on a caught layer moved onto its rule's target (made when missing).</summary>
        private static void Map(Database db, Transaction tr, Report rep)
        {
            var moves = rep.Layers.Where(f => f.Target != null)
                .ToDictionary(f => f.Name, f => f.Target, StringComparer.OrdinalIgnoreCase);
            if (moves.Count == 0) return;
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var targetIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (string t in moves.Values.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (lt.Has(t)) { targetIds[t] = lt[t]; continue; }
                try
                {
                    if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                    var nl = new LayerTableRecord { Name = t };
                    targetIds[t] = lt.Add(nl);
                    tr.AddNewlyCreatedDBObject(nl, true);
                }
                catch (Exception ex) { rep.Notes.Add("layer " + t + " was not made: " + ex.Message); }
            }
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId bid in bt)
            {
                var btr = tr.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null || btr.IsFromExternalReference) continue;
                foreach (ObjectId id in btr)
                {
                    if (id.IsErased) continue;
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    string t; ObjectId tid;
                    if (e == null || !moves.TryGetValue(e.Layer ?? "", out t) || !targetIds.TryGetValue(t, out tid)) continue;
                    // A suite object stays where it is, whatever layer it stands on.
                    if (CountEngine.ItemKeyFromXData(e) != null) continue;
                    try { e.UpgradeOpen(); e.LayerId = tid; rep.Moved++; }
                    catch { rep.NotDone++; }
                }
            }
        }

        /// <summary>The background's layers greyed and locked: every layer but ours, layer 0 and
        /// Defpoints only greyed, the current layer left open.</summary>
        private static void GreyAndLock(Database db, Transaction tr, Options opt, Report rep)
        {
            var ours = LayerState.Ours();
            string current = "";
            try { current = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name; } catch { }
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId id in lt)
            {
                var l = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                if (l == null || l.IsErased || l.Name.IndexOf('|') >= 0 || ours.Has(l.Name)) continue;
                bool dflt = l.Name == "0" || string.Equals(l.Name, "Defpoints", StringComparison.OrdinalIgnoreCase);
                bool isCurrent = string.Equals(l.Name, current, StringComparison.OrdinalIgnoreCase);
                try
                {
                    if (opt.Grey)
                    {
                        l.UpgradeOpen();
                        l.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)opt.GreyColor);
                        rep.Greyed++;
                    }
                    if (opt.Lock && !dflt && !isCurrent && !l.IsLocked)
                    {
                        l.UpgradeOpen();
                        l.IsLocked = true;
                        rep.Locked++;
                    }
                }
                catch { rep.NotDone++; }
            }
        }

        /// <summary>Blocks, layers, linetypes, text styles and regapps nothing uses, erased round
        /// after round until a round finds none.</summary>
        private static void PurgeAll(Database db, Transaction tr, Report rep)
        {
            for (int round = 0; round < 20; round++)
            {
                var ids = new ObjectIdCollection();
                foreach (ObjectId tableId in new[] { db.BlockTableId, db.LayerTableId, db.LinetypeTableId, db.TextStyleTableId, db.RegAppTableId })
                {
                    var table = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead);
                    foreach (ObjectId id in table)
                    {
                        if (id.IsErased) continue;
                        var rec = tr.GetObject(id, OpenMode.ForRead) as SymbolTableRecord;
                        if (rec == null) continue;
                        var btr = rec as BlockTableRecord;
                        if (btr != null && (btr.IsLayout || btr.IsFromExternalReference)) continue;
                        if (string.Equals(rec.Name, "Defpoints", StringComparison.OrdinalIgnoreCase)) continue;
                        ids.Add(id);
                    }
                }
                db.Purge(ids);
                if (ids.Count == 0) return;
                int erased = 0;
                foreach (ObjectId id in ids)
                {
                    try { tr.GetObject(id, OpenMode.ForWrite).Erase(); erased++; }
                    catch { }
                }
                rep.Purged += erased;
                if (erased == 0) return;
            }
        }
    }
}
