using System;
using System.Collections.Generic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Ed = Autodesk.AutoCAD.EditorInput.Editor;
using Sections = LandscapeSuite.Core.BuildUpSection;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// LSBUILDUPSECTION: draws one placed hardscape area's build-up as a flat
    /// cross-section strip at a chosen scale (<see cref="Sections"/> lays it out).
    /// The strip is drawn flat and then turned onto the current UCS; bands are
    /// hatched with their pattern where it can be found, membranes drawn in their
    /// linetype, and leaders, labels and depth dimensions added beside them.
    /// </summary>
    public static class BuildUpSectionDraw
    {
        /// <summary>The default name of the sheet layer the strip is drawn on.</summary>
        public const string LayerDefault = "L-DETL-SECTION";

        public static string Layer
        {
            // The name comes from ToolLayers, so it can differ from LayerDefault.
            get { return ToolLayers.Of(ToolLayers.BuildUpSections); }
        }

        /// <summary>The registered app whose xdata carries the strip's record.</summary>
        public const string AppName = "LS_BUSECTION";

        /// <summary>The objects the current draw produced, so <see cref="Draw(Database, Transaction, Sections.Plan, Point3d, string, Matrix3d, List{KeyValuePair{string, string}})"/> can turn them for its UCS; null outside a draw.</summary>
        [ThreadStatic] private static List<ObjectId> _made;

        /// <summary>What the current draw could not find: the band and the pattern it asked for.</summary>
        [ThreadStatic] private static List<KeyValuePair<string, string>> _notFound;

        private static void Say(Ed ed, string s)
        {
            // Swallowed so that a failed message can never abort the command halfway through a
            // draw.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSBUILDUPSECTION › " + s); } catch { }
        }

        public static void Typed()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Ed ed = doc.Editor;
            Database db = doc.Database;
            // Refused before any prompt, so a locked drawing is never touched.
            if (DrawingLock.Refuse("LSBUILDUPSECTION")) return;

            string unit = ThumbnailService.UnitShortOf(db);
            // Without a unit, no depth can be converted, so the command stops before any pick.
            if (unit == null)
            {
                Say(ed, "this drawing has no unit, and neither does the project — a section cannot be drawn at true depth in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);

            var ids = LayPlacer.Pick(ed, "\nSelect a placed hardscape area to draw its build-up: ");
            if (ids.Count == 0) { Say(ed, "nothing picked — nothing drawn."); return; }
            string blockId = null, variantKey = null, jobName = null;
            // The empty pair stands for "nothing recorded" when no hatch is read.
            var laid = new KeyValuePair<string, string>("", "");
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    var h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                    string b; int role;
                    // Role 2 hatches and anything that is not an identified hatch are skipped.
                    // Only the first qualifying hatch is read, because of the break below.
                    if (h == null || !HatchPlacer.ReadHatchIdentity(h, out b, out role) || role == 2) continue;
                    // role 1 is read through its role 0 twin when there is one
                    if (role == 1)
                    {
                        Hatch twin = LayPlacer.Sibling(tr, db, h, b, 0);
                        if (twin != null) h = twin;
                    }
                    blockId = b;
                    variantKey = CountEngine.VariantKey(CountEngine.PlacementTags(h)) ?? "";
                    laid = LaidOnStore.Read(h);
                    try { var def = Db.BlockJobFirst(b); jobName = def != null ? def.Name : null; }
                    catch { jobName = null; }
                    break;
                }
                tr.Commit();
            }
            if (blockId == null) { Say(ed, "that is not a placed hardscape area — nothing drawn."); return; }

            var layers = BuildUpReads.Of(blockId, variantKey);
            BuildUp stack = LaidOnRule.Pick(layers, laid.Key, laid.Value);
            if (stack == null || stack.Layers.Count == 0) { Say(ed, (jobName ?? "this variant") + " has no build-up yet — open its card's Build-Up row to write one. Nothing drawn."); return; }

            double den = 10;
            var op = new PromptIntegerOptions("\nSection scale 1:") { AllowNone = true, AllowZero = false, AllowNegative = false, DefaultValue = 10, UseDefaultValue = true, LowerLimit = 1, UpperLimit = 200 };
            PromptIntegerResult dsc = ed.GetInteger(op);
            if (dsc.Status == PromptStatus.Cancel) { Say(ed, "cancelled — nothing drawn."); return; }
            // A None reply keeps the default of 10, and the range limits keep the denominator
            // between 1 and 200.
            if (dsc.Status == PromptStatus.OK && dsc.Value > 0) den = dsc.Value;

            var plan = Sections.Make(BuildUpReads.SectionLayers(blockId, variantKey, stack), den, mmPerU, unit, PeriodOf);
            if (plan == null) { Say(ed, "the build-up has no band to draw — nothing drawn."); return; }

            PromptPointResult ppr = ed.GetPoint(new PromptPointOptions("\nTop-left corner of the section strip: "));
            if (ppr.Status != PromptStatus.OK) { Say(ed, "no point — nothing drawn."); return; }

            // The strip is drawn flat (WCS +Z) at the picked point and then turned, once, onto the current UCS.
            Matrix3d ucs = UcsPlace.Ucs(ed);
            Point3d ach = UcsPlace.ToWcs(ucs, ppr.Value);
            ach = new Point3d(ach.X, ach.Y, 0);             // the strip is drawn at zero elevation
            Matrix3d turn = UcsPlace.TurnAbout(ucs, ach);

            int n = 0;
            var notFound = new List<KeyValuePair<string, string>>();
            if (!CommandBridge.RunInDocument((d, tr) =>
            {
                // The list is emptied at the start of each run of the callback so that a later run
                // does not repeat entries.
                notFound.Clear();
                // The record reads block|variant|stack|scale, for example "B|V|S|10". The scale is
                // written with the invariant culture so that a decimal separator never depends on
                // the user's locale.
                n = Draw(d.Database, tr, plan, ach, blockId + "|" + variantKey + "|" + stack.Id + "|" + den.ToString(System.Globalization.CultureInfo.InvariantCulture), turn, notFound);
            })) { Say(ed, "the strip was not drawn (the command line above says why)."); return; }

            Say(ed, (jobName ?? "the variant") + (layers.Count > 1 ? " · " + stack.Name : "") + " — " + Sections.Number(plan.DepthMm, unit) + " " + unit + " deep, drawn at " + Sections.ScaleWord(den) + " on " + Layer + " (" + n + " objects) · one Ctrl+Z takes it back.");
            foreach (string note in plan.Notes) Say(ed, note);
            foreach (var nf in notFound) Say(ed, BuildUpHealth.NotFoundLine(nf.Key, nf.Value));
        }

        /// <summary>A pattern's repeat, read through <see cref="LandscapeSuite.UI.PatHatch.PeriodOf"/>; 0 when it cannot be read.</summary>
        private static double PeriodOf(string pattern)
        {
            // A repeat of 0 tells the planner to choose the pattern scale itself.
            try { return LandscapeSuite.UI.PatHatch.PeriodOf(pattern); }
            catch (System.Exception ex) { Fault.Note("BuildUpSectionDraw — a pattern's repeat was not read; its scale is automatic", ex); return 0; }
        }

        /// <summary>Draws the plan flat at <paramref name="at"/>, without turning it.</summary>
        public static int Draw(Database db, Transaction tr, Sections.Plan p, Point3d at, string record)
        {
            return Draw(db, tr, p, at, record, Matrix3d.Identity);
        }

        public static int Draw(Database db, Transaction tr, Sections.Plan p, Point3d at, string record, Matrix3d turn)
        {
            return Draw(db, tr, p, at, record, turn, null);
        }

        /// <summary>
        /// Draws the plan flat at <paramref name="at"/> in the caller's transaction, then
        /// turns every piece by <paramref name="turn"/> unless it is the identity; a piece
        /// that cannot be turned is noted and kept. Bands whose hatch pattern could not be
        /// found land in <paramref name="notFound"/> as (band, pattern).
        /// </summary>
        public static int Draw(Database db, Transaction tr, Sections.Plan p, Point3d at, string record, Matrix3d turn, List<KeyValuePair<string, string>> notFound)
        {
            var made = new List<ObjectId>();
            // The list is set before anything is drawn so that every Add and Band call inside
            // DrawFlat records its piece for turning. It is thread-static and cleared in the
            // finally block, so calls made outside a draw find it null and record nothing.
            _made = made;
            _notFound = notFound;
            try
            {
                int n = DrawFlat(db, tr, p, at, record);
                // An identity turn would leave every piece where it is, so the per-piece reopening
                // is skipped altogether.
                if (!turn.IsEqualTo(Matrix3d.Identity))
                    foreach (ObjectId id in made)
                    {
                        // Each piece is turned on its own, so one that fails is noted and left
                        // flat while the rest of the strip still turns.
                        try
                        {
                            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(turn);
                        }
                        catch (System.Exception ex) { Fault.Note("BuildUpSectionDraw — a piece of the strip was not turned to the UCS", ex); }
                    }
                return n;
            }
            finally { _made = null; _notFound = null; }
        }

        private static int DrawFlat(Database db, Transaction tr, Sections.Plan p, Point3d at, string record)
        {
            // A null plan draws nothing and returns 0 without opening model space.
            if (p == null) return 0;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            LayerState.Ensure(db, tr, Layer, 0);

            ObjectId style = ObjectId.Null;
            // The drawing's own $PSLTSCALE and $LTSCALE, read guarded so a drawing that will not yield reads as the defaults.
            bool ltMetric = true; double ltx = 1.0;
            try { ltMetric = db.Psltscale; ltx = db.Ltscale; } catch { }

            try { style = TableInserter.EnsureTextStyle(db, tr); }
            catch (System.Exception ex) { Fault.Note("BuildUpSectionDraw — the text style was not made; the drawing's own is used", ex); }

            // The plan's points are measured from the strip's own origin; they are placed past the caller's <paramref name="at"/>.
            int n = 0;
            double ox = at.X, oy = at.Y;
            var Common = new Func<double, double, Point3d>((px, py) => new Point3d(ox + px, oy + py, 0));
            var Q = new Func<double, double, Point2d>((px, py) => new Point2d(ox + px, oy + py));
            // Bands are hatched before the ground, membranes, break lines, leaders and dimensions,
            // so those later pieces sit above the hatches in draw order.
            foreach (Sections.Band b in p.Bands) n += Band(db, tr, ms, b, Q);
            // The ground under the bands: hatched, without an outline.
            if (p.Ground != null) n += Band(db, tr, ms, p.Ground, Q, outline: false);
            if (p.GroundLine != null)
            {
                // Only the ground line is given the record as xdata, and every other piece is
                // added without it.
                Add(tr, ms, Seg(db, Common(p.GroundLine.X0, p.GroundLine.Y), Common(p.GroundLine.X1, p.GroundLine.Y)), record);
                n++;
            }
            // The membranes: a line of their real width, each in its own linetype, scaled for the drawing.
            foreach (Sections.Line mf in p.Membranes)
            {
                var bow = new Polyline();
                bow.SetDatabaseDefaults(db);
                bow.AddVertexAt(0, Q(mf.X0, mf.Y), 0, mf.Width, mf.Width);
                bow.AddVertexAt(1, Q(mf.X1, mf.Y), 0, mf.Width, mf.Width);
                bow.ConstantWidth = mf.Width;
                bow.Layer = Layer; string lt = Linetype(db, tr, mf.Linetype);
                // If the linetype scale cannot be set, the membrane still draws as a plain line of
                // its width.
                if (lt != null) { try { bow.Linetype = lt; bow.LinetypeScale = Sections.LinetypeScale(ltMetric, ltx, p.Den, p.MmPerU); } catch { } }
                Add(tr, ms, bow); n++;
            }
            // The break lines where the section is cut.
            foreach (double[] s in p.Breaks)
            {
                var b = new Polyline();
                b.SetDatabaseDefaults(db);
                // The array holds x,y pairs, so vertex k/2 takes s[k] and s[k+1]. A trailing odd
                // value is ignored.
                for (int k = 0; k + 1 < s.Length; k += 2) b.AddVertexAt(k / 2, Q(s[k], s[k + 1]), 0, 0, 0);
                b.Layer = Layer;
                Add(tr, ms, b); n++;
            }
            // The callout leaders: anchor, elbow, and a tail before the text.
            foreach (Sections.Label l in p.Labels)
            {
                var e = new Polyline();
                e.SetDatabaseDefaults(db);
                e.AddVertexAt(0, Q(l.AnchorX, l.AnchorY), 0, 0, 0);
                e.AddVertexAt(1, Q(l.ElbowX, l.TextY), 0, 0, 0);
                e.AddVertexAt(2, Q(l.TextX - 0.5 * p.Factor, l.TextY), 0, 0, 0);   // a 0.5 tail before the text
                e.Layer = Layer; Add(tr, ms, e); n++;
                Add(tr, ms, Text(db, style, l.Text, Common(l.TextX, l.TextY - p.TextHeight / 2), p.TextHeight, 0)); n++;
            }
            // The dimensions: the line, a 45° tick and an extension at each end, and the depth as vertical text beside the line.
            double tickSq = 1.2 * p.Factor;
            foreach (Sections.Dim d in p.Dims)
            {
                Add(tr, ms, Seg(db, Common(d.X, d.Y0), Common(d.X, d.Y1))); n++;
                double my;
                foreach (double m in new double[] { d.Y0, d.Y1 })
                {
                    // The tick is a 45° stroke centred on the end point. With Factor 1, tickSq is
                    // 1.2, so the tick runs from −0.6 to +0.6 on both axes.
                    Add(tr, ms, Seg(db, Common(d.X - tickSq / 2, m - tickSq / 2), Common(d.X + tickSq / 2, m + tickSq / 2))); n++;
                    Add(tr, ms, Seg(db, Common(d.X, m), Common(-tickSq, m))); n++;
                }
                my = (d.Y0 + d.Y1) / 2;
                // The text width is estimated at 0.7 of the height per character. Five characters
                // at height 2.5 give L = 8.75, so the text starts 4.375 below the midpoint and
                // sits centred on the line.
                double L = d.Text.Length * p.TextHeight * 0.7;
                // Rotated by π/2 so that it reads upward, and placed 0.6 × Factor to the left of
                // the dimension line.
                Add(tr, ms, Text(db, style, d.Text, Common(d.X - 0.6 * p.Factor, my - L / 2), p.TextHeight, Math.PI / 2)); n++;
            }
            return n;
        }

        /// <summary>
        /// One band of the cut: its rectangle hatched with the band's pattern when it has
        /// one and it can be found, and outlined with a closed polyline unless
        /// <paramref name="outline"/> is false.
        /// </summary>
        // Q maps a plan point to drawing coordinates.
        private static int Band(Database db, Transaction tr, BlockTableRecord ms, Sections.Band b, Func<double, double, Point2d> Q, bool outline = true)
        {
            int n = 0;
            // Five points, with the last repeating the first, so that the hatch loop closes on
            // itself.
            var pts = new Point2dCollection
            {
                Q(b.X0, b.YTop), Q(b.X1, b.YTop), Q(b.X1, b.YBottom), Q(b.X0, b.YBottom), Q(b.X0, b.YTop)
            };
            // One zero bulge for each of the five points, which keeps every edge straight.
            var bulge = new DoubleCollection { 0, 0, 0, 0, 0 };
            if (!string.IsNullOrEmpty(b.Pattern))
            {   // The hatch is added to model space first, then its pattern is set, then its loop is appended and evaluated.
                // A pattern that cannot be found erases the hatch and is reported (<see cref="BuildUpHealth.HatchNotFound"/>).
                Hatch h = null;
                try
                {
                    h = new Hatch();
                    h.SetDatabaseDefaults(db);
                    ms.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);   // ownership before EvaluateHatch may touch it
                    // Recorded here, not through Add, because the hatch is appended directly so
                    // that it is owned before its pattern and loop are set.
                    if (_made != null) _made.Add(h.ObjectId);
                    h.Normal = Vector3d.ZAxis;
                    h.Layer = Layer;
                    h.Associative = false;
                    // The scale is set before SetHatchPattern because the pattern's lines are
                    // built at the scale in force when the pattern is set. A zero or negative band
                    // scale falls back to 1.
                    h.PatternScale = b.PatternScale > 0 ? b.PatternScale : 1;

                    bool patternSet = false;
                    // Runs before either lookup so that a job's own pattern can be reached by the
                    // custom lookup below.
                    LandscapeSuite.Core.JobPatternReach.Ensure(b.Pattern);
                    // The predefined lookup is tried first, and only a failure there falls through
                    // to the custom lookup.
                    try { h.SetHatchPattern(HatchPatternType.PreDefined, b.Pattern); patternSet = true; } catch { }
                    if (!patternSet)
                    {
                        try { h.SetHatchPattern(HatchPatternType.CustomDefined, b.Pattern); patternSet = true; }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // The hatch is already in model space, so a pattern that is found by
                            // neither lookup must erase it, or an empty hatch would stay in the
                            // drawing.
                            try { if (!h.IsErased) h.Erase(); } catch { }
                            BuildUpHealth.HatchNotFound(b.Pattern);
                            if (_notFound != null) _notFound.Add(new KeyValuePair<string, string>(BandName(b, outline), b.Pattern));
                            // Cleared so that the outer catch does not try to erase the same hatch
                            // a second time.
                            h = null;
                        }
                    }

                    if (patternSet)
                    {
                        BuildUpHealth.HatchFound(b.Pattern);
                        // Set again after the pattern is in place, and the angle is converted from
                        // degrees to radians. For example, 45° becomes about 0.785.
                        h.PatternScale = b.PatternScale > 0 ? b.PatternScale : 1;
                        h.PatternAngle = b.AngleDeg * Math.PI / 180.0;
                        // The loop is appended only after the pattern is set, and it is evaluated
                        // once with that scale and angle.
                        h.AppendLoop(HatchLoopTypes.External, pts, bulge);
                        h.EvaluateHatch(false);
                        n++;
                    }
                }
                catch (System.Exception ex)
                {
                    Fault.Note("BuildUpSectionDraw — the section hatch " + b.Pattern + " was not drawn; the band is drawn plain", ex);
                    try { if (h != null && !h.IsErased) h.Erase(); } catch { }
                }
            }
            if (outline)
            {   // the band's rectangle from its four corner points
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                // Only the first four points are used, and the Closed flag supplies the fifth
                // edge.
                for (int k = 0; k < 4; k++) pl.AddVertexAt(k, pts[k], 0, 0, 0);
                pl.Closed = true;
                pl.Layer = Layer;
                ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true); n++;
                if (_made != null) _made.Add(pl.ObjectId);
            }
            return n;
        }

        /// The band named when its hatch would not take: the layer's own name,
        /// "A layer" where the row named nothing, and "The ground" for the
        /// band drawn without an outline.
        private static string BandName(Sections.Band b, bool outline)
        {
            // A missing band or layer row falls back to a generic name, chosen by whether the band
            // is outlined.
            if (b == null || b.Layer == null) return outline ? "A layer" : "The ground";
            string n = string.IsNullOrWhiteSpace(b.Layer.Name) ? null : b.Layer.Name.Trim();
            // An item band is always named "Layer 1", with the row's trimmed name in brackets when
            // it has one.
            return (b.Layer.IsItem ? "Layer 1" + (n != null ? " (" + n + ")" : "") : (n ?? "A layer"));
        }

        /// <summary>A linetype's name, loaded from the standard .lin files when the drawing does not have it;
        /// null for Continuous or one that cannot be loaded (so the polyline keeps its own linetype).</summary>
        private static string Linetype(Database db, Transaction tr, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                // A linetype the drawing already has is used as it stands, with no reload.
                if (((Autodesk.AutoCAD.DatabaseServices.LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(name)) return name;
                foreach (string lin in new[] { "acadiso.lin", "acad.lin" })
                {
                    // acadiso.lin is tried before acad.lin, so its definition is the one that
                    // loads first. A failed load just moves on to the next file.
                    try { db.LoadLineTypeFile(name, lin); } catch { }
                    if (((Autodesk.AutoCAD.DatabaseServices.LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(name)) return name;
                }
            }
            catch (System.Exception ex) { Fault.Note("BuildUpSectionDraw — the membrane's linetype " + name + " was not loaded; drawn continuous", ex); }
            return null;
        }

        private static Line Seg(Database db, Point3d a, Point3d b)
        {
            var l = new Line(a, b);
            l.SetDatabaseDefaults(db);
            l.Layer = Layer;
            return l;
        }

        private static DBText Text(Database db, ObjectId style, string s, Point3d at, double h, double rot)
        {
            var t = new DBText();
            t.SetDatabaseDefaults(db);
            if (!style.IsNull) t.TextStyleId = style;
            t.TextString = s ?? ""; t.Height = h; t.Rotation = rot; t.Position = at;
            t.Layer = Layer;
            return t;
        }

        /// <summary>
        /// Adds a piece to model space and to the current draw's list; with a <paramref name="record"/>,
        /// also writes it as xdata under <see cref="AppName"/>, registering the app when needed.
        /// </summary>
        private static void Add(Transaction tr, BlockTableRecord ms, Entity e, string record = null)
        {
            ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
            if (_made != null) _made.Add(e.ObjectId);   // so Draw can turn the whole strip once it is built
            if (record == null) return;
            try
            {
                Database db = e.Database;
                var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!rat.Has(AppName))
                {
                    // The table is upgraded for writing only when the app must be registered,
                    // because xdata under an unregistered app name is refused.
                    rat.UpgradeOpen();
                    var app = new RegAppTableRecord(); app.Name = AppName; rat.Add(app); tr.AddNewlyCreatedDBObject(app, true);
                }
                // Group 1001 names the app and group 1000 carries the record string. Setting XData
                // replaces this app's data on the entity.
                e.XData = new ResultBuffer(new TypedValue(1001, AppName), new TypedValue(1000, record));
            }
            catch (System.Exception ex) { Fault.Note("BuildUpSectionDraw — the strip's record was not written", ex); }
        }
    }
}
