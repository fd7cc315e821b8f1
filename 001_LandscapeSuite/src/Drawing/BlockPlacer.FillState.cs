/*
 * Previews, reports and commits a plant fill over a picked area, plus small holders used when
 * placing plants and sets. Run builds the preview, then waits for a click. Each pass runs Compute,
 * then Draw, then Say, all reading the shared _spots, _label and _live lists; a panel change
 * repeats that pass or ends the prompt with a keyword. On acceptance, Place writes the plant
 * inserts, the fill record and the run record in one transaction. Every transient drawn is kept in
 * _ghost so that Clear, called at the start of each redraw and again in Run's finally, can erase
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        sealed partial class FillState
        {
            /// <summary>
            /// Draws full ghost symbols for spots in order until GhostLimit have succeeded, then
            /// dots for the rest, then keep-clear rings for every spot; everything from an earlier
            /// pass is cleared first so redraws never stack.
            /// </summary>
            void Draw()
            {
                Clear();
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection ic = new IntegerCollection();
                // _shown counts ghosts that drew without throwing, while shown counts spots
                // visited; a spot whose ghost throws still advances shown, so it is skipped by
                // both the ghosts and the dots.
                _shown = 0;
                int shown = 0;
                while (shown < _spots.Count && _shown < GhostLimit)
                {
                    shown = shown + 1;
                    // The label is clamped to the last live member, so a label of 3 with only two
                    // live members draws member 1.
                    FillMember m = _live[Math.Min(_label[shown - 1], _live.Count - 1)];
                    // One growth factor scales both the ghost radius and the block scale; without
                    // a growth stepper it is 1.0.
                    double f = _grow != null ? _grow.Factor(m.T) : 1.0;
                    try
                    {
                        foreach (Entity e in GhostEntities(P3(_spots[shown - 1]),
                                                           m.P.GhostR * f, m.P.Btr, m.P.Scale * f, m.P.Layer, _rotDeg))
                        {
                            // Keeping each entity in _ghost is what lets Clear erase it later.
                            tm.AddTransient(e, TransientDrawingMode.DirectShortTerm, 128, ic);
                            _ghost.Add(e);
                        }
                        _shown = _shown + 1;
                    }
                    catch { }
                }
                // Only spots past the last one visited become dots, sized from the spacing
                // converted to drawing units.
                if (_spots.Count > shown)
                {
                    _dots.Draw(_spots.Skip(shown).Select(s => P3(s)).ToList(),
                               0, U(_v.SpacingMm));
                }
                // Rings are built from every spot, ghosted or dotted, with a zero offset.
                if (_clear != null)
                    foreach (Entity ring in _clear.Rings(
                        _spots.Select(s => P3(s)).ToList(), 0.0))
                    {
                        try { tm.AddTransient(ring, TransientDrawingMode.DirectShortTerm,
                                              128, ic); _ghost.Add(ring); }
                        catch { }
                    }
                try { AcApp.UpdateScreen(); } catch { }
            }
            /// <summary>
            /// Erases each recorded transient and empties both the ghost list and the dot layer;
            /// Draw and Run rely on this to leave no preview behind.
            /// </summary>
            void Clear()
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection ic = new IntegerCollection();
                foreach (DBObject g in _ghost) TransientGraveyard.EraseAndBury(tm, g, ic);
                _ghost.Clear();
                _dots.Clear();
            }
            /// <summary>
            /// Builds the panel readout; the yellow flag is raised by any warning line so the panel
            /// can highlight it.
            /// </summary>
            void Say()
            {
                // Areas come in square drawing units and become square metres by MPerU squared:
                // with MPerU 0.001, a2 is 1e-6, so 2,000,000 units² reads as 2 m².
                double mpu = _pr.MPerU; double a2 = mpu * mpu;
                double gross = _area.GrossArea * a2, net = _area.NetArea * a2;
                StringBuilder b = new StringBuilder();
                b.Append(_spots.Count).Append(_spots.Count == 1 ? " plant · " : " plants · ")
                 .Append(M2(net)).Append(" m²");
                if (_area.Islands.Count > 0)
                    b.Append(" (").Append(M2(gross)).Append(" less ")
                     .Append(_area.Islands.Count == 1 ? "the island" : "the islands").Append(")");
                bool yellow = false;
                // The mix line appears only with two or more live members: each member's code and
                // count, the percentages, the spread name (index 1 when the spread is not in
                // FillEngine.Spreads) and the seed.
                if (_live.Count > 1)
                {
                    b.Append('\n').Append(string.Join(" · ",
                         _live.Select((m, i) => Code(m.T) + " " + _counts[i])
                              .ToArray()))
                     .Append(" (").Append(string.Join(" / ",
                         _pcts.Select(p => p.ToString(CultureInfo.InvariantCulture))
                              .ToArray()))
                     .Append(")")
                     .Append(" · ")
                     .Append(FillEngine.SpreadNames[Array.IndexOf(FillEngine.Spreads,
                         _v.Spread) < 0 ? 1 : Array.IndexOf(FillEngine.Spreads,
                         _v.Spread)])
                     .Append(", seed ").Append(_v.Seed)
                     .Append("\nEach plant its own row on the schedule.");
                }
                // A member's note is shown only while that member is still in the current mix, and
                // it turns the readout yellow.
                foreach (FillMember m in _members.Values)
                    if (m.Why != null && _v.Mix.Any(x => x.Id == m.T.Key))
                    { b.Append('\n').Append(m.Why); yellow = true; }
                string unit = _pr.Unit;
                // For the natural grid, the stated minimum distance is 0.95 of the spacing, so a
                // 500 mm spacing reads as 475 mm in the drawing's unit.
                if (_v.Grid == FillGrid.Natural)
                    b.Append("\nNatural: no two nearer than ")
                     .Append(PlacingWords.Len(U(_v.SpacingMm) * 0.95, unit))
                     .Append(", seed ").Append(_v.Seed);
                else
                {
                    b.Append('\n').Append(_v.Grid == FillGrid.Square ? "Square " : "Triangular ")
                     .Append(PlacingWords.Len(U(_v.SpacingMm), unit));
                    // Row wording is chosen in order: a clicked line if one exists, then the UCS,
                    // then a frame without a clear long edge (warned, falling back to the UCS),
                    // else the long edge.
                    if (_v.Rows == FillRows.Line && _line != null)
                        b.Append(" · rows along the line clicked");
                    else if (_v.Rows == FillRows.Ucs)
                        b.Append(" · rows along the UCS");
                    else if (_frame != null && !_frame.Clear)
                    { b.Append(" · no clear long edge: the rows follow the UCS"); yellow = true; }
                    else b.Append(" · rows along the long edge");
                }
                b.Append(" · set back ").Append(PlacingWords.Len(U(_v.SetBackMm), unit));
                // The density target is shown only when a density is set and plants are not
                // touching, next to the count actually laid.
                if (_t.DensityPerM2 > 0 && !_v.Touching)
                    b.Append("\ntarget ").Append(PlantDensity.CountFor(net, _t.DensityPerM2))
                     .Append(" at ").Append(PlantDensity.Fmt(_t.DensityPerM2)).Append(" /m² · laid ").Append(_spots.Count);
                if (_truncated)
                { b.Append("\nSTOPPED at ").Append(200000).Append(" plants: this fill would be incomplete. Widen the spacing."); yellow = true; }
                {
                    // GhostDots summarises how many spots are ghosts and how many are dots; an
                    // empty result adds no line.
                    string gd = GhostDots.Say(_shown, _dots.Shown, _spots.Count);
                    if (gd.Length > 0) b.Append('\n').Append(gd);
                }
                // Zero spots means the set back consumed the area; the unit note is appended to
                // help find a unit mismatch.
                if (_spots.Count == 0)
                { b.Append("\nNothing fits: the area is narrower than the set back. Tighten the spacing or the set back.").Append(FillUnitNote(_doc)); yellow = true; }
                string grow = _grow != null ? _grow.Words(_t, unit) : null;
                string meets = SpacingOffers.MeetWords(_v.SpacingMm,
                    _t.InstallSpreadM * 1000.0, _t.SpreadM * 1000.0, _t.Growth, unit);
                // The growth words and the spacing comparison are joined on separate lines; either
                // may be absent.
                if (meets != null) grow = (grow == null ? "" : grow + "\n") + meets;
                _panel.SetCount(_spots.Count);
                _panel.SetReadout(b.ToString(), yellow, grow);
                // Each live member contributes its name, or its key when the name is null, with
                // its water step; the bed's need is computed from the steps alone.
                List<KeyValuePair<string, double>> drops = _live.Select(m =>
                    new KeyValuePair<string, double>(m.T.Name ?? m.T.Key, m.T.WaterStep)).ToList();
                double need = WaterZones.BedNeed(_inBed, drops.Select(p => p.Value).ToList());
                bool needYellow;
                _panel.SetWater(WaterZones.Row(need, drops, out needYellow), needYellow);
            }
            /// <summary>
            /// Prefers the trimmed code, then the name, then "?".
            /// </summary>
            static string Code(PlacingType t)
            {
                return string.IsNullOrWhiteSpace(t.Code) ? (t.Name ?? "?") : t.Code.Trim();
            }
            /// <summary>
            /// Returns KwArea or KwRedo when the caller must pick again or rebuild the state;
            /// otherwise it returns null, with the outcome marked as keyword, cancelled or placed.
            /// </summary>
            public string Run(PlacingOutcome o, PickedArea picked)
            {
                Editor ed = _doc.Editor;
                Action<string> onChange = null;
                try
                {
                    _grow = new GhostGrowth(true);
                    // Each growth step redraws and rewrites the readout without recomputing spots.
                    _grow.Stepped = () => { Draw(); Say(); };
                    _clear = PlacingKeepClear.For(_doc, _panel, _t, _pr);
                    Compute(); Draw(); Say();
                    _panel.SetFoot(PlacingFoot.FillGhost(_spots.Count), false);
                    // Panel changes either end the prompt with a keyword (new area, line rows, or
                    // a mix member not yet prepared) or adjust the spacing and recompute in place.
                    onChange = what =>
                    {
                        try
                        {
                            if (what == "pick" || what == "gap") { _panel.Answer(KwArea); return; }
                            else if (what == "rows" && _v.Rows == FillRows.Line) { _panel.Answer(KwRedo); return; }
                            else if (what == "mix" && _v.Mix.Any(m => !_members.ContainsKey(m.Id))) { _panel.Answer(KwRedo); return; }
                            else
                            {
                                if (what == "grid" || what == "lattice")
                                {
                                    // Grid or lattice changes re-derive spacing from density,
                                    // since the lattice alters how many plants a square metre
                                    // holds.
                                    if (!_v.Touching && _t.DensityPerM2 > 0)
                                    { _v.Follow(PlantDensity.SpacingMetresFor(_t.DensityPerM2, _v.Lattice) * 1000.0); _panel.ShowSpacing(); }
                                }
                                else if (what == "touch")
                                {
                                    // Touching sets spacing to two ghost radii in millimetres:
                                    // GhostR 250 units at MPerU 0.001 gives 2 × 250 × 0.001 × 1000
                                    // = 500 mm.
                                    _v.Follow(_v.Touching ? 2.0 * _pr.GhostR * _pr.MPerU * 1000.0
                                                          : WayPane.FillOpening(_t, _v)); _panel.ShowSpacing();
                                }
                            }
                            Compute(); Draw(); Say();
                            _panel.SetFoot(PlacingFoot.FillGhost(_spots.Count), false);
                        }
                        catch (Exception ex) { Fault.Note("FillArea — the panel's value did not reach the ghost", ex); }
                    };
                    _v.Changed += onChange;
                    BlockPlacer.Focus();
                    PromptPointOptions po = new PromptPointOptions(
                        "\n" + Brand.LinePrefix + " Set the values in the panel; click to place the fill, Tab grows the ghost (Esc cancels): ");
                    BlockPlacer.QuietMore(po.Keywords);
                    PromptPointResult pr = ed.GetPoint(po);
                    // The handler is detached right after the prompt so later panel changes cannot
                    // recompute the spots being placed.
                    _v.Changed -= onChange; onChange = null;
                    // The PAct keyword counts as acceptance and falls through to placement, as a
                    // clicked point does.
                    bool asked = pr.Status == PromptStatus.Keyword && pr.StringResult == "PAct";
                    if (pr.Status == PromptStatus.Keyword
                        && (pr.StringResult == KwArea || pr.StringResult == KwRedo)) return pr.StringResult;
                    if (pr.Status == PromptStatus.Keyword && !asked) { o.Keyword = pr.StringResult; return null; }
                    if (pr.Status != PromptStatus.OK && !asked) { o.Cancelled = true; return null; }
                    // The preview is removed before real entities are added.
                    Clear();
                    if (_spots.Count == 0)
                    {
                        ed.WriteMessage("\n" + Brand.LinePrefix + " Nothing placed: no plant fits the area at this spacing and set back." + FillUnitNote(_doc) + "\n");
                        o.Cancelled = true; return null;
                    }
                    Place(o, picked);
                    return null;
                }
                finally { if (onChange != null) _v.Changed -= onChange; if (_grow != null) _grow.Dispose();
                          Clear();
                          if (_clear != null) _clear.Done();
                          try { AcApp.UpdateScreen(); } catch { } }
            }
            /// <summary>
            /// Writes everything in one transaction, which is why a single undo removes the whole
            /// fill.
            /// </summary>
            void Place(PlacingOutcome o, PickedArea picked)
            {
                Database db = _doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    AcDb.ObjectId close = picked.OutlineId;
                    // A drawn outline of at least three points becomes a closed polyline in the
                    // current space and replaces the picked outline as the boundary the run refers
                    // to.
                    if (picked.Drawn != null && picked.Drawn.Count >= 3)
                    {
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                            db.CurrentSpaceId, AcDb.OpenMode.ForWrite);
                        Polyline pl = new Polyline();
                        for (int i = 0; i < picked.Drawn.Count; i++)
                            pl.AddVertexAt(i, new Point2d(picked.Drawn[i].X, picked.Drawn[i].Y), 0, 0, 0);
                        pl.Closed = true;
                        pl.SetDatabaseDefaults(db);
                        btr.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        close = pl.ObjectId;
                    }
                    // byMember holds each member's insert count, and part maps each spot index to
                    // the handle of the insert made there.
                    int[] byMember = new int[_live.Count];
                    FillRecord rec = new FillRecord();
                    string[] part = new string[_spots.Count];
                    for (int i = 0; i < _live.Count; i++)
                    {
                        List<Point3d> raw = new List<Point3d>();
                        List<int> spot = new List<int>();
                        for (int s = 0; s < _spots.Count; s++)
                            if (_label[s] == i) { raw.Add(P3(_spots[s])); spot.Add(s); }
                        // InsertKeep appends to rec.Plants, so inserts are matched to spots
                        // positionally from atCell, bounded by how many were actually added: if
                        // member 0 owns spots 2 and 5 and two plants are appended, part[2] and
                        // part[5] receive their handles.
                        int atCell = rec.Plants.Count;
                        byMember[i] = InsertKeep(tr, db, _live[i].P, raw, rec.Plants,
                                                 _rotDeg);
                        for (int j = 0; j < spot.Count && atCell + j < rec.Plants.Count; j++)
                            part[spot[j]] = rec.Plants[atCell + j].Handle.ToString();
                    }
                    // The record stores the settings needed to rebuild the fill, with numbers
                    // written through FillRecord.Num or the invariant culture.
                    rec["kind"] = "fill"; rec["type"] = _t.Key;
                    rec["pick"] = _v.Pick.ToString(); rec["grid"] = _v.Grid.ToString();
                    rec["spacing_mm"] = FillRecord.Num(_v.SpacingMm);
                    rec["setback_mm"] = FillRecord.Num(_v.SetBackMm);
                    rec["rows"] = _v.Rows.ToString();
                    rec["rows_angle"] = FillRecord.Num(_frame.Angle);
                    rec["seed"] = _v.Seed.ToString(CultureInfo.InvariantCulture);
                    rec["spread"] = _v.Spread;
                    rec["mix"] = FillValues.WriteMix(_v.Mix);
                    rec["unit"] = _pr.Unit ?? "";
                    rec.Outers.AddRange(_area.Outers);
                    rec.Islands.AddRange(_area.Islands);
                    rec.Write(db, tr);

                    // hasArea holds only when there is no outline but boundary lines exist; the
                    // rule text then also carries the gap and seed point, and the run is anchored
                    // to the first line.
                    bool hasArea = close.IsNull && picked.Lines != null && picked.Lines.Count > 0;
                    if (!close.IsNull || hasArea)
                    {
                        FillRule rule = new FillRule();
                        rule.Grid = _v.Grid; rule.Rows = _v.Rows;
                        rule.SpacingMm = _v.SpacingMm; rule.SetBackMm = _v.SetBackMm;
                        rule.RowsAngle = _frame.Angle; rule.UcsAngle = _ucs;
                        rule.TouchingRows = _v.TouchingRows; rule.Seed = _v.Seed;
                        rule.Spread = _v.Spread; rule.Shares = _pcts.ToList();
                        rule.UcsName = UcsKeep.NameNow(AcApp.DocumentManager.MdiActiveDocument);
                        // The frame angle is in radians; every piece gets the same angle in
                        // degrees, its spot index as station and its member label as letter.
                        double deg = _frame.Angle * 180.0 / Math.PI;
                        List<RunPiece> where = _spots.Select(
                            (s, i) => new RunPiece { X = s.X, Y = s.Y, Station = i,
                                                     Letter = _label[i], AngleDeg = deg }).ToList();
                        string text = rule.ToText() + ";fillrec=" + rec.Name +
                                      (hasArea ? ";gapmm=" + RunKinds.N(picked.GapMm) + ";sx=" + RunKinds.N(picked.Seed.X) + ";sy=" + RunKinds.N(picked.Seed.Y) : "");
                        RunRecords.WriteKind(db, tr, null, "fill", _t, text,
                            hasArea ? picked.Lines[0] : close, AcDb.ObjectId.Null,
                            1, _pr.MPerU * 1000.0, where,
                            part, _live.Select(x => x.T.Key).ToList(),
                            hasArea ? picked.Lines : null, _rotDeg);
                    }
                    tr.Commit();

                    // an out-of-view fill must appear under the cursor, not only after
                    // the next repaint
                    try { _doc.Editor.UpdateScreen(); } catch { }
                    if (_clear != null)
                        _clear.Placed(_spots.Select(s => P3(s)).ToList());
                    // Placed is the sum across members; a mix is remembered under the main type's
                    // key.
                    o.Placed = byMember.Sum(); o.SpacingMm = _v.SpacingMm;
                    if (_v.IsMix) FillValues.KeepMix(_t.Key, _v.Mix);
                    for (int idx = 0, iL = _live.Count; idx < iL; idx++)
                    {
                        PlacingType mt = _live[idx].T;
                        // Follow-ups run only for mix members other than the main type that placed
                        // at least one plant, and a failure in one is noted without stopping the
                        // others.
                        if (mt.SameAs(_t) || byMember[idx] == 0) continue;
                        PlacingMemory.Drawn(mt.Key);
                        try { if (PlacingRun.Placed != null) PlacingRun.Placed(mt, "fill", byMember[idx]); }
                        catch (Exception ex) { Fault.Note("FillArea — a mix plant's follow-ups", ex); }
                    }
                    // The message shows a per-member breakdown for a mix, or "×" with the display
                    // name for a single type.
                    double a2 = _pr.MPerU * _pr.MPerU;
                    _doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Fill an Area · {0} placed{1} · {2} m²{3} · one Ctrl+Z takes it back.\n",
                        o.Placed, _live.Count > 1 ? " (" + string.Join(" + ", _live.Select((x, n) => Code(x.T) + " " + byMember[n]).ToArray()) + ")" : " × " + _pr.Disp, M2(_area.NetArea * a2), _area.Islands.Count > 0 ? " · the island" + (_area.Islands.Count == 1 ? "" : "s") + " left out" : "");
                }
            }
        }
        /// <summary>
        /// A point with a radius plus item identity and name.
        /// </summary>
        internal sealed class Standing { public Point3d At; public double R; public string ItemId, Name; }
        internal sealed class Prepared {
            public BlockDef Def; public string Disp;
            public ObjectId Btr, Layer;
            public double Scale, GhostR;
            public double MPerU; public string Unit;
            /// <summary>
            /// Null when no block definition is attached.
            /// </summary>
            public string ItemId { get { return Def == null ? null : Def.Id; } }
        }

        /// <summary>
        /// Starts with null ids and unit scale until filled in for one set member.
        /// </summary>
        sealed class SetKit
        {
            public SetMember M; public ObjectId Template = ObjectId.Null,
                Btr = ObjectId.Null, Layer = ObjectId.Null;
            public Scale3d Scale = new Scale3d(1.0);
            public Point3d TemplatePos; public double TemplateRot;
            public Prepared Pr;
            public NewPiece Piece;
            public double RU;
        }

        sealed class SetWhereGhost
        {
            readonly List<DBObject> _g = new List<DBObject>();
            /// <summary>
            /// Replaces any earlier preview; an entity whose registration throws is skipped and not
            /// recorded for Clear.
            /// </summary>
            public void Show(IEnumerable<Entity> ents)
            {
                Clear();
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection ic = new IntegerCollection();
                foreach (Entity e in ents)
                    try { tm.AddTransient(e, TransientDrawingMode.DirectShortTerm, 128, ic); _g.Add(e); }
                    catch { }
                try { AcApp.UpdateScreen(); } catch { }
            }
            /// <summary>
            /// Erases every recorded transient, so Show can be called repeatedly without stacking
            /// previews.
            /// </summary>
            public void Clear()
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection ic = new IntegerCollection();
                foreach (DBObject g in _g) TransientGraveyard.EraseAndBury(tm, g, ic);
                _g.Clear();
            }
        }

        private sealed partial class SetPlaceState {
                public IList<double[]> stations;
                public List<SetKit> kits;
                public double mmPerU;
                public List<List<AcDb.ObjectId>> byMember;
                public int n;
                public List<ThereNow> there;
                public KeepClear.Rule rule;
                public List<Clash> clashes;
                public List<Entity> rings;
                public PlacingSet set;
            }
    }
}
