using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Laying
{
    // LayStart session — state and the read. Per-run, never static.
    internal sealed partial class LayRunSession
    {
        public static LayRunSession Open(Document doc, List<ObjectId> ids, LayDoorRoute route,
            LayPave pave = null)
        {
            var editor = doc.Editor;
            var s = new LayRunSession { Doc = doc, Ed = editor, Db = doc.Database, Route = route };
            s.Clock.DbCount = () => LandscapeSuite.Core.Perf.DbCount;
            s.Clock.Crumb("read units");
            s.MmPerU = ThumbnailService.MmPerUnitOf(s.Db);
            s.Unit = ThumbnailService.UnitShortOf(s.Db) ?? "mm";

            var labels = new List<string>();
            bool bordered = false;

            // The placement read's own sub-crumbs go to this run's clock while it runs.
            s.Clock.DbCount = () => LandscapeSuite.Core.Perf.DbCount;
            // LayPlacer.Crumb and LaySource.Crumb are static, so this run's clock is swapped in
            // here and the old values are kept to be put back.
            var oldCrumb = LayPlacer.Crumb;
            var oldSrc = LaySource.Crumb;
            LayPlacer.Crumb = s.Clock.Crumb;
            LaySource.Crumb = s.Clock.Crumb;
            try
            {
                s.Clock.Crumb("read transaction");
                using (var tr = s.Db.TransactionManager.StartTransaction())
                {
                    s.Targets = LayPlacer.Resolve(tr, s.Db, ids, s.MmPerU, labels);

                    var seen = new List<ObjectId>();
                    foreach (var t in s.Targets)
                    {
                        s.Clock.Crumb("border records");
                        var hmark = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                        if (hmark == null) continue;
                        // One border record among the targets is enough to read the border scene
                        // later.
                        if (BorderDraw.Read(tr, hmark) != null) bordered = true;
                        // BandMarks — every hatch of a named area's floor, not only the ones in the
                        // selection; an unnamed area (Floor = "") is its own single floor already.
                        if (t.Laid && t.Record != null && !string.IsNullOrEmpty(t.Record.Floor))
                        {
                            s.Clock.Crumb("floor mates");
                            foreach (var h in LayHatch.FloorOf(hmark, t.Record, tr))
                                if (!seen.Contains(h.ObjectId)
                                    && !s.Targets.Any(x => x.Id == h.ObjectId)) seen.Add(h.ObjectId);
                        }
                    }
                    // Floor mates are resolved with no label list, so they add no messages of
                    // their own. They appear only once, because seen excludes duplicates and areas
                    // already targeted.
                    if (seen.Count > 0)
                        s.Targets.AddRange(LayPlacer.Resolve(tr, s.Db, seen, s.MmPerU, null));

                    // Areas touching the marks are gathered as part of this area.
                    // Health's own tools are single-area by name and never join.
                    if (s.Targets.Count > 0
                        && route.Door != LayDoor.HealthReLay && route.Door != LayDoor.HealthBorder
                        && route.Door != LayDoor.HealthShape)
                    {
                        s.Clock.Crumb("touching");
                        // A copy is passed because Targets grows with AddRange just below.
                        var touch = s.TouchingLaid(tr, s.Targets.ToList(), s._touchOf);
                        if (touch.Count > 0)
                        {
                            s.Targets.AddRange(touch);
                            s._touching = touch;
                        }
                    }

                    // Whether the band was moved comes off the marks only.
                    foreach (var t in s.Targets)
                    {
                        // A hatch that cannot be checked is noted and skipped, and the remaining
                        // targets are still checked.
                        try
                        {
                            var hm = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                            var st = hm != null ? BorderDraw.StyleValue(hm, tr) : null;
                            // The first hatch whose style carries "|moved" is enough, so the loop
                            // stops there.
                            if (st != null && st.Contains("|moved")) { s.BandMoved = true; break; }
                        }
                        catch (Exception ex) { Fault.Note("LayRun — the band's outline was not checked", ex); }
                    }
                    s.ReadShapes(tr);
                    s.Clock.Crumb("read commit");
                    tr.Commit();
                }
            }
            finally
            {
                // The static crumbs are restored in the finally block, so a read that throws never
                // leaves them pointing at this run's clock.
                LayPlacer.Crumb = oldCrumb;
                LaySource.Crumb = oldSrc;
                s.Clock.EndLaps();
            }
            s.Clock.Mark("read");
            // The read's own laps — one line, written once.
            HatchTagLog.Line(s.Clock.LapsLine());
            foreach (var l in labels) LayRun.Say(s.Ed, l);

            // With no area and no pave there is nothing to open, and the caller gets null.
            if (s.Targets.Count == 0 && pave == null) { LayRun.Say(s.Ed, "no placed hardscape area in the selection — nothing to lay."); return null; }
            if (bordered || s.BandMoved || route.Part == LayPart.Band)
            {
                s.EnsureScene();
                s.Clock.Mark("band");
            }

            var areas = s.Targets.Select(t => new LayingArea {
                Handle = t.HandleText, Key = LayPlacer.KeyOf(t),
                Laid = t.Laid && t.Record != null, Floor = t.Record != null ? t.Record.Floor ?? "" : "",
                Loops = OuterFirst(t.Loops)
            }).ToList();

            // Entering Lay Out is a choice, and Escape goes back,
            // so each run is looked up in the record of the runs laid out and taken again
            // entering through a laid area's own door starts afresh.
            var handles = areas.Select(a => a.Handle).ToList();
            // Peek only looks at the held run and leaves it in place. It is removed only by Take
            // below, once the area set is known to match.
            var held = handles.Count == 0
                ? null : LayingHeld.Peek(doc.Name, handles);
            // The run that comes back is the old one only when it names exactly the same areas.
            bool retaken = route.Door != LayDoor.LaidArea
                && held != null && held.Areas.All(handles.Contains)
                && handles.All(held.Areas.Contains);
            // This is fixed before the pave branch can set retaken. SeedFloors therefore treats a
            // run put back for a pave as a fresh one.
            bool samePack = retaken;
            if (samePack)
            {
                s.Run = LayingHeld.Take(doc.Name, handles);
                if (route.Door != default(LayDoor)) s.Run.Part = route.Part;
                LayRun.Say(s.Ed, "Your Lay choices are put back.");
            }
            else
            {
                s.Run = LayingRun.Open(doc.Name, areas, route.Part);
                // _placed is set only when EnsureScene ran above. EnsureScene ran before Run
                // existed, so the band is seeded here instead.
                if (s._placed != null) s.SeedBand();
            }
            s.JoinShapes();

            // A shape's own panel door takes the area's editor to it alone:
            // the route names which shape, by its id. Absent or gone, the run behaves exactly
            // as it did with no door at all.
            var wantShape = LayingDoors.TakeShape();
            // The shape's id is consumed whether or not it matches. When no shape has that id, no
            // shape is picked.
            if (route.Door == LayDoor.HealthShape && wantShape != null)
                for (int i = 0; i < s.Run.Shapes.Count; i++)
                    if (s.Run.Shapes[i].Id == wantShape)
                    {
                        // A shape being removed is picked without being marked changed.
                        if (!s.Run.Shapes[i].Removing) s.Run.Shapes[i].Changed = true;
                        s.Run.PickShape(i);
                        break;
                    }

            // A floor's Laid carries its mark's own previous choices; one never laid starts
            // from what the tool would lay first, so opening it shows a way to lay and
            // Place Hatching has one from the start.
            s.SeedFloors(samePack);
            // Touching marks gathered above are joined as one floor.
            if (s._touching.Count > 0)
            {
                try { s.JoinGathered(s._touching, s._touchOf); s._flash = s.TouchWords(s._touching); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("LayRun — the touching areas did not join as one floor", ex); }
            }
            s.Run.OutOfDate = route.OutOfDate;
            if (pave != null)
            {
                s.SetPave(pave.ItemId, pave.VariantKey, pave.Name);
                var kept = LayingHeld.TakeNew(doc.Name, LayPlacer.KeyOf(
                    new LayPlacer.Target { BlockId = pave.ItemId, VariantKey = pave.VariantKey ?? "" }));
                if (kept != null)
                {
                    // The held run for this pave is put back; a Shape part opens on the Field.
                    s.Run.Load(kept.Snapshot());
                    s.Run.Band = kept.Band.Clone();
                    s.Run.NewWay = kept.NewWay;
                    // A held run never reopens on the Shape part; it lands on the Field part
                    // instead.
                    s.Run.Part = kept.Part == LayPart.Shape ? LayPart.Field : kept.Part;
                    LayRun.Say(s.Ed, "Your Lay choices are put back.");
                    retaken = true;
                }
                else
                {
                    string trueVal = null;
                    // If the setting cannot be read, trueVal stays null and TrueSizeOf decides
                    // from that.
                    try { trueVal = LandscapeSuite.Data.Db.GetSetting("place_paving_laid"); } catch { }
                    string val = null;
                    // the variant's own Lays As decides whether a new
                    // seat starts at true size; the setting (already read above) decides the rest.
                    try { string rec; var vals = LandscapeSuite.Data.Db.VariantValsOf(pave.ItemId, pave.VariantKey ?? "", out rec);
                          if (vals != null) vals.TryGetValue("lays_as", out val); }
                    catch (Exception ex){
                        LandscapeSuite.Core.Fault.Note("LayRun — the variant's Lays As was not read; the seat's Laid starts", ex); }
                    s.Run.TrueSize = HardCardLaw.StartsTrueSize(val, LayingNewArea.TrueSizeOf(trueVal), true);
                }
                if (s._paveFacts != null && s._paveFacts.Spec != null)
                {
                    // Inherited, not owned: the pave's grout until the user writes one.
                    s.Run.Piece.VariantJoint = s._paveFacts.Spec.Joint;
                    s.Run.Piece.VariantGap = s._paveFacts.Spec.Gap;
                }
            }
            else if (s.Targets.Count > 0)
            {
                // A plain row click remembers what the area is.
                var t0 = s.Targets[0];
                s.SetPave(t0.BlockId, t0.VariantKey, s.ItemName(t0) ?? t0.Name);
            }
            if (retaken) s.SayHeldRemoval();
            s.Run.Lens = LensSeat.On("lay"); LensSeat.Size();
            s.Clock.Mark("seed");

            // A canvas that cannot be made falls back to NullLayCanvas, so Canvas is never null
            // after Open.
            s.Canvas = LayingCanvas.Make() ?? new NullLayCanvas();
            s.Host = new LayingTabHost {
                Press = s.Press, ListFor = s.ListFor, Picked = s.Picked,
                // A band-cell thumbnail comes from the panel's own picture for the build-up.
                PictureFor = s.PanelPicture,
            };
            return s;
        }

        // ---- Location ------------------------------------------

        // Reads the border scene the band is worked out from, once per run, in a transaction
        // of its own. False when it cannot be read; the caller says so, because a tool that
        // cannot draw must not say it has.
        public bool EnsureScene()
        {
            // The scene is read at most once per run. After a failed attempt, later calls return
            // false without trying again.
            if (Draft != null) return true;
            if (_sceneTried) return false;
            _sceneTried = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // The targets that carry a new handle are passed on as well.
                    Scene = BorderScene.Read(tr, Db, Targets.Where(t => !t.Id.IsNull).Select(t => t.Id).ToList(),
                                             MmPerU, new List<string>(),
                                             Targets.Where(t => t.NewHandle != null).ToList());
                    HostedScene(tr);
                    tr.Commit();
                }
                try { Items = BorderScene.Items(); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("LayRun — the border items were not read", ex); }
                OpenDraft();
                // The first lay that has a From is taken as the placed band. When there is none,
                // the signature is empty.
                _placed = Draft.Lays.FirstOrDefault(L => L.From != null);
                BandPlaced = _placed != null;
                PlacedBandSig = _placed != null ? LayingBand.PlacedSignature(Draft, _placed,
                    Targets.Count > 0 ? Targets[0].HandleText : null) : "";
                // When this runs from Open, Run is still null and the band is seeded after
                // LayingRun.Open. A band item the user already chose is never overwritten.
                if (Run != null && _placed != null && string.IsNullOrEmpty(Run.Band.Item))
                    SeedBand();
                HatchTagLog.Line("laying › the border scene read in "
                    + LayStartClock.Ms(sw.Elapsed.TotalMilliseconds) + " ms (" + Scene.Areas.Count
                    + " areas, " + Items.Count + " border items)");
                return true;
            }
            catch (Exception ex)
            {
                // On failure Draft is left unset and _flash tells the user nothing will be laid.
                // Open still returns the session.
                Fault.Note("LayRun — the border scene was not read; the band waits", ex);
                _flash = "the band can't be worked out here: the outlines round it could not be read · "
                       + "nothing will be laid · What Went Wrong has the details";
                return false;
            }
        }

        // Reads the Scene and opens its Draft inside the caller's transaction.
        internal void SceneIn(Transaction tr, Database db)
        {
            try
            {
                Scene = BorderScene.Read(tr, db, Targets.Where(t => !t.Id.IsNull && !t.Id.IsErased).Select(t => t.Id).ToList(), MmPerU, new List<string>());
                // Items are read only when none are held yet.
                if (Items == null || Items.Count == 0)
                    try { Items = BorderScene.Items(); }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("LayRun — the border items were not read at Lay", ex); }
                OpenDraft();
                _placed = Draft.Lays.FirstOrDefault(L => L.From != null);
                BandPlaced = _placed != null;
                PlacedBandSig = _placed != null ? LayingBand.PlacedSignature(Draft, _placed,
                    Targets.Count > 0 ? Targets[0].HandleText : null) : "";
                // Marking the scene as tried here stops a later EnsureScene from reading the scene
                // a second time.
                _sceneTried = true;
            }
            catch (Exception ex)
            {
                Fault.Note("LayRun — the border scene was not read at Lay; the band waits", ex);
                Draft = null;
                _flash = "the band can't be worked out here: the outlines round it could not be read · "
                       + "nothing will be laid · What Went Wrong has the details";
            }
        }
        // Opens the border Draft from the scene.
        private void OpenDraft()
        {
            // Every read of the scene builds a new Draft, and it replaces any earlier one.
            Draft = new BorderDraft(Scene.Areas, Scene.Info, Items, Scene.Placed, Scene.Pairs, Scene.Steps);
            // A selection whose areas all belong to exactly one placed band opens that band;
            // otherwise the selected areas are opened.
            var selSets = Scene.Selected.Count == 0 ? null
                : Scene.Placed.Where(B => Scene.Selected.All(B.Areas.Contains)).ToList();
            // The placed band opens only when exactly one band contains every selected area. Zero
            // matches or several matches fall back to opening the selection.
            if (selSets != null && selSets.Count == 1) Draft.OpenPlaced(selSets[0].From);
            else Draft.Open(Scene.Selected);
        }

        // The band's item, for what the user is told and shown (LayingPanel.BandSummary):
        // the run's own choice wins (keyboard · the panel's pick); otherwise what is placed.
        internal string PanelBandKey()
        {
            if (Run == null) return null;
            if (!string.IsNullOrEmpty(Run.Band.Item)) return Run.Band.Item;
            // A border-only run never reports the placed band's item.
            return Run.BorderOnly || _placed == null || string.IsNullOrEmpty(_placed.Item)
                ? null : _placed.Item;
        }
        // Whether the key names the band already placed, in a run that is not border-only.
        private bool BandIsPlacedOne(string key)
            => !Run.BorderOnly && BandPlaced && _placed != null
               && !string.IsNullOrEmpty(key)
               && string.Equals(_placed.Item, key, StringComparison.Ordinal);

        // What one Escape of the held choices would take away from the band —
        // cleared once the run no longer takes the band away.
        private string HeldRemovalLive()
        {
            if (_heldRemoval == null) return null;
            // The line is forgotten once the run no longer takes the band away, so it is not shown
            // stale.
            if (!LayingHeld.TakesAwayBand(Run, BandPlaced)) { _heldRemoval = null; return null; }
            return _heldRemoval;
        }

        // Says what the held choices take away from the placed band,
        // comparing against a copy of the run seeded from that band.
        internal void SayHeldRemoval()
        {
            try
            {
                // Nothing is said unless the run takes the band away and a band is actually
                // placed.
                if (!LayingHeld.TakesAwayBand(Run, BandPlaced) || _placed == null) return;
                PlacedBandFacts(out var lineM, out var tags);
                // The comparison is seeded into a clone, so Run itself keeps the held choices.
                var after = Run.Clone(); LayingBand.SeedFrom(after, _placed, after.CurrentArea, Draft);
                var image = !string.IsNullOrEmpty(Run.Band.Item);
                LayRun.Say(Ed, LayingHeld.TakesAwayLine(Run.Band.Where, image,
                    lineM > 0 ? LayingLive.L2(lineM) : null, tags, after.Band.Where));
                _heldRemoval = LayingHeld.TakesAwayLive(Run.Band.Where, image);
            }
            catch (Exception ex) { Fault.Note("LayRun — the held choice that takes the band away was not named", ex); }
        }

        // The placed band's length (m) and tag count: the band's
        // own outlines that round a named area are summed from the border itself; the
        // tags are the multileaders whose tagged hatch is one of the band's hatches.
        // Either read failing leaves its fact at zero.
        private void PlacedBandFacts(out double lengthM, out int tags)
        {
            // Both facts start at zero, so a failed or skipped read reports zero rather than
            // leaving them unset.
            lengthM = 0; tags = 0;
            if (Scene == null) return;
            try
            {
                // A separate Draft, only read here.
                var tmp = new BorderDraft(Scene.Areas, Scene.Info, Items, Scene.Placed, Scene.Pairs, Scene.Steps);
                var plan = tmp.Live;
                foreach (var b in plan.Borders)
                    if (b.Areas.Any(a => Run.Areas.Contains(a)))
                    {
                        var g = BorderPlan.Geo(plan, b);
                        // Each border that touches one of the run's areas adds its length divided
                        // by 1000. For example, runs of 2500 and 1500 give 4.0.
                        if (g != null) lengthM += g.Run / 1000;
                    }
            }
            catch (Exception ex) { Fault.Note("LayRun — the placed band's length was not read", ex); }
            try
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // Band handles are compared ignoring case.
                    var bands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in Targets)
                    {
                        if (t.Id.IsNull || t.Id.IsErased) continue;
                        var hm = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                        var rec = hm == null ? null : BorderDraw.Read(tr, hm);
                        if (rec != null && rec.Band != null)
                            foreach (var h in rec.Band) if (!string.IsNullOrEmpty(h)) bands.Add(h);
                    }
                    if (bands.Count > 0)
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead))
                        {
                            // Only multileaders are opened. The class check on the id avoids
                            // opening every model-space entity.
                            if (id.IsErased || id.ObjectClass == null
                                || id.ObjectClass.DxfName != "MULTILEADER") continue;
                            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            var h = e == null ? null : HatchTagAll.TaggedHatchHandle(e);
                            if (!string.IsNullOrEmpty(h) && bands.Contains(h)) tags++;
                        }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("LayRun — the placed band's tags were not counted", ex); }
        }

        // Seeds the band's choices from the placed band, under the current area.
        private void SeedBand()
        {
            // Nothing happens before the run is opened or when no band is placed.
            if (Run == null || _placed == null) return;
            LayingBand.SeedFrom(Run, _placed, Run.CurrentArea, Draft);
        }

        // Seeds every floor that carries no values yet from its first area's own state.
        // A held run keeps the current floor's state as it was put back.
        private void SeedFloors(bool held)
        {
            foreach (var fl in Run.Floors)
            {
                if (fl == null || fl.Count == 0) continue;
                var hasCurrent = fl.Contains(Run.CurrentArea);
                // The current floor is skipped only for a run that was put back. Any other floor
                // is skipped as soon as one of its areas already holds values.
                if (hasCurrent ? held : fl.Any(Run.AreaValues.ContainsKey)) continue;
                var seed = SeedValues(TargetOf(fl[0]));
                if (hasCurrent) Run.Load(seed);
                else foreach (var n in fl) Run.AreaValues[n] = seed.Clone();
            }
        }

        // Everything a work area carries before the owner has chosen anything —
        // read off that area's own laid mark and its build-up.
        public LayFloorValues SeedValues(LayPlacer.Target t)
        {
            var v = new LayFloorValues();
            // A missing target gives empty values.
            if (t == null) return v;
            var bondFacts = t.Facts != null ? t.Facts.Spec : null;
            if (bondFacts != null) { v.Piece.VariantJoint = bondFacts.Joint; v.Piece.VariantGap = bondFacts.Gap; }
            if (t.Laid && t.Record != null)
            {
                var r = t.Record;
                // the UCS is corrected in one place (LayFrame.Reopen).
                LayPlacer.UcsFrame(Db, t.Normal, out var bx, out var by);
                // A UCS angle that was never stored (NaN) reads as 0 degrees.
                LayFrame.Reopen(r.Dir ?? "0", r.DirValue, double.IsNaN(r.UcsDeg) ? 0 : r.UcsDeg,
                    r.UcsSign, bx, by, t.Facts != null ? t.Facts.BondAngle : 0,
                    out var ftxt, out var fang);
                v.Field.Direction = LayFieldValues.DirOf(r.Dir == "follow" ? "follow" : ftxt);
                v.Field.Angle = fang;
                v.Field.Start = LayFieldValues.StartOf(r.Start ?? "edge");
                v.Field.Edge = r.StartEdge;
                if (v.Field.Direction == LayDirection.AlongAnEdge) v.Field.DirEdge = r.StartEdge;
                // A follow direction with no stored choice starts from a new FollowChoice.
                if (r.Dir == "follow") v.Field.Follow = r.Follow != null ? r.Follow.Copy() : new Core.Follow.FollowChoice();
                if (r.Dir == "follow" && v.Field.Follow != null && !string.IsNullOrEmpty(v.Field.Follow.Pattern))
                    v.Field.Direction = LayFieldValues.DirOfPattern(v.Field.Follow.Pattern);
                // StartRef is read as "x,y" with the invariant culture, then divided per MmPerU.
                // Any other shape of text leaves Point unset.
                var sp = (r.StartRef ?? "").Split(',');
                if (sp.Length == 2 && double.TryParse(sp[0], NumberStyles.Float, Inv, out var rx)
                    && double.TryParse(sp[1], NumberStyles.Float, Inv, out var ry))
                    v.Field.Point = new Core.Lay.LayPt(rx / MmPerUOrOne(MmPerU), ry / MmPerUOrOne(MmPerU));
                // The joint and the gap are owned only where the laid mark differs from the build-up.
                if (bondFacts != null && r.Spec != null)
                {
                    // A joint is owned only when it differs from the build-up's joint. An equal
                    // joint stays inherited.
                    if (r.Spec.Joint != bondFacts.Joint)
                        v.Piece.JointOwn = r.Spec.Joint;
                    // The gap is owned only for TwoLines joints, and only when it differs from the
                    // build-up by more than 1e-9.
                    if (r.Spec.Joint == Core.Lay.LayJoint.TwoLines && Math.Abs(r.Spec.Gap - bondFacts.Gap) > 1e-9)
                        v.Piece.GapOwn = r.Spec.Gap;
                }
            }
            // The build-up the area is laid on, when that row is shown (LaidOnRule).
            if (LaidOnRule.RowShown(t.BuildUps))
            {
                var pick = LaidOnRule.Pick(t.BuildUps, t.LaidOnId, t.LaidOnName);
                v.Field.LaidOn = pick != null ? pick.Name : null;
            }
            // A mix needs 2+ colours; a laid floor starts from its own laid mix.
            if (t.Colours != null && t.Colours.Count >= 2)
                v.Field.Mix = LayMix.StartFor(t.Colours.Select(c => c.Id).ToList(),
                    t.Laid && t.Record != null ? t.Record.Mix : null);
            // A laid random-length floor keeps its own seed.
            if (t.Laid && t.Record != null && t.Record.Spec != null
                && t.Record.Spec.Bond == Core.Lay.LayBond.RandomLength)
                v.Field.RlSeed = t.Record.Spec.Seed;
            return v;
        }

        // Keeps an existing picture whose two ids still name the same build-ups — a
        // new build-up the shape gained since the pair was stamped is read as a change,
        // never abbreviated past: a redraw abbreviates the picture.
        private void FitMix(LayPlacer.Target t)
        {
            var ids = t != null && t.Colours != null
                ? t.Colours.Select(c => c.Id).ToList() : new List<string>();
            var old = Run.Field.Mix;
            // Fewer than two colours clears the mix altogether.
            if (ids.Count < 2) { Run.Field.Mix = null; return; }
            // The same ids in the same order, ignoring case, keep the existing mix. A new, removed
            // or reordered id starts a new one, carrying the old shares where it can.
            if (old != null && old.Shares.Select(x => x.Id).SequenceEqual(ids, StringComparer.OrdinalIgnoreCase)) return;
            Run.Field.Mix = LayMix.StartFor(ids, old ?? (t.Laid && t.Record != null ? t.Record.Mix : null));
        }

        // Picks an area; one without values yet is seeded from its own state.
        private void PickArea(string handle)
        {
            // The seed callback runs only for an area that has no values yet.
            Run.PickArea(handle, h => SeedValues(TargetOf(h)));
        }
    }
}
