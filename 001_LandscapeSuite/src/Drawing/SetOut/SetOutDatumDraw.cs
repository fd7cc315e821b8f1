/*
 * Draws and keeps up setting-out datum dimensions in AutoCAD model space, measuring each chosen
 * entity's spot from a datum point and turn. Each dimension carries words in the "LS_SETOUT"
 * store: K:D, OF: the owner's handle, DK: its kind, the datum's own words, and optionally DM: a
 * marker handle. Write numbers any entity that lacks a number, erases its old datum dimensions,
 * draws new ones, then runs the follow pass. Datums reads those words back per owner and moves the
 * origin to its marker block when that marker has shifted. Plan flags owners to redraw and Apply
 * redraws them, and every one of these finds the dimensions through the MarksOf scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>
    /// The datum gear over AutoCAD — the drawing of <see cref="SetOutDatum"/>.
    /// </summary>
    public static class SetOutDatumDraw
    {
        /// <summary>
        /// Prefix of the word naming the marker a datum follows; the rest of the word is the
        /// marker's handle as hex text, which MarkerAt parses.
        /// </summary>
        internal const string MarkWord = "DM:";

        /// <summary>
        /// The datum predates the marker, so where its mark names one, the
        /// lines follow that marker rather than standing where they were first
        /// written.
        /// </summary>
        internal static Point3d? MarkerAt(Database db, Transaction tr, string handle)
        {
            // Any failure during the lookup yields null, so callers keep the datum as it was
            // written.
            try
            {
                long value;
                // Non-hex text gives null; for example "2A3" parses to 675.
                if (!long.TryParse(handle, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out value)) return null;

                var id = ObjectId.Null;
                if (!db.TryGetObjectId(new Handle(value), out id) || id.IsNull ||
                    id.IsErased) return null;

                var block = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                // Only a block reference that MarkerCommand.RecordOf recognises counts as a
                // marker, and its insertion point becomes the datum.
                return block == null || MarkerCommand.RecordOf(block) == null
                    ? (Point3d?)null : block.Position;
            }
            catch { return null; }
        }

        /// <summary>The marker a thing's datum follows, in this file.</summary>
        internal static string MarkOf(Database db, Transaction tr, string thing)
        {
            // The first of the thing's dimensions that carries a DM: word decides; with none, the
            // result is the empty string, which Draw treats as no mark.
            foreach (var id in MarksOf(db, tr, thing))
            {
                var mark = SetOutStore.Words(tr.GetObject(id, OpenMode.ForRead),
                        "LS_SETOUT")
                    .FirstOrDefault(w => w.StartsWith(MarkWord, StringComparison.Ordinal));
                if (mark != null) return mark.Substring(MarkWord.Length);
            }
            return "";
        }

        /// <summary>marker → how many things its datums stand for.</summary>
        internal static Dictionary<string, int> MarkerDatums(Database db, Transaction tr)
        {
            // Keyed by marker handle without regard to case; each set holds distinct owner
            // handles, so the x and y dimensions of one thing count once.
            var by = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in MarksOf(db, tr, null))
            {
                var words = SetOutStore.Words(tr.GetObject(id, OpenMode.ForRead),
                    "LS_SETOUT");
                var mark = words.FirstOrDefault(w => w.StartsWith(MarkWord, StringComparison.Ordinal));
                var of = words.FirstOrDefault(w => w.StartsWith("OF:", StringComparison.Ordinal));
                // Dimensions missing either the mark or the owner word are not counted.
                if (mark == null || of == null) continue;
                HashSet<string> set;
                if (!by.TryGetValue(mark.Substring(MarkWord.Length), out set))
                    by[mark.Substring(MarkWord.Length)] = set =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(of.Substring(3));
            }
            // For example, marker "1F" with dimensions OF:A1, OF:A1 and OF:B2 gives {"1F": 2}.
            return by.ToDictionary(kv => kv.Key, kv => kv.Value.Count,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only block references and points have a spot; anything else gets NaN, which Write uses
        /// to skip it.
        /// </summary>
        private static void Pos(Entity e, out double x, out double y)
        {
            var b = e as BlockReference;
            if (b != null) { x = b.Position.X; y = b.Position.Y; return; }
            var p = e as DBPoint;
            if (p != null) { x = p.Position.X; y = p.Position.Y; return; }
            x = y = double.NaN;
        }

        /// <summary>Draws one spot's two dimensions off the datum, at the scale the drawing is in.</summary>
        private static int Draw(Database db, Transaction tr, string thing,
            double dx0, double dy0, double turn, double x, double y, string mark = "")
        {
            double f, mm;
            // Falls back to factor 1 and 1000 mm per unit when the drawing's scale can't be read.
            try { f = Ink.FactorOf(db); } catch { f = 1.0; }
            try { mm = ThumbnailService.MmPerUnitOf(db); } catch { mm = 1000.0; }

            var ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var style = SetOutDimsDraw.EnsureStyle(db, tr);
            var layer = LayerState.Ensure(db, tr, CoordFormat.Layer, 0);

            int n = 0;
            // The plan is given 6.0 times the ink factor and drawing units per millimetre; with
            // both fallbacks these are 6.0 and 0.001.
            foreach (var line in SetOutDatum.Plan(dx0, dy0, turn, x, y, 6.0 * f, 1.0 / mm))
            {
                var d = new RotatedDimension(line.Angle,
                    new Point3d(line.X1, line.Y1, 0), new Point3d(line.X2, line.Y2, 0),
                    new Point3d(line.LX, line.LY, 0), "", style);
                // SetDatabaseDefaults applies the drawing's current settings, so the style and
                // layer must be set after it or they would be overwritten.
                d.SetDatabaseDefaults(db);
                d.DimensionStyle = style;
                d.LayerId = layer;
                ms.AppendEntity(d);
                // The transaction takes the new dimension only after it is appended to model
                // space.
                tr.AddNewlyCreatedDBObject(d, true);

                // MarksOf later finds this dimension only if its DK word is datumx or datumy, and
                // Datums needs the OF: word and the datum words added next.
                var w = new List<string>
                {
                    "K:D",
                    "OF:" + thing,
                    "DK:" + line.Kind
                };
                w.AddRange(SetOutDatum.Words(dx0, dy0, turn));
                if (!string.IsNullOrEmpty(mark)) w.Add(MarkWord + mark);   // the marker it follows
                SetOutStore.SetWords(db, tr, d, "LS_SETOUT", w,
                    "a setting-out datum dimension");
                n++;
            }
            // Count of dimensions drawn for this spot, which Write adds into its line total.
            return n;
        }

        /// <summary>
        /// Writes the datum's gear over the numbered things, and returns the
        /// count line. Re-writing a spot's gear replaces that spot's lines.
        /// </summary>
        internal static string Write(Database db, Transaction tr, Point3d datum, double turn,
            IList<ObjectId> things, string mark = "")
        {
            // When the display setting is None it is switched to Both, so the new dimensions are
            // shown.
            if (SetOutStore.ShowsOf(db, tr) == SetOutShows.None)
                SetOutStore.SetShows(db, tr, SetOutShows.Both);

            // Read once before the loop; high and used are then kept up to date locally, so
            // numbers issued in this call don't collide.
            var reading = SetOutRead.Read(db, tr);
            int high = reading.HighWater;
            var used = reading.Numbers();
            int placed = 0, lines = 0;
            foreach (var id in things)
            {
                if (id.IsNull || id.IsErased) continue;
                var e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                Pos(e, out double x, out double y);
                if (double.IsNaN(x)) continue;

                // Only things without a positive number get one; updating high and used here keeps
                // the next thing in the same call from getting the same number.
                if (SetOutStore.NumberOf(e) <= 0)
                {
                    int n = SpNumbers.Next(high, used);
                    high = n; used.Add(n);
                    SetOutStore.SetNumber(db, tr, e, n);
                }
                // The spot's old datum dimensions are erased first, so writing again replaces them
                // instead of stacking copies.
                foreach (var old in MarksOf(db, tr, e.Handle.ToString()))
                    tr.GetObject(old, OpenMode.ForWrite).Erase();
                lines += Draw(db, tr, e.Handle.ToString(),
                    datum.X, datum.Y, turn, x, y, mark);
                placed++;
            }
            // The stored high water only ever rises.
            if (high > SetOutStore.HighWater(db, tr))
                SetOutStore.SetHighWater(db, tr, high);
            // The drawing is read again because numbers and dimensions have just changed, and the
            // follow pass needs to plan from that state.
            SetOutActs.ApplyFollow(db, tr,
                SetOutActs.PlanFollow(db, tr, SetOutRead.Read(db, tr)), turn);
            return SetOutDatum.Line(placed, lines);
        }

        /// <summary>The datum dimensions in model space, all of them or those of one thing.</summary>
        internal static List<ObjectId> MarksOf(Database db, Transaction tr, string thing)
        {
            var found = new List<ObjectId>();
            var ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                string cls;
                // Reading an entry's class can throw; such entries are skipped.
                try { cls = id.ObjectClass.DxfName; } catch { continue; }
                if (cls != "DIMENSION") continue;
                var words = SetOutStore.Words(tr.GetObject(id, OpenMode.ForRead),
                    "LS_SETOUT");
                // Dimensions without a datum kind word are not datum gear.
                if (!words.Contains("DK:datumx") &&
                    !words.Contains("DK:datumy")) continue;
                // A null thing collects every datum dimension; otherwise only those whose OF: word
                // matches the handle, ignoring case.
                if (thing == null ||
                    words.Contains("OF:" + thing, StringComparer.OrdinalIgnoreCase))
                    found.Add(id);
            }
            return found;
        }

        /// <summary>
        /// handle → the datum x/y and turn, the spot the dimension was drawn to,
        /// and whether the datum has followed its marker.
        /// </summary>
        internal static Dictionary<string, double[]> Datums(Database db, Transaction tr)
        {
            // Each array holds datum x, datum y, turn, the dimension's second extension-line point
            // as the spot it was drawn to, and 1 if the datum followed its marker. Because a thing
            // has both an x and a y dimension, the one read last fills its entry.
            var by = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var datum in MarksOf(db, tr, null))
            {
                var d = tr.GetObject(datum, OpenMode.ForRead) as RotatedDimension;
                if (d == null) continue;
                var words = SetOutStore.Words(d, "LS_SETOUT");
                var owner = words.FirstOrDefault(
                    w => w.StartsWith("OF:", StringComparison.Ordinal));
                if (owner == null) continue;

                // The datum reads where it was written, or where its marker now sits.
                double ox, oy, t;
                // Dimensions whose datum words can't be read are left out.
                if (!SetOutDatum.Read(words, out ox, out oy, out t)) continue;
                var mark = words.FirstOrDefault(
                    w => w.StartsWith(MarkWord, StringComparison.Ordinal));
                double moved = 0;
                if (mark != null)
                {
                    var p = MarkerAt(db, tr, mark.Substring(MarkWord.Length));
                    // A marker within 1e-6 of the written datum counts as unmoved.
                    if (p != null && (Math.Abs(p.Value.X - ox) > 1e-6 ||
                                      Math.Abs(p.Value.Y - oy) > 1e-6))
                    {
                        ox = p.Value.X; oy = p.Value.Y; moved = 1;   // follows its mark
                    }
                }

                by[owner.Substring(3)] =
                    new[] { ox, oy, t, d.XLine2Point.X, d.XLine2Point.Y, moved };
            }
            return by;
        }

        /// <summary>
        /// A thing the datum stands for that has moved off the gear it bears,
        /// or whose datum has followed its marker.
        /// </summary>
        internal static void Plan(Database db, Transaction tr, SetOutReading r, FollowPlan p, double tol)
        {
            var datums = Datums(db, tr);
            // With no datum dimensions there is nothing to plan.
            if (datums.Count == 0) return;
            foreach (var t in r.Things)
            {
                double[] d;
                if (!datums.TryGetValue(t.Handle, out d)) continue;
                // For example, with tol 0.5, a spot drawn to (10, 20) and the thing now at (10.8,
                // 20) is flagged, as is any thing whose datum followed its marker.
                if (Math.Abs(d[3] - t.X) > tol || Math.Abs(d[4] - t.Y) > tol
                    || (d.Length > 5 && d[5] > 0))   // or its datum has followed its marker
                    p.DatumRedraw.Add(t);
            }
        }

        internal static void Apply(Database db, Transaction tr, FollowPlan p)
        {
            if (p.DatumRedraw.Count == 0) return;
            var datums = Datums(db, tr);
            foreach (var t in p.DatumRedraw)
            {
                double[] d;
                if (!datums.TryGetValue(t.Handle, out d)) continue;
                // The mark lives on the dimensions about to be erased, so it must be read before
                // they go.
                var mark = MarkOf(db, tr, t.Handle);    // its mark is kept across the redraw
                foreach (var id in MarksOf(db, tr, t.Handle))
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                // Datums already gives the marker's position when it moved, so the new dimensions
                // record that origin and read as unmoved until the marker shifts again.
                Draw(db, tr, t.Handle, d[0], d[1], d[2], t.X, t.Y, mark);
            }
        }

        /// <summary>Handle → the datum offsets as text for a reading's things, from the drawing as it is.</summary>
        internal static Dictionary<string, string> FromWords(Database db, Transaction tr, SetOutReading r)
        {
            var by = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var datums = Datums(db, tr);
            foreach (var t in r.Things)
            {
                double[] d;
                if (!datums.TryGetValue(t.Handle, out d)) continue;
                double offX, offY;
                // Offsets run from the datum, or from its followed marker, to the thing's spot as
                // it stands now, and are then formatted with the reading's millimetres per unit.
                SetOutDatum.Figures(d[0], d[1], d[2], t.X, t.Y, out offX, out offY);
                by[t.Handle] = SetOutDatum.FromWords(offX, offY, r.MmPerU);
            }
            return by;
        }
    }
}
