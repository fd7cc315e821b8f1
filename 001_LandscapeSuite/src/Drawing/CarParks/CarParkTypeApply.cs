using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// A bay's TYPE, chosen afterwards. The map holds one per bay, under the
    /// car park's record; a bay with no entry keeps what its layout made it.
    /// A changed type is drawn on the bays that wear it alone.
    /// </summary>
    public static class CarParkTypeApply
    {
        public const string Dict = "LS_CARPARK_TYPES";

        /// <summary>
        /// The car park's map, as it was written — bay id → type id. A bay
        /// with no entry takes its layout's own type (the default); an
        /// empty map, or a car park the choice has never been made on,
        /// returns nothing and every one of its bays keeps that.
        /// </summary>
        public static Dictionary<string, string> ReadMap(Database db, Transaction tr, string carParkId)
        {
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // With no root dictionary or no car park id there is nothing to read, and an empty
                // ordinal map is returned, so every bay keeps its layout's default.
                if (!nod.Contains(Dict) || string.IsNullOrEmpty(carParkId))
                    return new Dictionary<string, string>(StringComparer.Ordinal);
                var root = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForRead);
                if (!root.Contains(carParkId))
                    return new Dictionary<string, string>(StringComparer.Ordinal);
                var xr = tr.GetObject(root.GetAt(carParkId), OpenMode.ForRead) as Xrecord;
                var sb = new System.Text.StringBuilder();
                if (xr != null && xr.Data != null)
                    foreach (TypedValue tv in xr.Data)
                        if ((int)tv.TypeCode == 1) sb.Append(tv.Value as string);
                return CarParkTypes.MapFromJson(sb.ToString());
            }
            catch (Exception ex)
            {
                // Any failure reading the record is noted and treated as an empty map; the bays
                // then draw as their layouts made them rather than stopping the command.
                Fault.Note("CarParkTypeApply.ReadMap", ex);
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Write the map onto the car park's record. The caller already
        /// holds the writing transaction this runs under.
        /// </summary>
        public static void WriteMap(Database db, Transaction tr, string carParkId, Dictionary<string, string> map)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary root;
            if (nod.Contains(Dict))
                root = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
            else
            {
                // The named objects dictionary is opened for read first and only upgraded when the
                // root must be added, so writing an existing car park's map never reopens it for
                // write.
                nod.UpgradeOpen();
                root = new DBDictionary();
                nod.SetAt(Dict, root);
                tr.AddNewlyCreatedDBObject(root, true);
            }
            var data = new ResultBuffer();
            // The JSON is split into 1000-character text values because a single text group in an
            // Xrecord has a length limit; ReadMap joins every text value (code 1) back in order,
            // so the two must keep the same group code.
            foreach (var chunk in BorderRecord.Chunks(CarParkTypes.MapToJson(map), 1000))
                data.Add(new TypedValue((int)DxfCode.Text, chunk));
            if (root.Contains(carParkId))
                ((Xrecord)tr.GetObject(root.GetAt(carParkId), OpenMode.ForWrite)).Data = data;
            else
            {
                var xr = new Xrecord { Data = data };
                root.SetAt(carParkId, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
        }

        // The space a car park's drawing sits in — its frame's, or model
        // space when there is no frame left to ask.
        private static BlockTableRecord OwnerOf(Database db, Transaction tr, CarParkRecord r, OpenMode mode = OpenMode.ForWrite)
        {
            // Model space is the fallback whenever the frame handle is empty, not hex, not in the
            // drawing, or erased.
            ObjectId space = SymbolUtilityServices.GetBlockModelSpaceId(db);
            try
            {
                long h;
                ObjectId fid;
                if (!string.IsNullOrEmpty(r.FrameHandle) &&
                    long.TryParse(r.FrameHandle,
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out h) &&
                    db.TryGetObjectId(new Handle(h), out fid) && !fid.IsErased)
                    space = tr.GetObject(fid, OpenMode.ForRead).OwnerId;
            }
            catch (Exception ex)
            {
                // A failed lookup falls back to model space rather than failing the redraw.
                Fault.Note("CarParkTypeApply — the frame was not found; model space is read", ex);
            }
            return (BlockTableRecord)tr.GetObject(space, mode);
        }

        /// <summary>
        /// Redraw the bays where they are, under the types the model now
        /// keeps — nothing else changes. The pieces the test touches (and
        /// legacy ones) are taken off and put back, their type read now;
        /// the dressing is drawn again. Returns how many touched bays were
        /// redrawn.
        /// </summary>
        public static int Redraw(Database db, Transaction tr, CarParkRecord r,
            Func<CarParkDraw.TypedPiece, bool> touches,
            CarParkDress dress, List<string> notes)
        {
            // A record without its own scale takes the drawing's millimetres per unit.
            double mmu = r.MmPerUnit > 0 ? r.MmPerUnit : ThumbnailService.MmPerUnitOf(db);
            BlockTableRecord owner = OwnerOf(db, tr, r, OpenMode.ForWrite);
            var drawn = CarParkDraw.Read(tr, owner, r.Id, mmu);
            // Type as the model now keeps it — the choice made afterwards,
            // else the layout's own default.
            foreach (var p in drawn.Pieces) p.Type = dress.TypeOf(p.Id, p.TagType, p.Role);
            // Legacy pieces are always retyped along with the touched ones, so each redraw also
            // brings older pieces up to date.
            var retyped = drawn.Pieces.Where(p => touches(p) || p.Legacy).ToList();
            if (retyped.Count == 0) return 0;                      // nothing to retype

            var gone = new HashSet<string>();
            // The dressing is always taken off and drawn again whole, even when only one bay
            // changed, because it depends on all the pieces around it.
            foreach (ObjectId old in drawn.Dressing.Concat(retyped.Select(p => p.Old)))
                try { var o = tr.GetObject(old, OpenMode.ForWrite); gone.Add(old.Handle.ToString()); o.Erase(); }
                catch (Exception ex) { Fault.Note("CarParkTypeApply — a piece was not taken away", ex); }
            // The dress's notes are cleared so this car park's notes are not mixed with those of
            // the car park redrawn before it in the same run.
            dress.Notes.Clear();
            var added = CarParkDraw.Dress(db, tr, owner, drawn.Pieces, new HashSet<CarParkDraw.TypedPiece>(retyped), dress, mmu, r.Id, r.ProjectId);
            if (notes != null) notes.AddRange(dress.Notes.Select(n => r.Name + " · " + n));
            // The record's handles: what was taken off leaves the list,
            // what was drawn again joins it.
            r.Handles = r.Handles.Where(h => !gone.Contains(h)).ToList();
            foreach (var o in added) r.Handles.Add(o.Handle.ToString());
            CarParkRecord.Write(db, tr, r);
            // A relayed square's checksum is taken again, so the model's
            // new pieces agree with its record.
            try
            {
                var e = CarParkRelay.ReadEdits(db, tr, r.Id);
                if (e != null)
                {
                    // The checksum is taken over the record's new handles, so it has to follow the
                    // record's write above.
                    e.Check = CarParkRelay.Checksum(db, tr, r.Handles);
                    CarParkRelay.WriteEdits(db, tr, e);
                }
            }
            catch (Exception ex) { Fault.Note("CarParkTypeApply — the checksum was not taken again", ex); }
            // The count is of touched bays only; legacy pieces redrawn alongside are not counted.
            // For example, 3 touched bays and 2 legacy pieces redraw 5 pieces but return 3.
            return retyped.Count(touches);
        }

        /// <summary>
        /// An island's corner rounding, from the car park's profile; 1000
        /// when the profile has none or a negative one.
        /// </summary>
        private static double FilletOf(CarParkRecord r)
        {
            // A missing profile key or an unreadable profile falls back to 1000, the same as a
            // negative value; zero is kept as no rounding.
            try { double g = r.Profile()["island_fillet"]; return g >= 0 ? g : 1000; }
            catch { return 1000; }
        }

        private static CarParkDress DressFor(Database db, Transaction tr, CarParkRecord r,
            List<CarParkType> types, List<BorderItem> items)
        {
            double crown = 10000;
            // A crown of zero or less is later replaced by 10000, so both a missing key and a bad
            // value end up at 10000.
            try { crown = r.Profile()["crown"]; } catch { }
            var d = new CarParkDress
            {
                Types = types,
                IslandKind = string.IsNullOrEmpty(r.Spec.IslandKind) ? "Planting" : r.Spec.IslandKind,
                ProfileCrownMm = crown > 0 ? crown : 10000,
                Applied = ReadMap(db, tr, r.Id),
                FilletMm = FilletOf(r),
            };
            // Later items with the same key replace earlier ones.
            foreach (var it in items) d.Items[it.Key] = it;
            return d;
        }

        /// <summary>
        /// The type was saved again: every bay that wears it is redrawn under
        /// the new profile, on every car park in the drawing. Returns the
        /// bays redrawn.
        /// </summary>
        public static int RedrawType(Database db, Transaction tr, string typeId, out List<string> notes)
        {
            return RedrawType(db, tr, typeId, null, out notes);
        }

        /// <summary>
        /// As above, but a car park ALREADY laid this run (in skip)
        /// contributes no bays of its own — it was laid to the type's full
        /// spec already.
        /// </summary>
        public static int RedrawType(Database db, Transaction tr, string typeId,
            HashSet<string> skip, out List<string> notes)
        {
            notes = new List<string>();
            var types = CarParkTypes.ForJob();
            var items = CarParkDress.Pavings();
            int bays = 0;
            foreach (var r in CarParkRecord.ReadAll(db, tr))
            {
                // Car parks laid again earlier in this run already carry the type's new spec;
                // redrawing them as well would draw their bays twice.
                if (skip != null && skip.Contains(r.Id)) continue;
                int swapped = Redraw(db, tr, r,
                    p => p.Type != null && p.Type.Id == typeId,
                    DressFor(db, tr, r, types, items), notes);
                bays += swapped;
                // Changed in place — a relayed square's copy is told.
                if (swapped > 0) CarParkRelay.MirrorIn(db, tr, r.Id, null);
            }
            return bays;
        }

        public static int ApplyTo(Database db, Transaction tr, string typeId,
            IEnumerable<ObjectId> picked, out List<string> notes)
        {
            notes = new List<string>();
            var types = CarParkTypes.ForJob();
            var ty = types.FirstOrDefault(t => t.Id == typeId);
            if (ty == null)
            {
                notes.Add("the type is not on the project any more.");
                return 0;
            }
            // car park id → bay ids
            var byCarPark = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // car park id → the picked bays whose kind a relay must change
            var relayOwn = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Only bay types whose role relays (bay, acc, ev, fam) can change the kind of a bay in
            // a relayed square; island types never do.
            bool fan = !ty.IsIsland && Relays(ty.Role);
            int kept = 0;
            foreach (var one in picked)
            {
                CarParkIdentity.Tag tag;
                // A picked object that cannot be opened or read is skipped without a note.
                try { tag = CarParkIdentity.Read(tr.GetObject(one, OpenMode.ForRead)); }
                catch { continue; }
                if (tag == null || string.IsNullOrEmpty(tag.BayId)) continue;
                // A bay's type put on an island — or an island's on a bay —
                // is left as it was, and counted to say so.
                bool roleIsBay = CarParkTypes.IsBay(tag.Role) || tag.Role == "stop" || tag.Role == "symbol" || tag.Role == "word";
                bool roleIsIsland = CarParkTypes.IsIsland(tag.Role) || tag.Role == "kerb" || tag.Role == "tree";
                // A piece is kept when its role does not match the type's kind; stops, symbols and
                // words count as bay parts, and kerbs and trees as island parts.
                if ((ty.IsIsland ? roleIsIsland : roleIsBay))
                {
                    if (!byCarPark.TryGetValue(tag.CarParkId, out var bl))
                        byCarPark[tag.CarParkId] = bl = new HashSet<string>(StringComparer.Ordinal);
                    bl.Add(tag.BayId);
                    // A bay needs relaying only when its own role relays and differs from the
                    // type's role; the same role keeps the row's arrangement as it is.
                    if (fan && Relays(tag.Role) && tag.Role != ty.Role)
                    {
                        if (!relayOwn.TryGetValue(tag.CarParkId, out var ro))
                            relayOwn[tag.CarParkId] = ro = new HashSet<string>(StringComparer.Ordinal);
                        ro.Add(tag.BayId);
                    }
                }
                else kept++;
            }
            if (kept > 0)
                notes.Add(kept + (kept == 1 ? " piece is" : " pieces are")
                    + (ty.IsIsland ? " not an island" : " not a bay") + " — " + ty.Name
                    + " is " + (ty.IsIsland ? "an island" : "a bay") + " type; left as they were.");
            var items = CarParkDress.Pavings();
            int applied = 0;
            foreach (var kv in byCarPark)
            {
                var r = CarParkRecord.Read(db, tr, kv.Key);
                if (r == null)
                {
                    notes.Add("a car park's record is missing — its bays were left as they were.");
                    continue;
                }
                // Kept on the record's own map — a bay with no entry keeps
                // what its layout made.
                var map = ReadMap(db, tr, r.Id);
                // Every picked bay is written to the map first, before any relay or redraw, so
                // both read the new type.
                foreach (string b in kv.Value) map[b] = typeId;
                WriteMap(db, tr, r.Id, map);
                // A relayed square whose bays change kind is laid again
                // with the new kinds; if that fails, the bays are redrawn
                // in place below.
                if (relayOwn.TryGetValue(r.Id, out var ro) && !r.NoSite)
                {
                    var role = ty.Role;
                    var bays = ro;
                    var relayNotes = new List<string>();
                    var relaid = CarParkRelay.Replace(db, tr, r.Id,
                        new CarParkChange { Edits = e => { foreach (var b in bays) e.BayTypes[b] = role; } }, relayNotes);
                    notes.AddRange(relayNotes.Select(n => r.Name + " · " + n));
                    if (relaid != null && relaid.Ok)
                    {
                        notes.Add(r.Name + " laid again: " + relaid.Before + " → " + relaid.After
                            + " bays, the row re-arranged.");
                        CarParkRelay.MirrorIn(db, tr, r.Id, relaid.Result);
                        // A relaid car park counts all of its picked bays, not only those whose
                        // kind changed, and skips the in-place redraw, since the new layout
                        // already drew them.
                        applied += kv.Value.Count;
                        continue;
                    }
                }
                var dress = DressFor(db, tr, r, types, items);
                // Reached when nothing needs relaying or when the relay failed; the in-place
                // redraw is the fallback.
                applied += Redraw(db, tr, r, p => kv.Value.Contains(p.Id), dress, notes);
                // A relayed square's copy follows its bays.
                CarParkRelay.MirrorIn(db, tr, r.Id, null);
            }
            return applied;
        }

        private static bool Relays(string role)
        {
            return role == "bay" || role == "acc" || role == "ev" || role == "fam";
        }

        private static void Say(Editor ed, string s)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + s); } catch { }
        }

        /// <summary>
        /// Pick bays (by selection) or islands (by clicking inside them) and
        /// give them the type, until Esc or Enter. Each pick changes at once
        /// and goes back with Ctrl+Z.
        /// </summary>
        public static void PickAndApply(string typeId)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor; var db = doc.Database;
            var ty = CarParkTypes.ForJob().FirstOrDefault(t => t.Id == typeId);
            if (ty == null) { Say(ed, "that type is not on the project any more."); return; }
            // bays are taken by a selection; islands by a click inside one
            int done = 0;
            if (!ty.IsIsland)
            {
                // A selection made before the command is the first pick;
                // it is cleared so it does not stay highlighted.
                ObjectId[] initial = null;
                try
                {
                    var imp = ed.SelectImplied();
                    if (imp.Status == PromptStatus.OK && imp.Value != null && imp.Value.Count > 0)
                        initial = imp.Value.GetObjectIds();
                }
                catch { initial = null; }
                // The implied selection is cleared only when one was taken.
                if (initial != null) try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
                for (;;)
                {
                    var objs = initial;
                    // The selection made before the command is used once, on the first pass only;
                    // each later pass prompts again.
                    initial = null;
                    if (objs == null)
                    {
                        var so = new PromptSelectionOptions();
                        so.MessageForAdding = "\nClick inside a bay, or window several, to make them "
                            + ty.Name + " (Esc or Enter ends): ";
                        var sr = ed.GetSelection(so);
                        if (sr.Status != PromptStatus.OK || sr.Value == null || sr.Value.Count == 0) break;   // end
                        objs = sr.Value.GetObjectIds();
                    }
                    int got = 0; List<string> ns = null;
                    var objsf = objs;
                    // Each pick runs in its own document transaction, so it is applied, and can be
                    // undone, before the next prompt.
                    CommandBridge.RunInDocument((d, tr) => got = ApplyTo(d.Database, tr, typeId, objsf, out ns));
                    if (ns != null) foreach (string n in ns) Say(ed, n);
                    // The generic message appears only when ApplyTo gave no note of its own, so
                    // the user never sees two explanations for the same pick.
                    if (got == 0) { if (ns == null || ns.Count == 0) Say(ed, "no car park bay in that pick — nothing changed."); }
                    done += got;
                }
                Say(ed, done == 0 ? "no bay changed."
                    : done + (done == 1 ? " bay" : " bays") + " made " + ty.Name
                      + ". One Ctrl+Z takes " + (done == 1 ? "it" : "them all") + " back.");
                return;
            }
            for (;;)
            {
                var po = new PromptPointOptions("\nClick inside "
                    + (ty.IsIsland ? "an island" : "a bay") + " to make it " + ty.Name + " (Esc or Enter ends): ")
                    { AllowNone = true };
                var pr = ed.GetPoint(po);
                if (pr.Status != PromptStatus.OK) break;
                // The picked point is in the user coordinate system; BayAt tests against world
                // coordinates, so it is transformed first.
                var bay = BayAt(db, pr.Value.TransformBy(ed.CurrentUserCoordinateSystem));
                if (bay.IsNull) { Say(ed, "nothing of a car park there — click inside " + (ty.IsIsland ? "an island" : "a bay") + "."); continue; }
                {
                    int got = 0; List<string> ns = null;
                    CommandBridge.RunInDocument((d, tr) => got = ApplyTo(d.Database, tr, typeId, new[] { bay }, out ns));
                    if (ns != null) foreach (string n in ns) Say(ed, n);
                    if (got == 0) { if (ns == null || ns.Count == 0) Say(ed, "that is not a car park's " + (ty.IsIsland ? "island" : "bay") + " — nothing changed."); }
                    done += got;
                }
            }
            Say(ed, done == 0 ? "no " + (ty.IsIsland ? "island" : "bay") + " changed."
                : done + (done == 1 ? (ty.IsIsland ? " island" : " bay") : (ty.IsIsland ? " islands" : " bays"))
                  + " made " + ty.Name + ". One Ctrl+Z takes " + (done == 1 ? "it" : "them all") + " back.");
        }

        /// <summary>
        /// Give one already-found bay (or island) the type, in one redraw.
        /// </summary>
        public static void ApplyAt(string typeId, ObjectId bay)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || bay.IsNull) return;
            int got = 0; List<string> ns = null;
            CommandBridge.RunInDocument((d, tr) => got = ApplyTo(d.Database, tr, typeId, new[] { bay }, out ns));
            if (ns != null) foreach (string n in ns) Say(doc.Editor, n);
            var ty = CarParkTypes.ForJob().FirstOrDefault(t => t.Id == typeId);
            if (got > 0 && ty != null)
                Say(doc.Editor, "1 " + (ty.IsIsland ? "island" : "bay") + " made " + ty.Name
                    + ". One Ctrl+Z takes it back.");
        }

        /// <summary>
        /// Take the type's name as typed — whole, else its start — then pick
        /// bays as above.
        /// </summary>
        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var types = CarParkTypes.ForJob();
            var o = new PromptStringOptions("\nWhich type? ("
                + string.Join(", ", types.Select(t => t.Name)) + "): ") { AllowSpaces = true };
            var r = ed.GetString(o);
            if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
            string want = r.StringResult.Trim();
            // An exact name, ignoring case, wins over a prefix; among prefixes the first type in
            // the job's order is taken.
            var ty = types.FirstOrDefault(t => string.Equals(t.Name, want, StringComparison.OrdinalIgnoreCase))
                   ?? types.FirstOrDefault(t => t.Name.StartsWith(want, StringComparison.OrdinalIgnoreCase));
            if (ty == null) { Say(ed, "no type is called " + want + "."); return; }
            PickAndApply(ty.Id);
        }

        /// <summary>
        /// The type manager saved: write the type into the job and redraw
        /// every bay that wears it. A side zone that moves the bays lays the
        /// car parks again; a changed path inside lays the strips that wear
        /// the type again; a look-only zone change restripes the line paint.
        /// </summary>
        public static void SaveAndRedraw(CarParkType t)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (t == null) return;
            // What this type was, read before Save replaces it.
            CarParkType before = null;
            // The type is read before Save, because after Save the job holds only the new one and
            // the zone and path changes could not be worked out.
            try { before = CarParkTypes.ForJob().FirstOrDefault(x => x.Id == t.Id); }
            catch (Exception ex) { Fault.Note("CarParkTypeApply — the type as it was was not read", ex); }
            string zone = CarParkType.ZoneChange(before, t);
            if (!CarParkTypes.Save(t))
            {
                if (doc != null) Say(doc.Editor, "no project is open — the type was not saved.");
                return;
            }
            // With no document open the type is still saved, but nothing is redrawn.
            if (doc == null) return;
            var ed = doc.Editor;
            int n = 0, rows = 0; List<string> notes = null;
            // Every car park laid again below; the redraw then skips it.
            var relaid = new HashSet<string>(StringComparer.Ordinal);
            var layNotes = new List<string>();
            CommandBridge.RunInDocument((d, tr) =>
            {
                // Zone and path relays run before RedrawType and fill relaid, so the redraw skips
                // those car parks; the restripe runs last, over what the redraw produced.
                if (zone == "move") rows = ReLayForZone(d.Database, tr, layNotes, relaid);
                if (PathChanged(before, t)) ReLayForPath(d.Database, tr, t, layNotes, relaid);
                n = RedrawType(d.Database, tr, t.Id, relaid, out notes);
                if (zone == "look") Restripe(d.Database, tr, before, t, layNotes);
            });
            foreach (string l in layNotes) Say(ed, l);
            if (notes != null) foreach (string x in notes) Say(ed, x);
            string bays = t.IsIsland ? (n == 1 ? " island" : " islands") : (n == 1 ? " bay" : " bays");
            if (zone == "move" && relaid.Count > 0)
                Say(ed, "Edit Type " + t.Name + " saved: the side zone moves the bays — " + rows + (rows == 1 ? " row" : " rows")
                    + " laid again in " + relaid.Count + (relaid.Count == 1 ? " car park" : " car parks")
                    + (n > 0 ? ", " + n + bays + " elsewhere redrawn in place" : "")
                    + ". One Ctrl+Z takes it all back.");
            else if (zone == "look")
                Say(ed, "Edit Type " + t.Name + " saved: the side zones redrawn in place ("
                    + n + bays + " with their zones)."
                    + " One Ctrl+Z takes " + (n == 1 ? "it" : "them") + " back.");
            else
                Say(ed, "Edit Type " + t.Name + " saved: " + n + bays + " redrawn. One Ctrl+Z takes " + (n == 1 ? "it" : "them") + " back.");
        }

        /// <summary>
        /// A look-only change to a side zone: on every car park with drawn
        /// zones, the stripes are counted under the old and the new look and
        /// the line paint adjusted by the difference; a changed car park's
        /// record is written again and its copy told.
        /// </summary>
        private static void Restripe(Database db, Transaction tr, CarParkType before, CarParkType after,
            List<string> notes)
        {
            string unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            foreach (var r in CarParkRecord.ReadAll(db, tr).ToList())
            {
                double mmu = r.MmPerUnit > 0 ? r.MmPerUnit : ThumbnailService.MmPerUnitOf(db);
                var drawn = CarParkDraw.Read(tr, OwnerOf(db, tr, r, OpenMode.ForRead), r.Id, mmu);
                var zones = new List<IList<LayPt>>();
                foreach (var p in drawn.Pieces)
                {
                    if (p.Role == "zone" && p.Q != null) zones.Add(p.Q);
                    if (p.Role == "acc" && p.Zones != null)
                        foreach (var z in p.Zones) zones.Add(z);
                }
                if (zones.Count == 0) continue;
                // A recorded stripe length of zero or more is trusted as the old one; a negative
                // value means none was kept, so it is counted under the old look, or taken as 0
                // when there was no old type.
                double was = r.StripesMm >= 0 ? r.StripesMm
                    : before == null ? 0 : CarParkZone.StripesOf(zones, before.ZoneMark, before.StripeEvery, before.StripeDeg);
                double now = CarParkZone.StripesOf(zones, after.ZoneMark, after.StripeEvery, after.StripeDeg);
                double line = CarParkZone.Restripe(r.LineMm, was, now);
                double oldLine = r.LineMm;
                // Differences under half a millimetre in both the line and the stripes are taken
                // as no change, so such a car park is neither written nor reported.
                if (Math.Abs(line - oldLine) < 0.5 && Math.Abs(now - r.StripesMm) < 0.5) continue;
                r.LineMm = line;
                r.StripesMm = now;
                CarParkRecord.Write(db, tr, r);
                CarParkRelay.MirrorIn(db, tr, r.Id, null);
                notes.Add(r.Name + " · line paint " + CarParkPlacer.Len(oldLine, mmu, unit, true) + " → "
                    + CarParkPlacer.Len(line, mmu, unit, true) + " (the side zones' stripes "
                    + CarParkPlacer.Len(now, mmu, unit, true) + ").");
            }
        }

        /// <summary>
        /// Whether an island type's path inside changed — turned on or off,
        /// or, while on, its kind, type or edges.
        /// </summary>
        public static bool PathChanged(CarParkType before, CarParkType after)
        {
            if (after == null || !after.IsIsland) return false;
            bool was = CarParkType.HasPath(before);
            bool now = CarParkType.HasPath(after);
            if (now != was) return true;
            // When the path is on now and was before, before is not null, so its fields can be
            // read.
            return now && (before.PathInside != after.PathInside
                || before.PathType != after.PathType || before.PathEdges != after.PathEdges);
        }


        private static void ReLayForPath(Database db, Transaction tr, CarParkType t,
            List<string> notes, HashSet<string> relaid)
        {
            var types = CarParkTypes.ForJob();
            foreach (var r in CarParkRecord.ReadAll(db, tr).ToList())
            {
                // Only car parks with a site and a strip width above zero have a path inside to
                // lay again.
                if (r.NoSite || r.Spec == null || r.Spec.StripMm <= 0) continue;
                if (relaid.Contains(r.Id)) continue;   // laid this run already
                // The car park's strip type is resolved from its island kind; only car parks whose
                // strip resolves to the saved type are laid again.
                var own = CarParkTypes.Resolve(types, null, "strip", r.Spec.IslandKind);
                if (own == null || own.Id != t.Id) continue;
                var word = new List<string>();
                var one = CarParkRelay.Replace(db, tr, r.Id, new CarParkChange(), word);
                notes.AddRange(word.Select(n => r.Name + " · " + n));
                if (one != null && one.Ok)
                {
                    relaid.Add(r.Id);
                    notes.Add(r.Name + " laid again for " + t.Name + "'s Path Inside ("
                        + CarParkType.PathInsideWord(t) + "): " + one.Before + " → "
                        + one.After + " bays.");
                    notes.AddRange(CarParkRelay.LastWalkNotes.Select(n => r.Name + " · " + n));
                    CarParkRelay.MirrorIn(db, tr, r.Id, one.Result);   // the copy was cut out of the old square
                }
            }
        }

        private static int ReLayForZone(Database db, Transaction tr,
            List<string> notes, HashSet<string> relaid)
        {
            int rows = 0;
            foreach (var r in CarParkRecord.ReadAll(db, tr).ToList())
            {
                double mmu = r.MmPerUnit > 0 ? r.MmPerUnit : ThumbnailService.MmPerUnitOf(db);
                var drawn = CarParkDraw.Read(tr, OwnerOf(db, tr, r, OpenMode.ForRead), r.Id, mmu);
                // Only car parks with accessible bays are moved by a side zone change; the others
                // keep their layout.
                var bays = drawn.Pieces.Where(p => p.Role == "acc" && p.Q != null)
                    .Select(p => (IList<LayPt>)p.Q).ToList();
                if (bays.Count == 0) continue;
                if (r.NoSite)
                {
                    // No site to lay again — its bays are redrawn where they are.
                    notes.Add(r.Name + " is a " + (r.Layout ?? "row").ToLowerInvariant()
                        + " with no site to lay again — its accessible bays are redrawn where"
                        + " they are; draw it again with LSCARPARKROW to move them.");
                    continue;
                }
                // Rows are counted from the layout drawn before the relay, so the count describes
                // what the side zone moved.
                int n = CarParkZone.Rows(bays, drawn.Pieces.Where(p => p.Role == "zone" && p.Q != null).Select(p => (IList<LayPt>)p.Q).ToList());
                var word = new List<string>();
                var one = CarParkRelay.Replace(db, tr, r.Id, new CarParkChange(), word);
                notes.AddRange(word.Select(s => r.Name + " · " + s));
                if (one != null && one.Ok)
                {
                    relaid.Add(r.Id);
                    rows += n;
                    notes.Add(r.Name + " laid again for the side zone: " + n
                        + (n == 1 ? " row" : " rows") + " with accessible bays, "
                        + one.Before + " → " + one.After + " bays.");
                    CarParkRelay.MirrorIn(db, tr, r.Id, one.Result);   // the copy was cut out of the old square
                }
            }
            return rows;
        }

        /// <summary>
        /// The rows with accessible bays the drawn car parks hold (car parks
        /// with a site only), and the side zones drawn — on their own and on
        /// accessible bays: (rows, zones).
        /// </summary>
        public static void ZoneFacts(Database db, out int rows, out int zones)
        {
            rows = 0; zones = 0;
            if (db == null) return;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var r in CarParkRecord.ReadAll(db, tr))
                    {
                        double mmu = r.MmPerUnit > 0 ? r.MmPerUnit : ThumbnailService.MmPerUnitOf(db);
                        var drawn = CarParkDraw.Read(tr, OwnerOf(db, tr, r, OpenMode.ForRead), r.Id, mmu);
                        var accBays = drawn.Pieces.Where(p => p.Role == "acc" && p.Q != null).ToList();
                        var own = drawn.Pieces.Where(p => p.Role == "zone" && p.Q != null).Select(p => (IList<LayPt>)p.Q).ToList();
                        // Zones are counted on every car park, but rows only on those with a site,
                        // matching what ReLayForZone can lay again.
                        zones += own.Count + accBays.Sum(p => p.Zones != null ? p.Zones.Count : 0);
                        if (!r.NoSite && accBays.Count > 0)
                            rows += CarParkZone.Rows(accBays.Select(p => (IList<LayPt>)p.Q).ToList(), own);
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("CarParkTypeApply.ZoneFacts", ex); }
        }

        /// <summary>
        /// The bays and islands the model space holds now, counted by car
        /// park name and by type: name → (type id → count). A piece with no
        /// type of its own counts as its layout's default.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> Counts(Database db)
        {
            return Counts(db, null);
        }

        /// <summary>
        /// As above; when given, fanned collects the type ids worn by at
        /// least one bay drawn as a fan.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> Counts(Database db, HashSet<string> fanned)
        {
            var res = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            if (db == null) return res;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var cap = new Dictionary<string, string>(StringComparer.Ordinal);   // car park → name
                    var body = new Dictionary<string, string>(StringComparer.Ordinal);  // car park → island kind
                    foreach (var r in CarParkRecord.ReadAll(db, tr))
                    {
                        cap[r.Id] = r.Name;
                        body[r.Id] = r.Spec.IslandKind;
                    }
                    // Without any car park record no piece can be matched to a name, so model
                    // space is not walked.
                    if (cap.Count > 0)
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                        {
                            string dx = id.ObjectClass.DxfName;
                            if (!dx.Equals("LWPOLYLINE", StringComparison.OrdinalIgnoreCase)
                                && !dx.Equals("INSERT", StringComparison.OrdinalIgnoreCase)) continue;
                            CarParkIdentity.Tag t;
                            try { t = CarParkIdentity.Read(tr.GetObject(id, OpenMode.ForRead)); }
                            catch { continue; }
                            if (t == null) continue;                   // not one of ours
                            if (!CarParkTypes.IsBay(t.Role) && !CarParkTypes.IsIsland(t.Role)) continue;
                            // A piece whose car park has no record is not counted.
                            if (!cap.TryGetValue(t.CarParkId, out var nm)) continue;
                            // no own type = the layout's default
                            var key = string.IsNullOrEmpty(t.TypeId)
                                ? CarParkTypes.DefaultFor(t.Role, body[t.CarParkId]) : t.TypeId;
                            if (!res.TryGetValue(nm, out var m))
                                res[nm] = m = new Dictionary<string, int>(StringComparer.Ordinal);
                            m.TryGetValue(key, out int c);
                            m[key] = c + 1;
                            // Whether a bay is drawn as a fan is read off its
                            // block's outline.
                            if (fanned != null && !fanned.Contains(key) && CarParkTypes.IsBay(t.Role))
                            {
                                try
                                {
                                    var e = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                    var bd = e == null ? null : tr.GetObject(e.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                    var q = bd == null ? null : CarParkBayBlock.ParseQuad(bd.Comments);
                                    if (q != null && CarParkBayBlock.Kind(q) == "fan") fanned.Add(key);
                                }
                                catch { /* a bay whose block cannot be read counts for no fan */ }
                            }
                        }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("CarParkTypeApply.Counts", ex); }
            return res;
        }

        /// <summary>
        /// The bay — or island — piece under a world point, or ObjectId.Null.
        /// </summary>
        public static ObjectId BayAt(Database db, Point3d world)
        {
            if (db == null) return ObjectId.Null;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // The current space is searched, not model space, so a click inside a layout's
                    // bays is found there.
                    var ps = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    var wp = new LayPt(world.X, world.Y);
                    ObjectId island = ObjectId.Null;
                    foreach (ObjectId id in ps)
                    {
                        string dx = id.ObjectClass.DxfName;
                        bool br = dx.Equals("INSERT", StringComparison.OrdinalIgnoreCase);
                        if (!br && !dx.Equals("LWPOLYLINE", StringComparison.OrdinalIgnoreCase)) continue;
                        var dbj = tr.GetObject(id, OpenMode.ForRead);
                        var tag = CarParkIdentity.Read(dbj);
                        if (tag == null) continue;                   // not one of ours
                        if (!CarParkTypes.IsBay(tag.Role) && !CarParkTypes.IsIsland(tag.Role)) continue;
                        // A block's outline is read from its block: an
                        // island's outline, or a bay's quad.
                        List<LayPt> outline;
                        if (br)
                            outline = CarParkTypes.IsIsland(tag.Role)
                                ? CarParkIslandBlock.OutlineOf(tr, dbj as BlockReference, 1)
                                : CarParkBayBlock.QuadOf(tr, dbj as BlockReference, 1, tag.Flip);
                        else
                        {
                            var pl = (Polyline)dbj;
                            outline = new List<LayPt>();
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                var p = pl.GetPoint2dAt(i);
                                outline.Add(new LayPt(p.X, p.Y));
                            }
                        }
                        // Outlines of fewer than 3 points, or blocks whose outline could not be
                        // read, cannot hold a point and are skipped.
                        if (outline == null || outline.Count < 3 || !CarParkGeom.InPoly(wp, outline)) continue;
                        // A bay ends the search at once; an island is only remembered, so a bay
                        // over an island is always the one returned, and among islands the last
                        // one found is kept.
                        if (CarParkTypes.IsBay(tag.Role)) { tr.Commit(); return id; }
                        island = id;                                 // a bay on top of an island wins
                    }
                    tr.Commit();
                    return island;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CarParkTypeApply.BayAt", ex);
                return ObjectId.Null;
            }
        }
    }
}
