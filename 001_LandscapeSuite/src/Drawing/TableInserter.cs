/*
 * Builds native AutoCAD Table entities from a schedule sheet inside the caller's transaction, and
 * reads back what a drawn table carries. Draw sends board sheets to DrawBoard; for any other sheet
 * it runs Populate, then GenerateLayout, then MergeRows, in that order. Populate fills each
 * picture cell through PutPicture, which tries a chain of block builders: SC2 swatches, true-tile
 * fields, furniture sizes, library symbols, catalogue hatches, overlay hatches and raster images.
 * Each builder caches its block definition under a name built from its inputs, and most draw in a
 * scratch preview database that Database.Insert copies into the drawing. Stamp writes the table's
 * identity as XData and its image as an Xrecord, and ReadStamp and ReadImage read them back.
 * Printed sizes are worked in paper mm and multiplied once by UnitsPerPaperMm.
 */
using System.IO;

using System.Globalization;

using System;

using System.Collections.Generic;

using static LandscapeSuite.Core.ScheduleBuilder;

using Autodesk.AutoCAD.Runtime;

using ACDB = Autodesk.AutoCAD.DatabaseServices;

using Colors = Autodesk.AutoCAD.Colors;

using Geometry = Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Colors;

using TRules = LandscapeSuite.Core.Tables.TableRules;
using TAlign = LandscapeSuite.Core.Tables.CellAlign;
using TImg = LandscapeSuite.Core.Tables.TableImage;

namespace LandscapeSuite.Drawing {
  /// <summary>Builds a native AutoCAD Table from a schedule sheet: title, header, rows, an optional
  /// total, and picture cells drawn as blocks (symbols, swatches, photos) sized in printed mm.</summary>
  public static class TableInserter {
    /// <summary>
    /// The registered-application name under which Stamp writes the table's XData; Stamp adds it to
    /// the RegApp table when it is missing, and ReadStamp reads only XData filed under it.
    /// </summary>
    public const string AppName = "LS_SCHEDULE";

    /// <summary>
    /// Stamped as a string of its own on board tables; ReadStamp matches this mark and the other
    /// bare marks without regard to case.
    /// </summary>
    const string BoardMark = "BOARD";

    /// <summary>
    /// Prefix of the board's page string, followed by "page/pages" in invariant digits, for example
    /// "PAGE=2/5".
    /// </summary>
    const string PageMark = "PAGE=";

    /// <summary>The extension-dictionary key under which a table keeps its image.</summary>
    public const string ImageKey = "LS_TABLE_IMAGE";

    /// <summary>
    /// EnsureTextStyle creates the text style under this name, ScheduleStyle puts it on every row
    /// type, and ShxFontOf reads its font file back.
    /// </summary>
    public const string TextStyleName = "LS-2.5";

    /// <summary>
    /// The fraction of the target height that a picture takes when it is not in fill mode. A
    /// 10-unit target gives an 8.5-unit picture, and photo column widths apply the same factor.
    /// </summary>
    const double Inset = 0.85;

    /// <summary>
    /// The face name used for bold and botanical MText runs, and the font given to a newly created
    /// LS-2.5 style.
    /// </summary>
    const string TableFont = "Arial";

    /// <summary>
    /// Splits on '/' and parses up to two invariant integers. "3/7" sets Page 3 and Pages 7, and
    /// "3" sets Page alone. A part that does not parse leaves its field as it was, which is 0 on a
    /// fresh Stamped, and null input counts as "".
    /// </summary>
    static void ReadPage(string v, Stamped s) {
      string[] kb = (v ?? "").Split('/');
      int k;
      if (kb.Length > 0 && int.TryParse(kb[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out k)) s.Page = k;
      if (kb.Length > 1 && int.TryParse(kb[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out k)) s.Pages = k;
    }

    /// <summary>
    /// The first element of the cache key for true-tile field swatches in Sc2Swatch, so those names
    /// stay apart from strip, steps and ramp keys.
    /// </summary>
    const string FieldKeyWord = "fld2";

    const string LegendMark = "LEGEND";

    const string JobMark = "WHOLEJOB";

    const string SheetMark = "SHEET";

    /// <summary>
    /// The first column-list chunk starts with COLS= and every later chunk with COLS+=; ReadStamp
    /// appends the chunks in the order it reads them.
    /// </summary>
    const string ColsMark = "COLS=";

    const string ColsMore = "COLS+=";

    /// <summary>
    /// Followed by the output of TableLook.Stamp(); ReadStamp hands the rest of the string to
    /// TableLook.Parse.
    /// </summary>
    const string LookMark = "LOOK=";

    const string ByMark = "BY=";

    const string AtMark = "AT=";

    /// <summary>
    /// Serialises appends from TLog within this process, so lines written by concurrent callers do
    /// not interleave.
    /// </summary>
    static readonly object _logLock = new object();

    /// <summary>
    /// Board layout: three equal columns, row 0 the title, and each sheet row drawn as one tile at
    /// the grid position TileAt gives, with an optional picture row above its text lines. The steps
    /// follow the same order as Draw: append, style, size, fill, widths, heights, alignment,
    /// GenerateLayout, and then border hiding. Draw calls this with areaW and areaH of 0.
    /// </summary>
    public static Autodesk.AutoCAD.DatabaseServices.Table DrawBoard(LandscapeSuite.Core.Tables.TableSheet sheet, ACDB.Database db, ACDB.Transaction tr, ACDB.BlockTableRecord space, ACDB.ObjectId layer, double areaW, double areaH) {
      var g = LandscapeSuite.Core.Tables.TableBoard.GridFor(sheet, areaW, areaH);
      double k = UnitsPerPaperMm(db, tr, space);
      var t = new ACDB.Table { Position = Geometry.Point3d.Origin };
      if (!layer.IsNull) t.LayerId = layer;
      TLog("=== DRAW BOARD " + sheet.Title + " · " + g.Tiles + " tiles · " + g.Lines + " lines · pic " + g.Pic + " ===");
      // The table joins the space and the transaction before it is styled or filled, the same
      // order Draw uses.
      space.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
      double th = g.TextMm * k; // paper mm → units
      t.TableStyle = ScheduleStyle(db, tr, th, sheet.HMarginMm * k, sheet.VMarginMm * k);
      // The column count is fixed at 3 here; the tile loop, the width loop and the alignment loop
      // all assume exactly three columns.
      t.SetSize(g.Rows, 3);
      t.Cells[0, 0].TextString = TRules.ToMText(sheet.Title);
      // cImg is the picture column's index among the sheet's columns, and a negative value means
      // no picture. The checks below treat it that way. others lists the column indices that
      // become text lines, in line order.
      int cImg = LandscapeSuite.Core.Tables.TableBoard.PictureCol(sheet.Cols);
      var others = LandscapeSuite.Core.Tables.TableBoard.LineCols(sheet.Cols);
      // Opened for write because the picture builders add block definitions to the block table.
      var bt = (ACDB.BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
      // PutPicture reads imgAspect[c] with c being the tile's board column, so every board column
      // crops photos at a fixed 4:3 instead of the median aspect Populate takes from PhotoAspect.
      var aspects = new[] { 1.3333333333333333, 1.3333333333333333, 1.3333333333333333 }; // a photo's crop aspect (4:3), per column
      // Bounded by both the grid's tile count and the sheet's rows. Rows beyond g.Tiles are not
      // drawn, and when there are fewer rows than tiles the extra tiles stay empty.
      for (int s = 0; s < g.Tiles && s < sheet.Rows.Count; s++) {
        var row = sheet.Rows[s];
        int tr0, tc0;
        LandscapeSuite.Core.Tables.TableBoard.TileAt(s, out tr0, out tc0);
        // A picture is drawn only when the grid has a picture row and the sheet row has a cell in
        // the picture column. A failure is logged, and the tile keeps its text lines.
        if (g.Pic == 1 && cImg >= 0 && cImg < row.Cells.Count && row.Cells[cImg] != null) {
          // The placed list and the three-slot width array are thrown away after the call, and
          // symFill is false. Board pictures are therefore never grown afterwards the way Populate
          // grows fill symbols.
          try { PutPicture(t, LandscapeSuite.Core.Tables.TableBoard.PicRow(g, tr0), tc0, sheet.Cols[cImg], row.Cells[cImg], db, bt, tr, g.PicH * k, false, new List<PlacedSym>(), new double[3], aspects, sheet, k); }
          catch (System.Exception exi) { TLog("board picture r" + s + " EX " + exi.Message); }
        }
        // Each text column lands on its own line row inside the tile. The first line is bold when
        // it has text, and a missing text reads as "".
        for (int li = 0; li < others.Count; li++) {
          int col = others[li];
          string txt = col < row.Texts.Count ? (row.Texts[col] ?? "") : "";
          t.Cells[LandscapeSuite.Core.Tables.TableBoard.LineRow(g, tr0, li), tc0].TextString = li == 0 && txt.Length > 0 ? LandscapeSuite.Core.Tables.TableFace.BoldMText(txt, TableFont) : TRules.ToMText(txt);
        }
      }
      for (int c = 0; c < 3; c++) t.Columns[c].Width = g.ColW * k;
      // Row heights sit in one try block: the title row, then for each tile row its picture row
      // (when the grid has one) and every line row. A failure part way is logged and leaves the
      // later rows at their current height.
      try {
        t.Rows[0].Height = g.TitleH * k;
        for (int x = 0; x < g.TileRows; x++) {
          if (g.Pic == 1) t.Rows[LandscapeSuite.Core.Tables.TableBoard.PicRow(g, x)].Height = g.PicH * k;
          for (int y = 0; y < g.Lines; y++) t.Rows[LandscapeSuite.Core.Tables.TableBoard.LineRow(g, x, y)].Height = g.LineH * k;
        }
      } catch (System.Exception exr) { TLog("board rows EX " + exr.Message); }
      // The title is set left, picture rows are centred and text lines are set left. A cell that
      // refuses its alignment is skipped.
      for (int i = 0; i < t.Rows.Count; i++)
        for (int c = 0; c < 3; c++)
          try { t.Cells[i, c].Alignment = i == 0 ? CellAlignment.MiddleLeft : g.Pic == 1 && IsPicRow(g, i) ? CellAlignment.MiddleCenter : CellAlignment.MiddleLeft; } catch { }
      t.GenerateLayout();
      // A tile reads as one block: the borders between its picture row and its text lines are hidden.
      for (int tile = 0; tile < g.TileRows; tile++) {
        // top is the tile's picture row when the grid has one, otherwise its first line row. For
        // each row after top down to bot, that row's top border and the row above's bottom border
        // are hidden. With a picture and 3 lines, three inner boundaries disappear.
        int top = g.Pic == 1 ? LandscapeSuite.Core.Tables.TableBoard.PicRow(g, tile) : LandscapeSuite.Core.Tables.TableBoard.LineRow(g, tile, 0);
        int bot = LandscapeSuite.Core.Tables.TableBoard.LineRow(g, tile, g.Lines - 1);
        for (int ro = top + 1; ro <= bot; ro++) for (int c = 0; c < 3; c++)
          try { t.Cells[ro, c].Borders.Top.IsVisible = false; t.Cells[ro - 1, c].Borders.Bottom.IsVisible = false; }
        catch (System.Exception exb) { TLog("board border r" + ro + " EX " + exb.Message); }
      }
      TLog("board: DRAW OK");
      return t;
    }

    /// <summary>
    /// A linear scan over every tile row. The alignment loop calls it for each cell whose row is
    /// not the title, and only when the grid has pictures.
    /// </summary>
    static bool IsPicRow(LandscapeSuite.Core.Tables.TableBoard.Grid g, int r) {
      for (int t = 0; t < g.TileRows; t++) if (LandscapeSuite.Core.Tables.TableBoard.PicRow(g, t) == r) return true;
      return false;
    }

    /// <summary>
    /// Resolved on each access through ThisPc.Log, so the folder is created by TLog rather than
    /// here.
    /// </summary>
    static string TableLogPath { get { return LandscapeSuite.Core.ThisPc.Log("table.log"); } }

    /// <summary>
    /// Appends one line stamped HH:mm:ss.fff, with no date, creating the folder first. The file is
    /// opened with FileShare.ReadWrite so another open handle does not block the append. Every IO
    /// failure is swallowed, so logging never throws into the drawing code.
    /// </summary>
    internal static void TLog(string msg) {
      try {
        lock (_logLock) {
          Directory.CreateDirectory(Path.GetDirectoryName(TableLogPath));
          using (var fs = new FileStream(TableLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
          using (var sw = new StreamWriter(fs)) { sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + msg); sw.Flush(); }
        }
      } catch { }
    }

    // Per-cell trace lines reach the table log only when this is set.
    internal static bool VerboseLog;

    /// <summary>
    /// Per-cell steps from SetBlockCell and EnsureImageBlock are dropped here unless VerboseLog is
    /// set.
    /// </summary>
    internal static void TLogCell(string msg) { if (VerboseLog) TLog(msg); }

    // Timings of the last Draw, telemetry only; each Draw overwrites them.
    internal static long LastPopulateMs;

    /// <summary>
    /// Summed over every PutPicture call in Populate. Draw resets it to 0 first; DrawBoard neither
    /// resets nor adds to it.
    /// </summary>
    internal static long LastPictureMs;

    internal static long LastLayoutMs;

    internal static long LastMergeMs;

    /// <summary>
    /// Counts PutPicture calls in the last Draw, including calls that drew nothing and fell back to
    /// text.
    /// </summary>
    internal static int LastPictures;

    /// <summary>Drawing units per PRINTED mm for the given space — the one number that turns a
    /// printed size in mm into drawing units.</summary>
    public static double UnitsPerPaperMm(ACDB.Database db, ACDB.Transaction tr, ACDB.BlockTableRecord space) {
      try {
        // A layout is drawn in its own paper units: inches or mm.
        if (space != null && space.IsLayout && space.Id != ACDB.SymbolUtilityServices.GetBlockModelSpaceId(db)) {
          var lay = tr.GetObject(space.LayoutId, OpenMode.ForRead) as ACDB.Layout;
          return lay != null && lay.PlotPaperUnits == ACDB.PlotPaperUnit.Inches ? 1.0 / 25.4 : 1.0;
        }
      } catch (System.Exception lsExE) { LandscapeSuite.Core.Fault.Note("TableInserter.UnitsPerPaperMm — read as model space", lsExE); }
      double f;
      try { f = LandscapeSuite.Core.Ink.FactorOf(db); } catch { f = 0; }
      // A factor that is NaN, zero or negative, or a call that threw, falls back to 1.0 unit per
      // mm.
      return double.IsNaN(f) || f <= 1e-12 ? 1.0 : f;
    }

    /// <summary>The layout's current plot style sheet; "" when there is none.</summary>
    public static string CtbOf(ACDB.Transaction tr, ACDB.BlockTableRecord space) {
      try {
        if (space == null) return "";
        var lay = tr.GetObject(space.LayoutId, OpenMode.ForRead) as ACDB.Layout;
        return lay != null ? (lay.CurrentStyleSheet ?? "") : "";
      } catch { return ""; }
    }

    /// <summary>The space a table goes into: "Model" or "Layout &lt;name&gt;".</summary>
    public static string SpaceName(ACDB.Transaction tr, ACDB.BlockTableRecord space) {
      try {
        if (space == null) return "Model";
        if (!space.IsLayout) return space.Name;
        var lay = tr.GetObject(space.LayoutId, OpenMode.ForRead) as ACDB.Layout;
        return lay == null ? "Model" : (string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase) ? "Model" : "Layout " + lay.LayoutName);
      } catch { return "Model"; }
    }

    /// <summary>Build and draw one table in the given space, on the given layer.</summary>
    public static Autodesk.AutoCAD.DatabaseServices.Table Draw(LandscapeSuite.Core.Tables.TableSheet sheet, ACDB.Database db, ACDB.Transaction tr, ACDB.BlockTableRecord space, ACDB.ObjectId layer) {
      if (sheet != null && sheet.As == LandscapeSuite.Core.Tables.TableAs.Board) return DrawBoard(sheet, db, tr, space, layer, 0, 0);
      var t = new ACDB.Table();
      t.Position = Geometry.Point3d.Origin;
      if (!layer.IsNull) t.LayerId = layer;
      // Sizes are worked in PAPER mm and converted to drawing units once, at the point of use.
      TLog("=== DRAW " + sheet.Title + " · " + sheet.Rows.Count + " rows · " + sheet.Cols.Count + " cols · th=" + sheet.Th + " mm on paper ===");
      space.AppendEntity(t);
      tr.AddNewlyCreatedDBObject(t, true);
      // Populate adds to these picture counters without resetting them, so they start from zero
      // here for each Draw.
      LastPictureMs = 0L; LastPictures = 0;
      var swPop = System.Diagnostics.Stopwatch.StartNew();
      // The conversion factor is read once for the target space, and every printed size inside
      // Populate is multiplied by it.
      Populate(t, sheet, db, tr, UnitsPerPaperMm(db, tr, space));
      LastPopulateMs = swPop.ElapsedMilliseconds;
      TLog("GenerateLayout: begin");
      var swLay = System.Diagnostics.Stopwatch.StartNew();
      t.GenerateLayout();
      LastLayoutMs = swLay.ElapsedMilliseconds;
      TLog("GenerateLayout: done");
      var swMrg = System.Diagnostics.Stopwatch.StartNew();
      MergeRows(t, sheet);
      LastMergeMs = swMrg.ElapsedMilliseconds;
      TLog("merge rows: done — DRAW OK");
      return t;
    }

    /// <summary>A drawn table's footprint in model units (summed column widths, summed row heights).</summary>
    public static void SizeOf(ACDB.Table t, out double w, out double h) {
      w = 0; h = 0;
      try {
        for (int c = 0; c < t.Columns.Count; c++) w += t.Columns[c].Width;
        for (int r = 0; r < t.Rows.Count; r++) h += t.Rows[r].Height;
      } catch { }
    }

    /// <summary>Transform a freshly drawn table so its own basis matches the replaced one — insertion
    /// point, outward direction (along the wall) and outward normal — so a re-draw in place keeps the
    /// table on the same wall, reading the same way out, instead of jumping to its own build corner.</summary>
    public static void ReorientLike(ACDB.Table t, Point3d pos, Vector3d dir, Vector3d nrm) {
      // Maps the world axes at pos onto (dir, nrm × dir, nrm), which is a rotation about pos. A
      // near-zero dir becomes X and a near-zero nrm becomes Z. With dir along Y and nrm along Z,
      // the table's Y becomes -X, a quarter turn anticlockwise. A dir parallel to nrm leaves the
      // table untouched, and the identity transform is skipped.
      try {
        dir = dir.Length < 1e-9 ? Vector3d.XAxis : dir.GetNormal();
        nrm = nrm.Length < 1e-9 ? Vector3d.ZAxis : nrm.GetNormal();
        var bix = nrm.CrossProduct(dir);
        if (bix.Length < 1e-9) return;
        var m = Matrix3d.AlignCoordinateSystem(pos, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
          pos, dir, bix.GetNormal(), nrm);
        if (!m.IsEqualTo(Matrix3d.Identity)) t.TransformBy(m);
      } catch { }
    }

    /// <summary>
    /// Left gives MiddleLeft, Right gives MiddleRight, and every other value is centred.
    /// </summary>
    static CellAlignment AlignOf(TAlign a) { return a == TAlign.Left ? CellAlignment.MiddleLeft : a == TAlign.Right ? CellAlignment.MiddleRight : CellAlignment.MiddleCenter; }

    // k = model units per PAPER mm: every printed size (text, margins, pictures) converts once, here.
    static void Populate(ACDB.Table t, LandscapeSuite.Core.Tables.TableSheet sheet, ACDB.Database db, ACDB.Transaction tr, double k) {
      double th = sheet.Th * k, imgSize = sheet.PictureMm * k;
      // At least one column, so SetSize and the per-column arrays stay valid for a sheet with no
      // columns. The loops below still run over cols.Count.
      var cols = sheet.Cols; int ncols = Math.Max(1, cols.Count);
      double hMargin = sheet.HMarginMm * k, vMargin = sheet.VMarginMm * k;
      // fill: a picture fills a row of the sheet's own height, with no cell margins.
      double rowMin = sheet.RowMm * k;
      bool fill = sheet.Look != null && sheet.Look.Fit == LandscapeSuite.Core.Tables.PictureFit.Fill;
      // In fill mode a picture's target is the full row height; otherwise it is the sheet's
      // picture size.
      double imgSz = fill ? rowMin : imgSize;
      // SC2: every picture is a swatch scaled to the printed frame height.
      bool sc2 = sheet.Sc2;
      double frameSz = sc2 ? sheet.FrameHeightMm * k : 0.0;
      // On an SC2 sheet the frame height replaces the picture target, whether or not fill is set.
      if (sc2) imgSz = frameSz;
      // Raised only through PutBlock from SetBlockCell's return value, which is non-zero only in
      // fill mode.
      var symW = new double[ncols]; // the widest symbol cell per column (model units)
      var placedSyms = new List<PlacedSym>();
      TLog("populate: k=" + k.ToString("0.#####", CultureInfo.InvariantCulture) + " th=" + th.ToString("0.###", CultureInfo.InvariantCulture) + " imgSize=" + imgSize.ToString("0.###", CultureInfo.InvariantCulture) + " fit=" + (fill ? "fill" : "margin"));
      // ScheduleStyle reuses a style with the same text height and margins. In fill mode the
      // margins are zero, so pictures meet the cell edges.
      t.TableStyle = ScheduleStyle(db, tr, th, fill ? 0 : hMargin, fill ? 0 : vMargin);

      int extra = sheet.HasTotal ? 1 : 0;
      // For example, 10 sheet rows with a total give 13 table rows. Section rows count as rows
      // too.
      int rows = 2 /*title + header*/ + sheet.Rows.Count + extra;
      TLog("populate: SetSize " + rows + "x" + ncols);
      t.SetSize(rows, ncols);
      t.Cells[0, 0].TextString = TRules.ToMText(sheet.Title);
      // Headers are written for the declared columns only; with no columns, row 1 stays empty.
      for (int c = 0; c < cols.Count; c++) t.Cells[1, c].TextString = TRules.ToMText(cols[c].Header);

      var bt = (ACDB.BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
      // photo columns: one median aspect per column over its rows, so one
      // column crops every picture alike
      var photoAsp = new double[ncols];
      // Only photo columns get an aspect; other columns stay 0, and the width step below tests for
      // a positive value.
      for (int c = 0; c < cols.Count; c++)
        if (cols[c].Kind == LandscapeSuite.Core.ScheduleBuilder.CellKind.Photo)
          photoAsp[c] = PhotoAspect(sheet, c);
      TLog("populate: cell loop begin");
      // r walks the sheet rows one to one from row 2, so after the loop it points at the total row
      // when there is one.
      int r = 2;
      foreach (var sr in sheet.Rows) {
        // A section row writes column 0 only and skips every picture; MergeRows later spans it
        // across all columns.
        if (sr.Section) {
          // a section row: its name, bold on an SC2 sheet
          t.Cells[r, 0].TextString = sc2 ? LandscapeSuite.Core.Tables.TableFace.BoldMText(sr.SectionName, TableFont) : TRules.ToMText(sr.SectionName); r++; continue; }
        for (int c = 0; c < cols.Count; c++) {
          var col = cols[c];
          var cell = c < sr.Cells.Count ? sr.Cells[c] : null;
          // A picture cell takes its picture; when none could be drawn it falls back to its text.
          if (col.IsPicture && cell != null) {
            var swPic = System.Diagnostics.Stopwatch.StartNew();
            // When PutPicture returns false, the loop goes on to write the cell's text instead, so
            // no picture cell is left blank when it has text.
            bool ok = PutPicture(t, r, c, col, cell, db, bt, tr, imgSz, fill, placedSyms, symW, photoAsp, sheet, k);
            LastPictureMs += swPic.ElapsedMilliseconds; LastPictures++;
            if (ok) continue;
          }
          // A column beyond the row's texts, or a null text, writes an empty string.
          string txt = c < sr.Texts.Count ? (sr.Texts[c] ?? "") : "";
          // An omitted row is struck through; SC2 botanical names get their own face.
          t.Cells[r, c].TextString = sr.Omitted ? TRules.StruckMText(txt)
            : sc2 && col.Botanical && !sr.Sub ? LandscapeSuite.Core.Tables.TableFace.BotanicalMText(txt, TableFont)
            : TRules.ToMText(txt);
        }
        r++;
      }
      if (sheet.HasTotal) {
        var total = sheet.TotalCells();
        // Writes up to the smaller of the column count and the total's cell count.
        for (int c = 0; c < cols.Count && c < total.Count; c++) t.Cells[r, c].TextString = TRules.ToMText(total[c]);
      }
      // fill: when a column's longest text is wider than its symbols, the rows grow by the
      // ratio that brings it inside, and the symbols scale with their rows.
      if (fill && placedSyms.Count > 0 && !sc2) {
        double grow = 1.0;
        for (int c = 0; c < cols.Count; c++) {
          if (symW[c] <= 0 || !cols[c].IsPicture) continue;
          double need = sheet.MaxLen(c) * th * 0.9 + th; // the column's text width
          if (need > symW[c]) grow = Math.Max(grow, need / symW[c]);
        }
        if (grow > 1.0) {
          rowMin *= grow;
          for (int c = 0; c < cols.Count; c++) symW[c] *= grow;
          foreach (var ph in placedSyms) try {
            var cell = t.Cells[ph.R, ph.C];
            if (cell.Contents.Count > 0) cell.Contents[0].Scale = rowMin / ph.H;
          } catch { }
          TLog("sizing: symbol header-fit grew rows by " + grow.ToString("0.###", CultureInfo.InvariantCulture));
        }
      }
      TLog("sizing: begin (" + t.Rows.Count + " rows)");
      // Text columns take their text width. SC2 picture columns take the picture width, and fill
      // columns take their widest symbol. Photo columns take the cropped picture width plus two
      // margins, at least the text width and at most 120 × th. With imgSize 20, aspect 1.5 and
      // hMargin 1 that is 25.5 + 2 = 27.5. Any other picture column does the same with imgSize.
      for (int c = 0; c < cols.Count; c++) {
        double want = sheet.TextWidthMm(c) * k;
        if (!cols[c].IsPicture) t.Columns[c].Width = want;
        else if (sc2) t.Columns[c].Width = sheet.PictureWidthMm(c, 0) * k; // the column IS its swatch
        // fill: the column is its widest symbol
        else if (fill && symW[c] > 0) t.Columns[c].Width = symW[c];
        else if (cols[c].Kind == LandscapeSuite.Core.ScheduleBuilder.CellKind.Photo && photoAsp[c] > 0)
        { double pw = imgSize * Inset * photoAsp[c]; t.Columns[c].Width = Math.Min(Math.Max(pw + 2 * hMargin, want), th * 120.0); }
        else t.Columns[c].Width = Math.Min(Math.Max(imgSize + 2 * hMargin, want), th * 120.0);
      }
      // SC2 heights come from the sheet for the title, the header, each body row and the total.
      // One failure is logged and leaves the later rows at their current heights.
      if (sc2) {
        try {
          t.Rows[0].Height = sheet.TitleRowMm * k;          // banner: its own strip
          t.Rows[1].Height = sheet.HeaderRowMm * k;          // header: its own strip
          for (int i = 0; i < sheet.Rows.Count; i++)         // framed rows, one exhibit height
            t.Rows[i + 2].Height = sheet.RowHeightMm(sheet.Rows[i]) * k;
          if (sheet.HasTotal) t.Rows[t.Rows.Count - 1].Height = sheet.TotalRowMm() * k;
        }
        catch (System.Exception ex4) { TLog("sizing: rows EX " + ex4.Message); }
      } else {
        // Every row, title and header included, takes rowMin, which is already grown when fill
        // enlarged it; the total row then gets at least its own height.
        foreach (ACDB.Row rw in t.Rows) rw.Height = rowMin;
        // the total row is never lower than its own height
        if (sheet.HasTotal) try { t.Rows[t.Rows.Count - 1].Height = Math.Max(rowMin, sheet.TotalRowMm() * k); } catch { }
      }
      // Title and header are centred, and section rows are set left. In the total row the quantity
      // and plants columns are centred and the rest set right. Body cells follow their column's
      // alignment. A cell that refuses its alignment is skipped.
      for (int i = 0; i < t.Rows.Count; i++) for (int c = 0; c < cols.Count; c++) {
          CellAlignment al = i < 2 ? CellAlignment.MiddleCenter : (i - 2 < sheet.Rows.Count && sheet.Rows[i - 2].Section) ? CellAlignment.MiddleLeft
            : sheet.HasTotal && i == t.Rows.Count - 1 ? (c == sheet.QtyCol || c == sheet.PlantsCol ? CellAlignment.MiddleCenter : CellAlignment.MiddleRight) : AlignOf(cols[c].Align);
          try { t.Cells[i, c].Alignment = al; } catch { }
        }
      TLog("sizing: done");
    }

    /// <summary>The median aspect of a photo column's pictures, held between 2:3 and 2:1; 1 when none.</summary>
    public static double PhotoAspect(LandscapeSuite.Core.Tables.TableSheet sheet, int c) {
      var found = new List<double>();
      foreach (var row in sheet.Rows) {
        if (row.Section || c >= row.Cells.Count) continue;
        var cell = row.Cells[c];
        if (cell == null || string.IsNullOrEmpty(cell.ImagePath)) continue;
        double asp = 0;
        try { asp = LandscapeSuite.Core.ImageCrop.AspectOf(cell.ImagePath); } catch { asp = 0; }
        if (asp > 0) found.Add(asp);
      }
      double med = 1.0;
      if (found.Count > 0) {
        found.Sort();
        int m = found.Count / 2;
        med = found.Count % 2 == 1 ? found[m] : 0.5 * (found[m - 1] + found[m]);
      }
      return Math.Min(2.0, Math.Max(0.667, med));
    }

    // One picture cell: an SC2 swatch first, then the symbol's own block (true tiles, a furniture
    // size, a library symbol, a hatch, an overlay) with its image as the fallback; a photo is
    // cropped to its column's aspect. False when nothing was drawn, so the cell takes its text.
    static bool PutPicture(ACDB.Table t, int r, int c, LandscapeSuite.Core.Tables.SheetCol col, LandscapeSuite.Core.ScheduleBuilder.Cell cell, ACDB.Database db, ACDB.BlockTable bt, ACDB.Transaction tr, double symTarget, bool symFill, List<PlacedSym> placedSyms, double[] symW, double[] imgAspect, LandscapeSuite.Core.Tables.TableSheet sheet = null, double k = 1.0) {
      bool sc2 = sheet != null && sheet.Sc2;
      double frameW = sc2 ? symTarget * LandscapeSuite.Core.Tables.TableSheet.FrameAspect(col.Kind) : 0.0;
      if (col.Kind == LandscapeSuite.Core.ScheduleBuilder.CellKind.Symbol && sc2 && Sc2Swatch(t, r, c, cell, db, bt, tr, symTarget, symFill, placedSyms, symW, sheet, frameW, k)) return true;
      if (col.Kind == LandscapeSuite.Core.ScheduleBuilder.CellKind.Symbol) {
        if (cell.TileSpec != null && PutBlock(t, r, c, EnsureTrueTileSwatchBlock(db, bt, tr, cell.TileSpec, cell.TileAngle), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
        // A furniture-size cell ends here: its size block, or else its image. It never reaches the
        // symbol, hatch or overlay sources below.
        if (!string.IsNullOrEmpty(cell.FurnSizeId)) {
          if (PutBlock(t, r, c, EnsureSizeBlock(db, tr, cell.FurnItemId, cell.FurnSizeId), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
          return !string.IsNullOrEmpty(cell.ImagePath) && PutBlock(t, r, c, EnsureImageBlock(db, bt, tr, cell.ImagePath), db, symTarget, symFill, placedSyms, symW, frameW);
        }
        // The four sources form an else-if chain, so only the first non-empty one is tried. A
        // library symbol that fails has no image fallback here.
        if (!string.IsNullOrEmpty(cell.SymbolSource)) {
          if (PutBlock(t, r, c, EnsureSymbolBlock(db, bt, tr, cell.SymbolSource), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
        } else if (!string.IsNullOrEmpty(cell.HatchSymbolId)) {
          var sym = LandscapeSuite.Data.Db.GetCategorySymbol(cell.HatchSymbolId);
          // k and symTarget go in as the paper factor and frame height, and no fill colours, so
          // the catalogue hatch can take its paper scale.
          if (sym != null && PutBlock(t, r, c, EnsureHatchSwatchBlock(db, bt, tr, sym, null, null, k, symTarget, frameW), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
          if (!string.IsNullOrEmpty(cell.ImagePath) && PutBlock(t, r, c, EnsureImageBlock(db, bt, tr, cell.ImagePath), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
        } else if (!string.IsNullOrEmpty(cell.OverlayBlockId)) {
          if (PutBlock(t, r, c, EnsureOverlaySwatchBlock(db, bt, tr, cell.OverlayBlockId, cell.OverlayVariantKey), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
          if (!string.IsNullOrEmpty(cell.ImagePath) && PutBlock(t, r, c, EnsureImageBlock(db, bt, tr, cell.ImagePath), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
        } else if (!string.IsNullOrEmpty(cell.ImagePath)) {
          if (PutBlock(t, r, c, EnsureImageBlock(db, bt, tr, cell.ImagePath), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
        }
        return false;
      }
      if (col.Kind == LandscapeSuite.Core.ScheduleBuilder.CellKind.Photo && !string.IsNullOrEmpty(cell.ImagePath)) {
        string cropped = LandscapeSuite.Core.ImageCrop.ToAspect(cell.ImagePath, sc2 ? 4.0 / 3.0 : imgAspect[c]);
        if (PutBlock(t, r, c, EnsureImageBlock(db, bt, tr, cropped), db, symTarget, symFill, placedSyms, symW, frameW)) return true;
      }
      return false;
    }

    // Sets a made block into its cell and keeps the column's widest symbol; false for no block.
    static bool PutBlock(ACDB.Table t, int r, int c, ACDB.ObjectId id, ACDB.Database db, double symTarget, bool symFill, List<PlacedSym> placedSyms, double[] symW, double frameW, double knownH = 0, double knownW = 0) {
      // A null id returns false without touching the cell. Otherwise the width SetBlockCell
      // reports, which is 0 unless in fill mode, raises the column's widest symbol.
      if (id.IsNull) return false;
      symW[c] = Math.Max(symW[c], SetBlockCell(t, r, c, id, db, symTarget, symFill, placedSyms, frameW, knownH, knownW));
      return true;
    }

    // SC2: a symbol cell drawn as a printed swatch - a strip, a flight of steps, a true-tile
    // field, a ramp, or the coloured hatch of an overlay or catalogue symbol. False leaves the
    // cell to its ordinary picture.
    static bool Sc2Swatch(ACDB.Table t, int r, int c, LandscapeSuite.Core.ScheduleBuilder.Cell cell, ACDB.Database db, ACDB.BlockTable bt, ACDB.Transaction tr, double symTarget, bool symFill, List<PlacedSym> placedSyms, double[] symW, LandscapeSuite.Core.Tables.TableSheet sheet, double frameW, double k = 1.0) {
      // SC2 swatch choices: a strip or a flight of steps from its unit sizes; a true-tile field
      // when the cell has both a spec and a tile look; a ramp arrow over a tread hatch; or a
      // catalogue or overlay hatch recoloured with the look's colour. Any exception is noted and
      // returns false, so PutPicture goes on to the cell's ordinary picture.
      try {
        // A sheet without a look uses a default TableLook, whose colour is the default value, so
        // the recoloured-hatch branch below does not apply.
        var look = sheet.Look ?? new LandscapeSuite.Core.Tables.TableLook();
        double picMm = sheet.PictureMm, frameMm = sheet.FrameHeightMm;
        var id = ACDB.ObjectId.Null;
        if (cell.Swatch == LandscapeSuite.Core.Tables.SwatchKind.Strip || cell.Swatch == LandscapeSuite.Core.Tables.SwatchKind.Steps) {
          LandscapeSuite.Core.Tables.SwatchGeom g; string key;
          if (cell.Swatch == LandscapeSuite.Core.Tables.SwatchKind.Strip) {
            // Laid soldier, a unit's length runs across the strip and its width along it. A 200 ×
            // 100 unit gives across 200 and along 100.
            double across = cell.Soldier ? cell.UnitL : cell.UnitW;
            double along = cell.Soldier ? cell.UnitW : cell.UnitL;
            g = LandscapeSuite.Core.Tables.SymbolSwatch.Strip(along, across, picMm, frameMm, cell.Colours, look.Colour);
            // The key holds every input that changes the drawing, so a changed unit, size, colour
            // or palette builds a new block rather than reusing one of a different look.
            key = LandscapeSuite.Core.Tables.SymbolSwatch.Key(new object[] { "strip", along, across, picMm, frameMm, LandscapeSuite.Core.Tables.TableFace.ColourWord(look.Colour), Cols(cell) });
          } else {
            g = LandscapeSuite.Core.Tables.SymbolSwatch.Steps(cell.GoingMm, cell.UnitL, cell.UnitW, picMm, frameMm, cell.Colours, look.Colour, cell.TileLook);
            key = LandscapeSuite.Core.Tables.SymbolSwatch.Key(new object[] { "steps", cell.GoingMm, cell.UnitL, cell.UnitW, picMm, frameMm, LandscapeSuite.Core.Tables.TableFace.ColourWord(look.Colour), Cols(cell) });
            // Steps with a true-tile look extend the key with the pattern name and its Drawn text
            // and are drawn as a plain geometry block. No tread hatch is tried for them.
            if (cell.TileLook != null && cell.TileLook.Spec != null)
              key = LandscapeSuite.Core.Tables.SymbolSwatch.Key(new object[] { "steps-tt", key, LandscapeSuite.Core.Lay.LayPattern.PatName(cell.TileLook.Spec), cell.TileLook.Spec.Drawn ?? "" });
            else {
              // Otherwise the treads are hatched with the cell's own pattern, with the 16 × 10
              // frame passed as the known size. If no hatch is found or no block is made, the code
              // falls through to the plain geometry block.
              string pat; double sc, ang;
              if (TreadHatch(cell, g.UnitsPerMm, frameMm, out pat, out sc, out ang)
                  && PutBlock(t, r, c, EnsureTreadHatchBlock(db, bt, LandscapeSuite.Core.Tables.SymbolSwatch.Key(new object[] { "steps-h", key, pat, sc, ang }), g, pat, sc, ang), db, symTarget, symFill, placedSyms, symW, frameW, 10.0, 16.0))
                return true;
            }
          }
          id = EnsureGeomBlock(db, bt, key, g);
        } else if (cell.TileSpec != null && cell.TileLook != null) {
          List<double[]> outlines;
          // The field geometry supplies both the artwork drawn under the hatch and the
          // units-per-mm scale given to the true-tile block.
          var field = LandscapeSuite.Core.SwatchPictures.FieldGeom(cell.TileLook, picMm, frameMm, cell.Colours, look.Colour, out outlines);
          // A ramp adds "ramp" to the key because EnsureTrueTileSwatchBlock does not put its mark
          // into the block name.
          string fieldKey = cell.Ramp
            ? LandscapeSuite.Core.Tables.SymbolSwatch.Key(new object[] { FieldKeyWord, picMm, frameMm, LandscapeSuite.Core.Tables.TableFace.ColourWord(look.Colour), Cols(cell), "ramp" })
            : LandscapeSuite.Core.Tables.SymbolSwatch.Key(new object[] { FieldKeyWord, picMm, frameMm, LandscapeSuite.Core.Tables.TableFace.ColourWord(look.Colour), Cols(cell) });
          id = EnsureTrueTileSwatchBlock(db, bt, tr, cell.TileSpec, cell.TileAngle, field.UnitsPerMm, field, fieldKey, cell.Ramp ? LandscapeSuite.Core.Tables.SymbolSwatch.RampArrow(frameMm) : null);
        } else if (cell.Ramp) {
          // Without tiles, a ramp is its arrow geometry with a frame and one tread covering the
          // whole 16 × 10 frame, so the tread hatch fills the frame. When no hatch is found, the
          // method returns false and the cell falls back to its ordinary picture.
          string pat; double sc, ang;
          var arrow = LandscapeSuite.Core.Tables.SymbolSwatch.RampArrow(frameMm);
          arrow.Frame = true;
          arrow.Treads.Add(new[] { 0.0, 0.0, 16.0, 10.0 });
          if (!TreadHatch(cell, 0.01, frameMm, out pat, out sc, out ang)) return false;
          id = EnsureTreadHatchBlock(db, bt, LandscapeSuite.Core.Tables.SymbolSwatch.Key(new object[] { "ramp-h", pat, sc, ang, frameMm }), arrow, pat, sc, ang);
        } else {
          // Needs a non-default look colour and at least one cell colour. A null fill from
          // HatchColours, or a cell with neither an overlay nor a hatch symbol, ends with no block
          // and false.
          if (look.Colour != default && cell.Colours != null && cell.Colours.Count > 0) {
            string fillHex, lineHex;
            LandscapeSuite.Core.Tables.SymbolSwatch.HatchColours(cell.Colours, look.Colour, out fillHex, out lineHex);
            if (fillHex == null) return false;
            if (!string.IsNullOrEmpty(cell.OverlayBlockId)) id = EnsureOverlaySwatchBlock(db, bt, tr, cell.OverlayBlockId, cell.OverlayVariantKey, fillHex, lineHex);
            else if (!string.IsNullOrEmpty(cell.HatchSymbolId)) {
              var sym = LandscapeSuite.Data.Db.GetCategorySymbol(cell.HatchSymbolId);
              if (sym != null) id = EnsureHatchSwatchBlock(db, bt, tr, sym, fillHex, lineHex, k, symTarget, frameW);
            }
            return PutBlock(t, r, c, id, db, symTarget, symFill, placedSyms, symW, frameW);
          }
          return false;
        }
        // The geometry, field and ramp blocks are all drawn on the 16 × 10 frame, which is passed
        // as the known size so they are not measured.
        return PutBlock(t, r, c, id, db, symTarget, symFill, placedSyms, symW, frameW, 10.0, 16.0);
      } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TableInserter — an SC2 swatch was not drawn (the cell's own picture stands)", ex); return false; }
    }

    // The hatch a tread wears: the overlay block's first hatch at the render scale, else the
    // catalogue symbol's hatch at its paper scale (its catalogue scale when it has none).
    static bool TreadHatch(LandscapeSuite.Core.ScheduleBuilder.Cell cell, double unitsPerMm, double frameHmm, out string pattern, out double scale, out double angleDeg) {
      pattern = null; scale = 1.0; angleDeg = 0.0;
      try {
        if (!string.IsNullOrEmpty(cell.OverlayBlockId)) {
          var hatches = LandscapeSuite.Data.Db.GetBlockHatches(cell.OverlayBlockId, cell.OverlayVariantKey);
          var first = hatches == null ? null : hatches.Find(x => x != null && x.Slot == 0 && !string.IsNullOrEmpty(x.Pattern));
          if (first != null) {
            pattern = first.Pattern;
            angleDeg = first.Angle;
            scale = (first.Scale > 0 ? first.Scale : 1.0) * LandscapeSuite.Core.ThumbnailService.HatchRenderMmPerUnit() * unitsPerMm;
            return scale > 1e-9;
          }
        }
        if (!string.IsNullOrEmpty(cell.HatchSymbolId)) {
          var sym = LandscapeSuite.Data.Db.GetCategorySymbol(cell.HatchSymbolId);
          if (sym != null && !string.IsNullOrEmpty(sym.HatchPattern)) {
            pattern = sym.HatchPattern;
            angleDeg = sym.HatchAngle;
            scale = PaperSwatchScale(sym.HatchPattern, PaperMmOf(sym), frameHmm > 0 ? 10.0 / frameHmm : 1.0);
            // The negated comparison also catches NaN, so a paper scale that is NaN falls back to
            // the catalogue scale as well.
            if (!(scale > 1e-9)) scale = sym.HatchScale;
            return scale > 1e-9;
          }
        }
      } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TableInserter — a tread's hatch was not read (the plain symbol stands)", ex); }
      return false;
    }

    // Each tread of a swatch outlined and hatched, then the swatch's own lines, labels and frame.
    static ACDB.ObjectId EnsureTreadHatchBlock(ACDB.Database db, ACDB.BlockTable bt, string key, LandscapeSuite.Core.Tables.SwatchGeom g, string pattern, double scale, double angleDeg) {
      string name = "LS_SW2_" + key;
      if (bt.Has(name)) return bt[name];
      try {
        LandscapeSuite.Core.HatchImporter.EnsureSupportPath();
        LandscapeSuite.Core.JobPatternReach.Ensure(pattern);
        using (var sw = LandscapeSuite.Core.ThumbnailService.NewPreviewDb()) {
          // The scratch database is made the working database and the UCS is forced to world while
          // entities are built; the finally block restores both even when building throws.
          bool added = false; var prevDb = ACDB.HostApplicationServices.WorkingDatabase;
          Autodesk.AutoCAD.ApplicationServices.Document pDoc; Geometry.Matrix3d pM;
          bool pSet = LandscapeSuite.Core.ThumbnailService.ForceWorldUcs(out pDoc, out pM);
          try {
            using (var st = sw.TransactionManager.StartTransaction()) {
              ACDB.HostApplicationServices.WorkingDatabase = sw;
              var sbt = (ACDB.BlockTable)st.GetObject(sw.BlockTableId, OpenMode.ForRead);
              var sms = (ACDB.BlockTableRecord)st.GetObject(sbt[ACDB.BlockTableRecord.ModelSpace], OpenMode.ForWrite);
              foreach (var tread in g.Treads) {
                var brd = new Polyline(4);
                brd.AddVertexAt(0, new Point2d(tread[0], tread[1]), 0, 0, 0); brd.AddVertexAt(1, new Point2d(tread[2], tread[1]), 0, 0, 0);
                brd.AddVertexAt(2, new Point2d(tread[2], tread[3]), 0, 0, 0); brd.AddVertexAt(3, new Point2d(tread[0], tread[3]), 0, 0, 0);
                brd.Closed = true;
                var area = sms.AppendEntity(brd); st.AddNewlyCreatedDBObject(brd, true);
                brd.Color = Black;
                var h = new Hatch();
                sms.AppendEntity(h); st.AddNewlyCreatedDBObject(h, true);
                h.SetDatabaseDefaults(sw);
                h.Color = Black;
                if (!HatchLook.SetPattern(h, null, pattern, scale, angleDeg * Math.PI / 180.0, false)) { h.Erase(); continue; }
                h.Associative = false;
                h.AppendLoop(HatchLoopTypes.Default, new ACDB.ObjectIdCollection(new[] { area }));
                h.EvaluateHatch(false);
                added = true;
              }
              DrawGeom(st, sms, sw, g, true);
              st.Commit();
            }
          } finally { try { ACDB.HostApplicationServices.WorkingDatabase = prevDb; } catch { } LandscapeSuite.Core.ThumbnailService.RestoreUcs(pDoc, pM, pSet); }
          // Database.Insert copies the scratch model space into the drawing as a block definition
          // with this name.
          return added ? db.Insert(name, sw, false) : ACDB.ObjectId.Null;
        }
      } catch (System.Exception ex) { TLog("tread hatch swatch EX " + ex.Message); return ACDB.ObjectId.Null; }
    }

    /// <summary>
    /// Joins the cell's colours with commas for cache keys; a null list gives "".
    /// </summary>
    static string Cols(LandscapeSuite.Core.ScheduleBuilder.Cell cell) {
      return cell.Colours != null ? string.Join(",", cell.Colours) : "";
    }

    // A swatch drawn from its geometry alone, cached per key.
    static ACDB.ObjectId EnsureGeomBlock(ACDB.Database db, ACDB.BlockTable bt, string key, LandscapeSuite.Core.Tables.SwatchGeom g) {
      string name = "LS_SW2_" + key;
      if (bt.Has(name)) return bt[name];
      try {
        using (var sw = LandscapeSuite.Core.ThumbnailService.NewPreviewDb()) {
          var prevDb = ACDB.HostApplicationServices.WorkingDatabase;
          Autodesk.AutoCAD.ApplicationServices.Document pDoc; Geometry.Matrix3d pM;
          bool pSet = LandscapeSuite.Core.ThumbnailService.ForceWorldUcs(out pDoc, out pM);
          try {
            using (var st = sw.TransactionManager.StartTransaction()) {
              ACDB.HostApplicationServices.WorkingDatabase = sw;
              var sbt = (ACDB.BlockTable)st.GetObject(sw.BlockTableId, OpenMode.ForRead);
              var sms = (ACDB.BlockTableRecord)st.GetObject(sbt[ACDB.BlockTableRecord.ModelSpace], OpenMode.ForWrite);
              DrawGeom(st, sms, sw, g, true);
              st.Commit();
            }
          } finally { try { ACDB.HostApplicationServices.WorkingDatabase = prevDb; } catch { } LandscapeSuite.Core.ThumbnailService.RestoreUcs(pDoc, pM, pSet); }
          return db.Insert(name, sw, false);
        }
      } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TableInserter — a swatch block was not built", ex); return ACDB.ObjectId.Null; }
    }

    /// <summary>
    /// Runs after GenerateLayout. Table rows follow sheet rows from row 2, so section row i merges
    /// across row i + 2. With one column nothing merges, the total included. Each merge has its own
    /// try, and a failure is logged and skipped.
    /// </summary>
    static void MergeRows(ACDB.Table t, LandscapeSuite.Core.Tables.TableSheet sheet) {
      int cols = sheet.Cols.Count;
      if (cols <= 1) return;
      for (int i = 0; i < sheet.Rows.Count; i++) {
        if (!sheet.Rows[i].Section) continue;
        int r = i + 2;
        try { t.MergeCells(ACDB.CellRange.Create(t, r, 0, r, cols - 1)); }
        catch (System.Exception ex) { TLog("merge r" + r + " EX " + ex.Message); }
      }
      // The total row: the label spans every column left of the quantity column.
      if (!sheet.HasTotal) return;
      int totalRow = 2 + sheet.Rows.Count;
      int lab = sheet.QtyCol;
      // The label merges columns 0 through QtyCol - 1 only when that spans at least two cells,
      // that is when QtyCol ≥ 2.
      try { if (lab - 1 >= 1) t.MergeCells(ACDB.CellRange.Create(t, totalRow, 0, totalRow, lab - 1)); }
      catch (System.Exception ex) { TLog("merge total label EX " + ex.Message); }
      int pl = sheet.PlantsCol;
      // With 8 columns, quantity at 2 and plants at 6, columns 3 to 5 merge, and column 7 stays
      // single because a merge needs two or more cells. A plants column at or before the quantity
      // column, or a negative one, takes the else branch.
      if (pl > lab) {
        // plants column after the quantity: the cells between them merge, and those after it
        try { if (pl - 1 - (lab + 1) >= 1) t.MergeCells(ACDB.CellRange.Create(t, totalRow, lab + 1, totalRow, pl - 1)); }
        catch (System.Exception ex) { TLog("merge total tail EX " + ex.Message); }
        try { if (cols - 1 - (pl + 1) >= 1) t.MergeCells(ACDB.CellRange.Create(t, totalRow, pl + 1, totalRow, cols - 1)); }
        catch (System.Exception ex) { TLog("merge total tail EX " + ex.Message); }
      } else {
        // otherwise every cell after the quantity column merges into one
        try { if (cols - 1 - (lab + 1) >= 1) t.MergeCells(ACDB.CellRange.Create(t, totalRow, lab + 1, totalRow, cols - 1)); }
        catch (System.Exception ex) { TLog("merge total tail EX " + ex.Message); }
      }
    }

    /// <summary>
    /// XData order: the registered name, the schedule type as a 16-bit integer, LEGEND or BOARD
    /// with its page, the scope mark, the column chunks, LOOK, BY and AT. The image goes separately
    /// into an Xrecord in the extension dictionary. Each half has its own try, so one half can be
    /// written when the other fails.
    /// </summary>
    public static void Stamp(Autodesk.AutoCAD.DatabaseServices.Table t, ACDB.Transaction tr, ACDB.Database db, LandscapeSuite.Core.Tables.TableSpec spec, TImg img, string by) {
      try {
        var regapps = (ACDB.RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The RegApp table is opened for write only when the name is missing.
        if (!regapps.Has(AppName)) { regapps.UpgradeOpen(); var ra = new ACDB.RegAppTableRecord(); ra.Name = AppName; regapps.Add(ra); tr.AddNewlyCreatedDBObject(ra, true); }
        var vals = new List<TypedValue> {
          new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
          new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)spec.Type) };
        if (spec.As == LandscapeSuite.Core.Tables.TableAs.Legend) vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, LegendMark));
        if (spec.As == LandscapeSuite.Core.Tables.TableAs.Board) {
          vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, BoardMark));
          vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, PageMark + spec.Page.ToString(CultureInfo.InvariantCulture) + "/" + spec.Pages.ToString(CultureInfo.InvariantCulture)));
        }
        // The scope: the whole job or this sheet.
        vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, spec.Scope == LandscapeSuite.Core.Tables.TableScope.Project ? JobMark : SheetMark));
        // The chosen columns, so Update redraws them: 200-character chunks, COLS= then COLS+=.
        string cs = string.Join(",", spec.Cols != null ? spec.Cols.ToArray() : new string[0]);
        bool first = true;
        // The loop runs at least once, so an empty column list still writes "COLS=" and ReadStamp
        // returns an empty list rather than null. The 200-character chunks keep each string within
        // the XData string length limit. 450 characters give COLS= with 200, then COLS+= with 200
        // and COLS+= with 50.
        for (int k = 0; k < cs.Length || first; first = false, k += 200)
          vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, (first ? ColsMark : ColsMore) + (k < cs.Length ? cs.Substring(k, Math.Min(200, cs.Length - k)) : "")));
        vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, LookMark + (spec.Look ?? new LandscapeSuite.Core.Tables.TableLook()).Stamp()));
        vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, ByMark + by));
        // Local time, formatted by Iso.Minute.
        vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, AtMark + LandscapeSuite.Core.Iso.Minute(DateTime.Now)));
        LandscapeSuite.Core.XDataGuard.Set(t, new ACDB.ResultBuffer(vals.ToArray()), "a table's columns");
      } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TableInserter.Stamp — the table carries NO identity; Update will not find it", ex); }
      try {
        // A null image returns before the extension dictionary is opened or created.
        if (img == null) return; // a table built without an image keeps none
        // The image goes to an Xrecord in the table's extension dictionary, in 250-character chunks.
        if (t.ExtensionDictionary.IsNull) t.CreateExtensionDictionary();
        var ed = (ACDB.DBDictionary)tr.GetObject(t.ExtensionDictionary, OpenMode.ForWrite);
        var ebuf = new List<TypedValue>();
        // The chunks are stored as group-1 text values in order; ReadImage collects every string
        // value in that order and hands the list to TableImage.FromChunks.
        foreach (string ch in img.ToChunks(250)) ebuf.Add(new TypedValue((int)DxfCode.Text, ch));
        // An existing Xrecord under ImageKey has its data replaced, so repeated stamps keep a
        // single image.
        if (ed.Contains(ImageKey)) ((ACDB.Xrecord)tr.GetObject(ed.GetAt(ImageKey), OpenMode.ForWrite)).Data = new ACDB.ResultBuffer(ebuf.ToArray());
        else { var xr = new ACDB.Xrecord { Data = new ACDB.ResultBuffer(ebuf.ToArray()) }; ed.SetAt(ImageKey, xr); tr.AddNewlyCreatedDBObject(xr, true); }
      } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TableInserter.Stamp — the table's image was not kept; its hand edits cannot be told", ex); }
    }

    /// <summary>The identity a drawn table carries.</summary>
    public sealed class Stamped {
      public LandscapeSuite.Core.ScheduleBuilder.ScheduleType Type;
      public bool Legend, WholeJob, SheetMarked, Board;
      public int Page, Pages;
      public List<string> Cols;
      public LandscapeSuite.Core.Tables.TableLook Look;

      /// <summary>
      /// True when neither scope mark was read.
      /// </summary>
      public bool Old { get { return !WholeJob && !SheetMarked; } }

      /// <summary>
      /// Project only when WHOLEJOB was read; every other stamp, Old ones included, reads as Sheet.
      /// </summary>
      public LandscapeSuite.Core.Tables.TableScope Scope { get { return WholeJob ? LandscapeSuite.Core.Tables.TableScope.Project : LandscapeSuite.Core.Tables.TableScope.Sheet; } }

      /// <summary>
      /// BOARD outranks LEGEND when both marks are present; with neither, the table reads as a
      /// plain Table.
      /// </summary>
      public LandscapeSuite.Core.Tables.TableAs As { get { return Board ? LandscapeSuite.Core.Tables.TableAs.Board : Legend ? LandscapeSuite.Core.Tables.TableAs.Legend : LandscapeSuite.Core.Tables.TableAs.Table; } }

      public string By = "", At = "";
    }

    /// <summary>
    /// Returns null when the table has no XData under AppName, when no 16-bit type value is
    /// present, or on any failure. Only the first 16-bit value is taken as the type. Bare marks are
    /// matched case-insensitively and prefixed values ordinally. Column chunks are concatenated in
    /// order, split on commas and trimmed, and empty names are dropped.
    /// </summary>
    public static Stamped ReadStamp(ACDB.Table t) {
      try {
        var buf = t.GetXDataForApplication(AppName);
        if (buf == null) return null;
        var s = new Stamped(); bool typeSeen = false; var cols = new System.Text.StringBuilder(); bool colsSeen = false;
        foreach (TypedValue tv in buf) {
          if (tv.TypeCode == (int)DxfCode.ExtendedDataInteger16 && !typeSeen) { s.Type = (LandscapeSuite.Core.ScheduleBuilder.ScheduleType)Convert.ToInt32(tv.Value); typeSeen = true; continue; }
          if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
          string v = (tv.Value as string) ?? "";
          if (v.Equals(LegendMark, StringComparison.OrdinalIgnoreCase)) s.Legend = true;
          else if (v.Equals(JobMark, StringComparison.OrdinalIgnoreCase)) s.WholeJob = true;
          else if (v.Equals(SheetMark, StringComparison.OrdinalIgnoreCase)) s.SheetMarked = true;
          else if (v.Equals(BoardMark, StringComparison.OrdinalIgnoreCase)) s.Board = true;
          else if (v.StartsWith(PageMark, StringComparison.Ordinal)) { ReadPage(v.Substring(PageMark.Length), s); }
          else if (v.StartsWith(ColsMore, StringComparison.Ordinal)) { cols.Append(v.Substring(ColsMore.Length)); colsSeen = true; }
          else if (v.StartsWith(ColsMark, StringComparison.Ordinal)) { cols.Append(v.Substring(ColsMark.Length)); colsSeen = true; }
          else if (v.StartsWith(LookMark, StringComparison.Ordinal)) s.Look = LandscapeSuite.Core.Tables.TableLook.Parse(v.Substring(LookMark.Length));
          else if (v.StartsWith(ByMark, StringComparison.Ordinal)) s.By = v.Substring(ByMark.Length);
          else if (v.StartsWith(AtMark, StringComparison.Ordinal)) s.At = v.Substring(AtMark.Length);
        }
        if (!typeSeen) return null; // an XData record this panel does not own
        // absent COLS= (a table written before the stamp carried it) leaves Cols null:
        // the identity was unknown, never "no columns"
        if (colsSeen) {
          s.Cols = new List<string>();
          foreach (string c in cols.ToString().Split(',')) if (c.Trim().Length > 0) s.Cols.Add(c.Trim());
        }
        return s;
      } catch { return null; }
    }

    /// <summary>
    /// Returns null when there is no extension dictionary, no entry under ImageKey, no data, or a
    /// read failure. Non-string values are ignored.
    /// </summary>
    public static LandscapeSuite.Core.Tables.TableImage ReadImage(ACDB.Table t, ACDB.Transaction tr) {
      try {
        if (t.ExtensionDictionary.IsNull) return null;
        var ed = (ACDB.DBDictionary)tr.GetObject(t.ExtensionDictionary, OpenMode.ForRead);
        if (!ed.Contains(ImageKey)) return null;
        var xr = (ACDB.Xrecord)tr.GetObject(ed.GetAt(ImageKey), OpenMode.ForRead);
        if (xr.Data == null) return null;
        var chunks = new List<string>();
        foreach (TypedValue tv in xr.Data) if (tv.Value is string) chunks.Add((string)tv.Value);
        return TImg.FromChunks(chunks);
      } catch { return null; }
    }

    /// <summary>
    /// A 0 × 0 grid comes back when the row or column count cannot be read. A cell whose text
    /// throws reads as null. Merged cells give whatever TextString reports for each index.
    /// </summary>
    public static string[,] ReadCells(ACDB.Table t) {
      int rows = 0, cols = 0;
      try { rows = t.Rows.Count; cols = t.Columns.Count; } catch { return new string[0, 0]; }
      var g = new string[rows, cols];
      for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++)
          try { g[r, c] = t.Cells[r, c].TextString; } catch { g[r, c] = null; }
      return g;
    }

    /// <summary>The drawn table's OWN text height, in model units. The table style's name carries
    /// the height in millionths; a third of the first body row's height is the fallback.</summary>
    public static double TextHeightUnits(ACDB.Table t, ACDB.Transaction tr) {
      try { var sty = tr.GetObject(t.TableStyle, OpenMode.ForRead) as ACDB.TableStyle; string name = sty != null ? (sty.Name ?? "") : ""; foreach (string prefix in new[] { "LS_TBL_", "LS_SCHED_" }) if (name.StartsWith(prefix, StringComparison.Ordinal)) { string rest = name.Substring(prefix.Length); int us = rest.IndexOf('_'); long um; if (long.TryParse(us < 0 ? rest : rest.Substring(0, us), NumberStyles.Integer, CultureInfo.InvariantCulture, out um) && um > 0) return um / 1e6; }
      } catch { }
      try { if (t.Rows.Count > 2) return t.Rows[2].Height / 3.0; } catch { }
      return 0;
    }

    /// <summary>A table style per (text height, cell margins), named after them and made once.</summary>
    static ACDB.ObjectId ScheduleStyle(ACDB.Database db, ACDB.Transaction tr, double th, double hMargin, double vMargin) {
      try {
        var styles = (ACDB.DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForWrite);
        string name = "LS_TBL_" + ((long)Math.Round(th * 1e6)).ToString(CultureInfo.InvariantCulture) + "_" + ((long)Math.Round(hMargin * 1e4)).ToString(CultureInfo.InvariantCulture) + "_" + ((long)Math.Round(vMargin * 1e4)).ToString(CultureInfo.InvariantCulture);
        if (styles.Contains(name)) return styles.GetAt(name);
        var clone = (ACDB.TableStyle)((ACDB.TableStyle)tr.GetObject(db.Tablestyle, OpenMode.ForRead)).Clone();
        int all = (int)(ACDB.RowType.DataRow | ACDB.RowType.TitleRow | ACDB.RowType.HeaderRow);
        // Header and data rows take th, and the title row takes 1.4 × th, so 2.5 gives a 3.5
        // title.
        try { clone.SetTextHeight(th, (int)(ACDB.RowType.DataRow | ACDB.RowType.HeaderRow)); clone.SetTextHeight(th * 1.4, (int)ACDB.RowType.TitleRow); } catch { }
        // Every row wears the shipped LS-2.5 lettering, not the drawing's current text style.
        try { var ts = EnsureTextStyle(db, tr); if (!ts.IsNull) clone.SetTextStyle(ts, all); }
        catch (System.Exception exf) { LandscapeSuite.Core.Fault.Note("TableInserter — the cells keep the style's own font", exf); }
        try {
          clone.HorizontalCellMargin = hMargin;
          clone.VerticalCellMargin = vMargin;
        } catch { }
        // The clone is filed under its name in the table-style dictionary, so the next call with
        // the same height and margins finds it in the Contains check.
        var sid = styles.SetAt(name, clone); tr.AddNewlyCreatedDBObject(clone, true); return sid;
      } catch { return db.Tablestyle; }
    }

    /// <summary>The shipped LS-2.5 text style on Arial, created once; returns its object id.</summary>
    public static ACDB.ObjectId EnsureTextStyle(ACDB.Database db, ACDB.Transaction tr) {
      // An existing LS-2.5 style is returned as it stands, whatever its font. A new one gets Arial
      // through a font descriptor, or the arial.ttf file name if the descriptor throws. A TextSize
      // of 0 leaves the height to each use, so the table style's heights apply.
      var tbl = (ACDB.TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
      if (tbl.Has(TextStyleName)) return tbl[TextStyleName];
      tbl.UpgradeOpen();
      var ts = new ACDB.TextStyleTableRecord { Name = TextStyleName };
      try { ts.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(TableFont, false, false, 1, 34); }
      catch { ts.FileName = "arial.ttf"; }
      ts.TextSize = 0.0; ts.XScale = 1.0;
      var id = tbl.Add(ts); tr.AddNewlyCreatedDBObject(ts, true);
      return id;
    }

    /// <summary>The .shx font file the LS-2.5 style carries, or null when it draws TrueType
    /// (or when the style is missing or cannot be read).</summary>
    public static string ShxFontOf(ACDB.Database db, ACDB.Transaction tr) {
      try {
        var tbl = (ACDB.TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (!tbl.Has(TextStyleName)) return null;
        var r = (ACDB.TextStyleTableRecord)tr.GetObject(tbl[TextStyleName], OpenMode.ForRead);
        string tf = "";
        try { tf = r.Font.TypeFace ?? ""; } catch { tf = ""; }
        string file = r.FileName ?? "";
        return tf.Length == 0 && file.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ? file : null;
      } catch { return null; }
    }

    /// <summary>
    /// ACI colour 7, the colour every swatch outline, hatch over a fill, label and frame falls back
    /// to.
    /// </summary>
    static readonly Colors.Color Black = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);

    /// <summary>
    /// scale = targetH × (1 in fill mode, Inset otherwise) / blockH; a 4-unit block with target 10
    /// and no fill gives 10 × 0.85 / 4 = 2.125. With a frame, FitScale's positive result replaces
    /// it. The block is set with auto-scale off and then given this scale. In fill mode the method
    /// records a PlacedSym and returns the scaled width; otherwise it returns 0.
    /// </summary>
    static double SetBlockCell(ACDB.Table t, int r, int c, ACDB.ObjectId btrId, ACDB.Database db, double targetH, bool fill = false, List<PlacedSym> placed = null, double frameW = 0, double knownH = 0, double knownW = 0) {
      double scaledW = 0;
      try {
        TLogCell("  setcell r" + r + "c" + c + ": measure height");
        double blockH = knownH > 0 ? knownH : BlockHeight(db, btrId);
        // The block's height sets its scale: the target height, inset unless fill. On a frame
        // (SC2) the block is fitted to the frame's width and height instead. fill records the
        // placed symbol so its rows can grow later.
        double scale = blockH > 1e-9 && targetH > 0 ? targetH * (fill ? 1.0 : Inset) / blockH : 1.0;
        if (frameW > 0 && targetH > 0) { double fs = LandscapeSuite.Core.Tables.TableFace.FitScale(knownW > 0 ? knownW : BlockWidth(db, btrId), blockH, frameW, targetH); if (fs > 0) scale = fs; }
        // The PlacedSym keeps the unscaled size, so Populate can later rescale to a grown row with
        // rowMin / H.
        if (fill) { var bb = BlockWidth(db, btrId); scaledW = bb * scale; if (placed != null && blockH > 1e-9) placed.Add(new PlacedSym { R = r, C = c, W = bb, H = blockH }); }
        TLogCell("  setcell r" + r + "c" + c + ": h=" + blockH.ToString("0.###") + " scale=" + scale.ToString("0.####") + " → SetBlockTableRecordId(false)");
        // The cell's content exists only after the block is set, so the scale is applied on the
        // next step, not before.
        t.SetBlockTableRecordId(r, c, btrId, false);
        TLogCell("  setcell r" + r + "c" + c + ": recordId set → set scale on content");
        try { var cell = t.Cells[r, c]; if (cell.Contents.Count > 0) { cell.Contents[0].IsAutoScale = false; cell.Contents[0].Scale = scale; } } catch (System.Exception ex3) { TLog("  setcell r" + r + "c" + c + ": scale EX " + ex3.Message); }
        TLogCell("  setcell r" + r + "c" + c + ": OK");
      } catch (System.Exception ex) { TLog("  setcell r" + r + "c" + c + ": OUTER EX " + ex.Message); }
      return scaledW; // the block's footprint width at this cell's scale (model units)
    }

    /// <summary>A block definition's X extent in its own units.</summary>
    static double BlockWidth(ACDB.Database db, ACDB.ObjectId btrId) {
      try {
        using (var t = db.TransactionManager.StartTransaction()) {
          var btr = (ACDB.BlockTableRecord)t.GetObject(btrId, OpenMode.ForRead);
          var ext = new ACDB.Extents3d(); bool any = false;
          foreach (ACDB.ObjectId eid in btr) {
            try {
              var e = t.GetObject(eid, OpenMode.ForRead) as ACDB.Entity;
              if (e == null) continue;
              ACDB.Extents3d x;
              if (!LandscapeSuite.Core.SafeExtents.TryGet(e, out x)) continue;
              ext.AddExtents(x); any = true;
            } catch { }
          }
          t.Commit();
          return any ? ext.MaxPoint.X - ext.MinPoint.X : 0;
        }
      } catch { return 0; }
    }

    /// <summary>
    /// Same extents walk as BlockWidth, measured along Y; SetBlockCell divides by this height, and
    /// 0 leaves the scale at 1.
    /// </summary>
    static double BlockHeight(ACDB.Database db, ACDB.ObjectId btrId) {
      try {
        using (var t = db.TransactionManager.StartTransaction()) {
          var btr = (ACDB.BlockTableRecord)t.GetObject(btrId, OpenMode.ForRead);
          var ext = new ACDB.Extents3d(); bool any = false;
          foreach (ACDB.ObjectId eid in btr) {
            try {
              var e = t.GetObject(eid, OpenMode.ForRead) as ACDB.Entity;
              if (e == null) continue;
              ACDB.Extents3d x;
              if (!LandscapeSuite.Core.SafeExtents.TryGet(e, out x)) continue;
              ext.AddExtents(x); any = true;
            } catch { }
          }
          t.Commit();
          return any ? ext.MaxPoint.Y - ext.MinPoint.Y : 0;
        }
      } catch { return 0; }
    }

    /// <summary>
    /// The prefix is kept as given. Dots and every other character that is not a letter or digit
    /// become '_', so "C:\a\b.png" under LS_IMG_ gives LS_IMG_C__a_b_png. A name over 250
    /// characters keeps its last 250, which can drop the prefix.
    /// </summary>
    static string SafeName(string prefix, string src) {
      string cleaned = (src ?? "").Replace('.', '_'); var sb = new System.Text.StringBuilder(prefix);
      foreach (char ch in cleaned) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
      string name = sb.ToString();
      return name.Length > 250 ? name.Substring(name.Length - 250) : name;
    }

    // A furniture item's size block, made from the shape drawn for that size, for a symbol cell.

    static ACDB.ObjectId EnsureSizeBlock(ACDB.Database db, ACDB.Transaction tr, string itemId, string sizeId) {
      if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(sizeId)) return ACDB.ObjectId.Null;
      try {
        var sizes = LandscapeSuite.Data.Db.GetBlockSizes(itemId);
        if (sizes == null) sizes = new List<LandscapeSuite.Data.BlockSize>();
        LandscapeSuite.Data.BlockSize sz = null;
        foreach (var s in sizes) if (s != null && string.Equals(s.Id, sizeId, StringComparison.OrdinalIgnoreCase)) { sz = s; break; }
        if (sz == null) return ACDB.ObjectId.Null;
        string name;
        var made = LandscapeSuite.Core.FurnitureShapes.MadeFor(sz, out name);
        if (made == null) return ACDB.ObjectId.Null;
        var job = LandscapeSuite.Data.Db.BlockJobFirst(itemId);
        var def = new LandscapeSuite.Data.BlockDef { Id = itemId, CategoryId = job != null ? job.CategoryId : null, Name = job != null ? job.Name : made.Name, Domain = "furn", MadeBlock = made };
        return LandscapeSuite.Drawing.Types.SizeBlockDefs.Ensure(db, tr, def);
      } catch (System.Exception exz) { LandscapeSuite.Core.Fault.Note("TableInserter — a furniture size's block was not made for its cell (its picture answers)", exz); return ACDB.ObjectId.Null; }
    }

    /// <summary>
    /// The relative path is taken under the library root with '/' turned into '\'. A cached block
    /// is returned before the file is checked. A missing file returns Null. A .dxf file is read
    /// through DxfIn and any other file through SafeRead, into a database with no default drawing,
    /// and the result is inserted whole as one block.
    /// </summary>
    static ACDB.ObjectId EnsureSymbolBlock(ACDB.Database dest, ACDB.BlockTable bt, ACDB.Transaction tr, string relPath) {
      string name = SafeName("LS_SYM_", relPath);
      if (bt.Has(name)) return bt[name];
      string src = Path.Combine(LandscapeSuite.Data.Db.LibraryRoot, relPath.Replace('/', '\\'));
      if (!File.Exists(src)) return ACDB.ObjectId.Null;
      try {
        using (var source = new ACDB.Database(false, true)) {
          if (src.ToLowerInvariant().EndsWith(".dxf")) LandscapeSuite.Core.WorkingKeep.DxfIn(source, src, "TableInserter");
          else LandscapeSuite.Core.SafeRead.Read(source, src, FileOpenMode.OpenForReadAndAllShare, true, null);
          return dest.Insert(name, source, false);
        }
      } catch { return ACDB.ObjectId.Null; }
    }

    /// The hatch scale a swatch prints at, from the stamped paper shape of its pattern: a motif
    /// repeats at its own size, anything else at the given paper mm. 0 when the pattern has no
    /// stamped shape, so the catalogue scale stands.
    internal static double PaperSwatchScale(string pattern, double paperMm, double unitsPerPaperMm) {
      LandscapeSuite.Core.HatchPaper.Shape fixed_ = null;
      try { fixed_ = LandscapeSuite.Core.HatchPaper.ShapeOf != null ? LandscapeSuite.Core.HatchPaper.ShapeOf(pattern) : null; } catch { fixed_ = null; }
      if (fixed_ == null) return 0; // no stamped shape: the catalogue scale stands
      double mm = fixed_.Motif ? LandscapeSuite.Core.HatchPaper.MotifMm() : paperMm; // a motif repeats at its own size
      return LandscapeSuite.Core.HatchPaper.SwatchScale(mm, fixed_.Repeat, unitsPerPaperMm);
    }

    /// <summary>
    /// Walks up the category's parents for at most 12 steps. It reports softscape only when it
    /// reaches a top-level category named Softscape in any case. A missing category, an unfinished
    /// walk or a failure gives paving's default.
    /// </summary>
    internal static double PaperMmOf(LandscapeSuite.Data.CategorySymbol sym) {
      bool soft = false;
      try {
        var cats = LandscapeSuite.Data.Db.Library.Categories();
        string id = sym == null ? null : sym.CategoryId;
        for (int step = 0; step < 12 && !string.IsNullOrEmpty(id); step++) {
          LandscapeSuite.Data.Category cur = null;
          foreach (var c in cats) if (c != null && c.Id == id) { cur = c; break; }
          if (cur == null) break;
          if (string.IsNullOrEmpty(cur.ParentId)) { soft = string.Equals(cur.Name, "Softscape", StringComparison.OrdinalIgnoreCase); break; }
          id = cur.ParentId;
        }
      } catch (System.Exception lsExE) { LandscapeSuite.Core.Fault.Note("TableInserter — the swatch's shelf was not read; paving's spacing stands", lsExE); }
      return LandscapeSuite.Core.HatchPaper.Default(soft);
    }

    // A catalogue symbol's hatch as a swatch block: an outline, an optional fill colour under
    // it, and the hatch at the symbol's scale, angle and colour. Cached per pattern, scale,
    // angle, colour and frame.
    static ACDB.ObjectId EnsureHatchSwatchBlock(ACDB.Database db, ACDB.BlockTable bt, ACDB.Transaction tr,
        LandscapeSuite.Data.CategorySymbol sym, string fillHex = null, string lineHex = null,
        // the print: the model-to-paper factor, this cell's frame height and width
        double unitsPerPaperMm = 0, double frameH = 0, double frameW = 0) {
      if (string.IsNullOrEmpty(sym.HatchPattern)) return ACDB.ObjectId.Null;
      var ci = CultureInfo.InvariantCulture;
      double ps = unitsPerPaperMm > 0 && frameH > 0 ? PaperSwatchScale(sym.HatchPattern, PaperMmOf(sym), unitsPerPaperMm) : 0;
      double pscale = ps > 0 ? ps : sym.HatchScale;
      string name = SafeName(ps > 0 ? "LS_HSWP_" : "LS_HSW13_", sym.HatchPattern + "_" + pscale.ToString(ci) +
        "_" + sym.HatchAngle.ToString(ci) + "_" + (sym.HatchColor ?? "ByLayer") + (ps > 0 ? "_h" + frameH.ToString("0.####", ci) + "_w" + frameW.ToString("0.####", ci) : "")
        + (fillHex == null ? "" : "_f" + fillHex + "_l" + (lineHex ?? "k")));
      if (bt.Has(name)) return bt[name];
      try {
        LandscapeSuite.Core.HatchImporter.EnsureSupportPath();
        double side = ps > 0 ? frameH : LandscapeSuite.Core.HatchImporter.SwatchSide(sym.HatchPattern, sym.HatchScale, sym.HatchAngle);
        // on a paper scale the swatch is the frame's width; otherwise 1.6 times its side
        double swW = ps > 0 && frameW > 0 ? frameW : side * 1.6;
        using (var sw = LandscapeSuite.Core.ThumbnailService.NewPreviewDb()) {
          bool added = false; var prevDb = ACDB.HostApplicationServices.WorkingDatabase;
          // Drawn in the world UCS; the caller's UCS is restored afterwards.
          Autodesk.AutoCAD.ApplicationServices.Document pDoc; Geometry.Matrix3d pM;
          bool pSet = LandscapeSuite.Core.ThumbnailService.ForceWorldUcs(out pDoc, out pM);
          try {
            using (var st = sw.TransactionManager.StartTransaction()) {
              ACDB.HostApplicationServices.WorkingDatabase = sw;
              var sbt = (ACDB.BlockTable)st.GetObject(sw.BlockTableId, OpenMode.ForRead);
              var sms = (ACDB.BlockTableRecord)st.GetObject(sbt[ACDB.BlockTableRecord.ModelSpace], OpenMode.ForWrite);
              var brd = new Polyline(4);
              brd.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); brd.AddVertexAt(1, new Point2d(swW, 0), 0, 0, 0);
              brd.AddVertexAt(2, new Point2d(swW, side), 0, 0, 0); brd.AddVertexAt(3, new Point2d(0, side), 0, 0, 0);
              brd.Closed = true;
              // The outline first, then the fill colour, then the hatch over it.
              var area = sms.AppendEntity(brd); st.AddNewlyCreatedDBObject(brd, true);
              // The fill is drawn after the outline and before the hatch, so the hatch lines sit
              // over the colour.
              if (fillHex != null) DrawGeom(st, sms, sw, ColourUnder(swW, side, fillHex), false);
              var h = new Hatch();
              sms.AppendEntity(h); st.AddNewlyCreatedDBObject(h, true);
              h.SetDatabaseDefaults(sw);
              var hCol = LandscapeSuite.Core.HatchImporter.SpecToColor(sym.HatchColor);
              if (hCol != null) h.Color = hCol;
              // With a fill, the catalogue colour gives way to the line colour, or to black when
              // none is given, so the hatch stays legible over the fill.
              if (fillHex != null) h.Color = lineHex != null ? TrueColour(lineHex) : Black; // the line colour over the fill
              // The scale and angle are set before the pattern, which builds its lines at them. A
              // scale of zero or less leaves the hatch's default pattern scale.
              if (pscale > 0) h.PatternScale = pscale;
              try { h.PatternAngle = sym.HatchAngle * Math.PI / 180.0; } catch { }
              try { LandscapeSuite.Core.JobPatternReach.Ensure(sym.HatchPattern); h.SetHatchPattern(HatchPatternType.PreDefined, sym.HatchPattern); added = true; }
              catch { try { h.SetHatchPattern(HatchPatternType.CustomDefined, sym.HatchPattern); added = true; } catch { } }
              if (added) {
                h.Associative = false;
                h.AppendLoop(HatchLoopTypes.Default, new ACDB.ObjectIdCollection(new[] { area }));
                h.EvaluateHatch(false);
              }
              st.Commit();
            }
          } finally {
            try { ACDB.HostApplicationServices.WorkingDatabase = prevDb; } catch { }
            LandscapeSuite.Core.ThumbnailService.RestoreUcs(pDoc, pM, pSet);
          }
          if (!added) return ACDB.ObjectId.Null;
          return db.Insert(name, sw, false);
        }
      } catch { return ACDB.ObjectId.Null; }
    }

    // A solid fill of one colour under a whole w x h swatch.

    static LandscapeSuite.Core.Tables.SwatchGeom ColourUnder(double w, double h, string hex) {
      var g = new LandscapeSuite.Core.Tables.SwatchGeom { Frame = false };
      var fl = new LandscapeSuite.Core.Tables.SwFill { Hex = hex };
      fl.Pts.Add(new[] { 0.0, 0.0 }); fl.Pts.Add(new[] { w, 0.0 }); fl.Pts.Add(new[] { w, h }); fl.Pts.Add(new[] { 0.0, h });
      g.Fills.Add(fl);
      return g;
    }

    // An overlay block's own hatches (slots 0 and 1) over a 16 x 10 frame at the render scale,
    // each shifted to its allocated origin. Cached per hatch set, render scale and colours.
    static ACDB.ObjectId EnsureOverlaySwatchBlock(ACDB.Database db, ACDB.BlockTable bt, ACDB.Transaction tr, string blockId, string variantKey, string fillHex = null, string lineHex = null) {
      var all = LandscapeSuite.Data.Db.GetBlockHatches(blockId, variantKey);
      if (all == null) return ACDB.ObjectId.Null;
      var ci = CultureInfo.InvariantCulture;
      var hatches = new List<LandscapeSuite.Data.AllocatedHatch>();
      foreach (var ah in all) if (ah != null && ah.Slot <= 1 && !string.IsNullOrEmpty(ah.Pattern)) hatches.Add(ah);
      hatches.Sort((x, y) => x.Slot.CompareTo(y.Slot));
      if (hatches.Count == 0) return ACDB.ObjectId.Null;
      double mmPerUnit = LandscapeSuite.Core.ThumbnailService.HatchRenderMmPerUnit();
      var key = new System.Text.StringBuilder(blockId + LandscapeSuite.Core.ThumbnailService.VariantSuffix(variantKey));
      foreach (var ah in hatches)
        key.Append("_" + ah.Slot + ah.Pattern + "s" + ah.Scale.ToString("0.#####", ci) + ah.Angle.ToString(ci) + (ah.Color ?? "BL") + "o" + ah.OriginX.ToString("0.###", ci) + ";" + ah.OriginY.ToString("0.###", ci));
      key.Append("_u" + mmPerUnit.ToString("0.###", ci));
      if (fillHex != null) key.Append("_f" + fillHex + "_l" + (lineHex ?? "k"));
      string name = SafeName("LS_OVSW11_", key.ToString());
      if (bt.Has(name)) return bt[name];
      try {
        LandscapeSuite.Core.HatchImporter.EnsureSupportPath();
        const double w = 16.0;
        const double unit = 0.01;
        using (var sw = LandscapeSuite.Core.ThumbnailService.NewPreviewDb()) {
          bool added = false; var prevDb = ACDB.HostApplicationServices.WorkingDatabase;
          Autodesk.AutoCAD.ApplicationServices.Document pDoc; Geometry.Matrix3d pM;
          bool pSet = LandscapeSuite.Core.ThumbnailService.ForceWorldUcs(out pDoc, out pM);
          try {
            using (var st = sw.TransactionManager.StartTransaction()) {
              ACDB.HostApplicationServices.WorkingDatabase = sw;
              var sbt = (ACDB.BlockTable)st.GetObject(sw.BlockTableId, OpenMode.ForRead);
              var sms = (ACDB.BlockTableRecord)st.GetObject(sbt[ACDB.BlockTableRecord.ModelSpace], OpenMode.ForWrite);
              var brd = new Polyline(4);
              brd.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); brd.AddVertexAt(1, new Point2d(w, 0), 0, 0, 0);
              brd.AddVertexAt(2, new Point2d(w, 10.0), 0, 0, 0); brd.AddVertexAt(3, new Point2d(0, 10.0), 0, 0, 0);
              brd.Closed = true;
              var area = sms.AppendEntity(brd); st.AddNewlyCreatedDBObject(brd, true);
              if (fillHex != null) DrawGeom(st, sms, sw, ColourUnder(w, 10.0, fillHex), false);
              var shifted = new List<Polyline>();
              foreach (var ah in hatches) {
                var h = new Hatch();
                sms.AppendEntity(h); st.AddNewlyCreatedDBObject(h, true);
                h.SetDatabaseDefaults(sw);
                var hCol = LandscapeSuite.Core.HatchImporter.SpecToColor(ah.Color);
                if (hCol != null) h.Color = hCol;
                if (fillHex != null) h.Color = lineHex != null ? TrueColour(lineHex) : Black;
                // The allocated scale, or 1 when it has none, times the render mm per unit, times
                // 0.01 units per mm. A scale of 2 at 1 mm per unit gives 0.02. Scale and angle are
                // set before the pattern, which builds its lines at them.
                double ps = (ah.Scale > 0 ? ah.Scale : 1.0) * mmPerUnit * unit;
                h.PatternScale = ps > 1e-9 ? ps : 1.0;
                try { h.PatternAngle = ah.Angle * Math.PI / 180.0; } catch { }
                bool ok = false;
                LandscapeSuite.Core.JobPatternReach.Ensure(ah.Pattern);
                try { h.SetHatchPattern(HatchPatternType.PreDefined, ah.Pattern); ok = true; }
                catch { try { h.SetHatchPattern(HatchPatternType.CustomDefined, ah.Pattern); ok = true; } catch { } }
                if (!ok) continue;
                h.Associative = false;
                TLog("overlay swatch pat=" + ah.Pattern + " alloc=" + ah.Scale.ToString("0.####") + " blockScale=" + h.PatternScale.ToString("0.#####") + LandscapeSuite.Core.ThumbnailService.DocContext());
                // An allocated origin: hatch a copy of the frame moved back by it, then move the hatch on.
                double ox = ah.OriginX * unit, oy = ah.OriginY * unit;
                bool moved = Math.Abs(ox) > 1e-9 || Math.Abs(oy) > 1e-9;
                var off = new Vector3d(ox, oy, 0);
                var loop = area;
                if (moved) {
                  var copy = (Polyline)brd.Clone();
                  copy.TransformBy(Matrix3d.Displacement(-off));
                  loop = sms.AppendEntity(copy); st.AddNewlyCreatedDBObject(copy, true);
                  shifted.Add(copy);
                }
                h.AppendLoop(HatchLoopTypes.Default, new ACDB.ObjectIdCollection(new[] { loop }));
                h.EvaluateHatch(false);
                if (moved) h.TransformBy(Matrix3d.Displacement(off));
                added = true;
              }
              // The shifted copies are erased before commit, so the block holds only the frame
              // outline, the optional fill and the hatches.
              foreach (var pl in shifted) try { pl.Erase(); } catch { }
              st.Commit();
            }
          } finally { try { ACDB.HostApplicationServices.WorkingDatabase = prevDb; } catch { } LandscapeSuite.Core.ThumbnailService.RestoreUcs(pDoc, pM, pSet); }
          if (!added) return ACDB.ObjectId.Null;
          return db.Insert(name, sw, false);
        }
      } catch { return ACDB.ObjectId.Null; }
    }

    /// <summary>
    /// A hex that TableFace.Rgb cannot read gives Black.
    /// </summary>
    static Colors.Color TrueColour(string hex) {
      int r, g, b;
      if (!LandscapeSuite.Core.Tables.TableFace.Rgb(hex, out r, out g, out b)) return Black;
      return Colors.Color.FromRgb((byte)r, (byte)g, (byte)b);
    }

    // A swatch's geometry: solid fills always; with lines, also its lines, labels and 16 x 10 frame.
    static void DrawGeom(ACDB.Transaction stx, ACDB.BlockTableRecord sms, ACDB.Database side_db,
                                   LandscapeSuite.Core.Tables.SwatchGeom g, bool lines) {
      foreach (var fl in g.Fills) if (fl.Pts.Count >= 3) try {
            var h = new Hatch(); sms.AppendEntity(h); stx.AddNewlyCreatedDBObject(h, true);
            h.SetDatabaseDefaults(side_db);
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); h.Associative = false;
            h.Color = TrueColour(fl.Hex);
            var pts = new Geometry.Point2dCollection(); var bul = new Geometry.DoubleCollection();
            foreach (var pt in fl.Pts) { pts.Add(new Point2d(pt[0], pt[1])); bul.Add(0); }
            pts.Add(new Point2d(fl.Pts[0][0], fl.Pts[0][1])); bul.Add(0);
            h.AppendLoop(HatchLoopTypes.External, pts, bul);
            h.EvaluateHatch(false);
          } catch (System.Exception ex) { TLog("swatch fill EX " + ex.Message); }
      if (!lines) return;
      foreach (var l in g.Lines) {
        var pl = new Polyline(2);
        pl.AddVertexAt(0, new Point2d(l.X1, l.Y1), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(l.X2, l.Y2), 0, 0, 0);
        if (l.W > 0) pl.ConstantWidth = l.W;
        pl.Color = string.IsNullOrEmpty(l.Hex) ? Black : TrueColour(l.Hex);
        sms.AppendEntity(pl); stx.AddNewlyCreatedDBObject(pl, true);
      }
      foreach (var tx in g.Texts) {
        var d = new DBText(); d.SetDatabaseDefaults(side_db); d.Height = tx.H; d.Position = new Point3d(tx.X, tx.Y, 0);
        d.TextString = tx.Text; d.Color = Black;
        sms.AppendEntity(d); stx.AddNewlyCreatedDBObject(d, true);
      }
      if (g.Frame) {
        var pl = new Polyline(4);
        pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(16, 0), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(16, 10), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(0, 10), 0, 0, 0);
        pl.Closed = true; pl.Color = Black;
        sms.AppendEntity(pl); stx.AddNewlyCreatedDBObject(pl, true);
      }
    }

    /// <summary>
    /// The tile spec needs positive length and width; the negated tests also reject NaN. The scale
    /// is the override when given, otherwise TrueTiles.Scale for the 16 × 10 frame. The block name
    /// holds the pattern, scale, angle and extraKey but not the mark, so a caller adding a mark
    /// must put it in extraKey. Layers are drawn as extra fills, frame, hatch, extra labels and
    /// then the mark.
    /// </summary>
    static ACDB.ObjectId EnsureTrueTileSwatchBlock(ACDB.Database db, ACDB.BlockTable bt, ACDB.Transaction tr, LandscapeSuite.Core.Lay.LaySpec spec, double angleDeg, double scaleOverride = 0, LandscapeSuite.Core.Tables.SwatchGeom extra = null, string extraKey = null, LandscapeSuite.Core.Tables.SwatchGeom mark = null) {
      if (spec == null || !(spec.L > 0) || !(spec.W > 0)) return ACDB.ObjectId.Null;
      var ci = CultureInfo.InvariantCulture;
      // the exhibit frame: 16 wide, 10 tall
      const double h = 10.0; const double w = 16.0;
      double scale = scaleOverride > 0 ? scaleOverride : LandscapeSuite.Core.Lay.TrueTiles.Scale(spec, w, h, 3);
      if (!(scale > 1e-9)) return ACDB.ObjectId.Null;
      string patName;
      try { patName = LandscapeSuite.Core.Lay.LayPattern.PatName(spec); } catch { return ACDB.ObjectId.Null; }
      string name = SafeName("LS_TTSW1_", patName + "_s" + scale.ToString("0.######", ci) + "_a" + angleDeg.ToString("0.###", ci)
        + (extraKey == null ? "" : "_x" + extraKey));
      if (bt.Has(name)) return bt[name];
      try {
        // Makes sure the spec's pattern is available before SetHatchPattern looks it up by name as
        // a custom pattern.
        LandscapeSuite.Core.Lay.LayPatFile.Ensure(spec);
        using (var sw = LandscapeSuite.Core.ThumbnailService.NewPreviewDb()) {
          bool added = false; var prevDb = ACDB.HostApplicationServices.WorkingDatabase;
          Autodesk.AutoCAD.ApplicationServices.Document pDoc; Geometry.Matrix3d pM;
          bool pSet = LandscapeSuite.Core.ThumbnailService.ForceWorldUcs(out pDoc, out pM);
          // Drawn in the world UCS; the caller's UCS is restored afterwards.
          try {
            using (var st = sw.TransactionManager.StartTransaction()) {
              ACDB.HostApplicationServices.WorkingDatabase = sw;
              var sbt = (ACDB.BlockTable)st.GetObject(sw.BlockTableId, OpenMode.ForRead);
              var sms = (ACDB.BlockTableRecord)st.GetObject(sbt[ACDB.BlockTableRecord.ModelSpace], OpenMode.ForWrite);
              var ink = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
              // extra artwork under the frame and the hatch
              if (extra != null) DrawGeom(st, sms, sw, extra, false);
              var brd = new Polyline(4);
              brd.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); brd.AddVertexAt(1, new Point2d(w, 0), 0, 0, 0);
              brd.AddVertexAt(2, new Point2d(w, h), 0, 0, 0); brd.AddVertexAt(3, new Point2d(0, h), 0, 0, 0);
              brd.Closed = true;
              var area = sms.AppendEntity(brd); st.AddNewlyCreatedDBObject(brd, true);
              brd.Color = ink;
              var hatch = new Hatch();
              sms.AppendEntity(hatch); st.AddNewlyCreatedDBObject(hatch, true);
              hatch.SetDatabaseDefaults(sw); hatch.Color = ink;
              double ar = angleDeg * Math.PI / 180.0;
              try {
                // The scale is set before the pattern, which builds its lines at it, and again
                // after it together with the angle. A pattern that will not load is logged and
                // leaves no block.
                hatch.PatternScale = scale;
                hatch.SetHatchPattern(HatchPatternType.CustomDefined, patName);
                hatch.PatternAngle = ar; hatch.PatternScale = scale; added = true;
              } catch (System.Exception exp) { TLog("true tiles swatch: pattern " + patName + " EX " + exp.Message); }
              if (added) {
                hatch.Associative = false;
                try { hatch.PatternDouble = false; } catch { }
                // The pattern origin is pinned to the frame's corner, so tiles start at the
                // swatch's lower-left.
                hatch.Origin = new Point2d(0, 0);
                // one outer loop: the frame
                hatch.AppendLoop(HatchLoopTypes.Default, new ACDB.ObjectIdCollection(new[] { area }));
                hatch.EvaluateHatch(false);
                TLog("true tiles swatch pat=" + patName + " scale=" + scale.ToString("0.#####", ci) + " angle=" + angleDeg.ToString("0.###", ci));
              }
              // the extra artwork's labels, over the hatch
              if (extra != null) foreach (var tx in extra.Texts) {
                  var t = new DBText(); t.SetDatabaseDefaults(sw);
                  t.TextString = tx.Text; t.Height = tx.H; t.Position = new Point3d(tx.X, tx.Y, 0);
                  t.Color = ink;
                  sms.AppendEntity(t); st.AddNewlyCreatedDBObject(t, true);
                }
              // the mark last, so it reads over the fill
              if (mark != null) DrawGeom(st, sms, sw, mark, true);
              st.Commit();
            }
          } finally { try { ACDB.HostApplicationServices.WorkingDatabase = prevDb; } catch { } LandscapeSuite.Core.ThumbnailService.RestoreUcs(pDoc, pM, pSet); }
          if (!added) return ACDB.ObjectId.Null;
          return db.Insert(name, sw, false);
        }
      } catch (System.Exception lsEx) { LandscapeSuite.Core.Fault.Note("TableInserter — the true tiles swatch was not built (the hatch picture stands)", lsEx); return ACDB.ObjectId.Null; }
    }

    /// <summary>
    /// A missing file returns Null. A block already made for this path is reused after its rasters
    /// are reset to layer 0. The file must hold at least 32 bytes and decode to a positive size, or
    /// it is logged and skipped. Unlike the swatches, this block is built straight in the drawing,
    /// not in a scratch database.
    /// </summary>
    static ACDB.ObjectId EnsureImageBlock(ACDB.Database db, ACDB.BlockTable bt, ACDB.Transaction tr, string photoPath) {
      if (!File.Exists(photoPath)) return ACDB.ObjectId.Null;
      string name = SafeName("LS_IMG_", photoPath);
      if (bt.Has(name)) { OnTableLayer(tr, bt[name]); return bt[name]; } // an existing block is set right too
      try {
        var fi = new FileInfo(photoPath);
        if (fi.Length < 32) { TLog("  imgblock: EMPTY file, skip " + photoPath); return ACDB.ObjectId.Null; }
        using (var fs = File.OpenRead(photoPath)) using (var img = System.Drawing.Image.FromStream(fs, false, false))
            if (img.Width <= 0 || img.Height <= 0) { TLog("  imgblock: zero-size image, skip"); return ACDB.ObjectId.Null; }
      } catch (System.Exception ex) { TLog("  imgblock: UNREADABLE image, skip (" + ex.Message + ") " + photoPath); return ACDB.ObjectId.Null; }
      try {
        TLogCell("  imgblock: dict");
        var dictId = ACDB.RasterImageDef.GetImageDictionary(db);
        if (dictId.IsNull) dictId = ACDB.RasterImageDef.CreateImageDictionary(db);
        var nd = (ACDB.DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
        // Image definitions are keyed by path in the drawing's image dictionary, so several blocks
        // or tables for one file share one loaded definition.
        string rastKey = SafeName("LSIMGDEF_", photoPath);
        ACDB.ObjectId defId; ACDB.RasterImageDef def;
        if (nd.Contains(rastKey)) {
          TLogCell("  imgblock: def reuse (write)");
          defId = nd.GetAt(rastKey);
          def = (ACDB.RasterImageDef)tr.GetObject(defId, OpenMode.ForWrite);
          try { if (!def.IsLoaded) def.Load(); } catch { }
        } else {
          TLogCell("  imgblock: def Load() begin");
          def = new ACDB.RasterImageDef { SourceFileName = photoPath };
          def.Load();
          TLogCell("  imgblock: def Load() ok");
          defId = nd.SetAt(rastKey, def);
          tr.AddNewlyCreatedDBObject(def, true);
        }
        double ioh = 1.0;
        // ioh is width over height from the definition's pixel size; it falls back to 1 when
        // unreadable or not positive.
        try { var isz = def.Size; if (isz.Y > 0) ioh = isz.X / isz.Y; } catch { }
        if (ioh <= 0 || double.IsNaN(ioh)) ioh = 1.0;
        var btr = new ACDB.BlockTableRecord { Name = name, Origin = Geometry.Point3d.Origin };
        var btrId = bt.Add(btr); tr.AddNewlyCreatedDBObject(btr, true);
        var ri = new ACDB.RasterImage();
        ri.SetDatabaseDefaults(db);
        ri.Layer = "0"; ri.ColorIndex = 256; ri.ImageDefId = defId;
        // The U vector is ioh long and the V vector 1, so the block is 1 unit tall; a 4000 × 3000
        // photo gives 1.333 × 1, and SetBlockCell's scale equals the target height.
        ri.Orientation = new Geometry.CoordinateSystem3d(Geometry.Point3d.Origin, new Geometry.Vector3d(ioh, 0, 0), new Geometry.Vector3d(0, 1, 0));
        ri.ShowImage = true;
        try { ri.ImageTransparency = true; } catch { }
        btr.AppendEntity(ri); tr.AddNewlyCreatedDBObject(ri, true);
        try { ri.AssociateRasterDef(def); } catch { }
        TLogCell("  imgblock: OK");
        return btrId;
      } catch { return ACDB.ObjectId.Null; }
    }

    // Keeps every raster of an image block on layer 0, colour ByLayer - for new blocks and old ones.
    static void OnTableLayer(ACDB.Transaction tr, ACDB.ObjectId btrId) {
      try {
        foreach (ACDB.ObjectId eid in (ACDB.BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead)) {
          var ri = tr.GetObject(eid, OpenMode.ForRead) as ACDB.RasterImage;
          if (ri == null) continue;
          if (ri.Layer != "0" || ri.ColorIndex != 256) {
            ri.UpgradeOpen(); ri.Layer = "0"; ri.ColorIndex = 256;
          }
        }
      } catch (System.Exception ex) { TLog("  imgblock: layer 0 skipped (" + ex.Message + ")"); }
    }

    // A symbol placed in a fill cell: its cell and its unscaled block size.
    class PlacedSym {
      public int R, C;
      public double W, H;
    }
  }
}
