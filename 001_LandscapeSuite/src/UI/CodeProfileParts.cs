/*
 * Keeps two lazily filled registries: the parts of a code profile, with their keys, and named
 * painters that draw a small WPF picture onto a Canvas. All and Paint each call BuiltIn first.
 * BuiltIn registers the parking, tree, wheel stop, sight line, walkway, aisle, kerb cut and
 * crossing parts, then the pictures, then hands over to the other registrars. Each key carries the
 * name of a picture that Paint looks up. Each part carries a UsedBy function that turns a key id
 * into text naming the car parks, kerb cuts or crossings the current data holds. The part list and
 * the picture map are shared static state, each guarded by a lock on itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LandscapeSuite.UI
{
    // The parts of a code profile, each with the keys it holds, and the pictures
    // that show what each number measures. Pictures are registered by name and
    // drawn faint until lit.
    public static class CodeProfileParts
    {
        /// <summary>
        /// Set once by the first BuiltIn call and never cleared, so the built-in registrations run
        /// at most once per process.
        /// </summary>
        private static bool _builtIn;

        public static void Register(CodeProfilePart part)
        {
            // Null parts and parts without an Id are dropped silently, so every stored part has a
            // non-empty Id to match on.
            if (part == null || string.IsNullOrEmpty(part.Id))
            {
                return;
            }
            lock (_parts)
            {
                // Parts match by Id only; keys inside parts are never compared, so one key id can
                // sit in two parts, as aisle_90 does in Parking and in Aisles.
                int index = _parts.FindIndex(p => p.Id == part.Id);
                if (index >= 0)
                {
                    // A known Id replaces the old part in its slot, so it keeps its place in All.
                    // A built-in part also overwrites any part registered earlier under the same
                    // Id, because BuiltIn first runs on the first All or Paint call.
                    _parts[index] = part;
                    return;
                }
                // New Ids are appended, so All lists parts in the order they were first
                // registered.
                _parts.Add(part);
            }
        }

        public static IList<CodeProfilePart> All
        {
            get
            {
                // Running the built-ins first means the first snapshot already holds them, even if
                // nothing else has triggered registration.
                BuiltIn();
                lock (_parts)
                {
                    // The list is copied under the lock so callers can enumerate it while others
                    // register parts; the part objects inside are shared, not cloned.
                    return _parts.ToList();
                }
            }
        }

        public static void RegisterPicture(string name, Action<Canvas, bool> paint)
        {
            // An empty name or a null painter is ignored, which is why Paint can treat the empty
            // name as never found.
            if (string.IsNullOrEmpty(name) || paint == null)
            {
                return;
            }
            lock (_pics)
            {
                // The indexer adds a new name or overwrites an existing one, so registering a name
                // twice keeps the later painter instead of throwing. Names compare ordinally, so
                // case matters.
                _pics[name] = paint;
            }
        }

        public static bool Paint(string name, Canvas c, bool lit)
        {
            // This makes sure the built-in pictures exist before the lookup.
            BuiltIn();
            Action<Canvas, bool> paint;
            lock (_pics)
            {
                // A null name is mapped to the empty string because a Dictionary lookup throws on
                // a null key. Empty names are never registered, so a null or empty name finds
                // nothing and Paint returns false.
                _pics.TryGetValue(name ?? "", out paint);
            }
            if (paint == null)
            {
                return false;
            }
            try
            {
                // The painter runs after the lock is released, so a slow drawing does not hold up
                // RegisterPicture on other threads.
                paint(c, lit);
                return true;
            }
            catch (Exception e)
            {
                // A failing painter is noted and reported as false. Shapes it added to the canvas
                // before throwing stay there, because each helper adds its shape as it goes.
                Core.Fault.Note("CodeProfileParts.Paint " + name, e);
                return false;
            }
        }

        private static void BuiltIn()
        {
            if (_builtIn)
            {
                return;
            }
            // The flag is set before any registration, so any call back into All or Paint from the
            // registrars below returns at once instead of recursing.
            _builtIn = true;
            // One delegate is shared by the five car park parts; it receives the key id and picks
            // what to report from it.
            Func<string, string> carParks = CarParksUsing;
            // Keys uses a collection initializer, which adds to the collection the part already
            // holds. Each key gets an id, a caption, the picture name Paint looks up, a unit and a
            // short note, often empty. A picture name with nothing registered makes Paint return
            // false.
            Register(new CodeProfilePart
            {
                Id = "park",
                Name = "Parking",
                Reads = "Car Park · Row · Bay",
                UsedBy = carParks,
                Keys =
                {
                    new CodeProfileKey("bay_w", "Ordinary Bay, Width", "bay", CodeUnit.Length, ""),
                    new CodeProfileKey("bay_l", "Ordinary Bay, Length", "bayl", CodeUnit.Length, ""),
                    new CodeProfileKey("bay_l_par", "Parallel Bay, Length", "par", CodeUnit.Length, ""),
                    new CodeProfileKey("aisle_90", "Aisle at 90°, Two-Way", "aisle", CodeUnit.Length, ""),
                    new CodeProfileKey("aisle_60", "Aisle at 60°, One-Way", "aisle60", CodeUnit.Length, ""),
                    new CodeProfileKey("aisle_45", "Aisle at 45°, One-Way", "aisle60", CodeUnit.Length, ""),
                    new CodeProfileKey("aisle_par", "Aisle by Parallel Bays", "par", CodeUnit.Length, ""),
                    new CodeProfileKey("bay_w_max", "A Bay on a Bend, Widest End", "bend", CodeUnit.Length, ""),
                    new CodeProfileKey("acc_share", "Accessible Bays Needed", "count", CodeUnit.Ratio, ""),
                    new CodeProfileKey("acc_zone", "Accessible Bay's Side Zone", "zone", CodeUnit.Length, ""),
                    new CodeProfileKey("cross_aisle_bays", "A Cross Aisle Every", "cross", CodeUnit.Count, ""),
                    new CodeProfileKey("island_every", "An Island Every", "island", CodeUnit.Count, ""),
                    new CodeProfileKey("end_island_min", "End Island, Least", "end", CodeUnit.Length, ""),
                    new CodeProfileKey("screen_setback", "Street Screen Setback", "setback", CodeUnit.Length, ""),
                    new CodeProfileKey("island_fillet", "Island Corner Fillet", "island", CodeUnit.Length, ""),
                    new CodeProfileKey("island_gap", "Least Gap Between Islands", "island", CodeUnit.Length, ""),
                    new CodeProfileKey("strip_w", "Planting Strip Between the Rows", "island", CodeUnit.Length, ""),
                    new CodeProfileKey("island_min", "Least Island, Width", "island", CodeUnit.Length, ""),
                    new CodeProfileKey("island_min_l", "Least Island, Length", "island", CodeUnit.Length, ""),
                    new CodeProfileKey("island_start", "Narrow Island Starts At", "island", CodeUnit.Length, ""),
                    new CodeProfileKey("notch_run_bays", "Least Run in an Island's Notch", "island", CodeUnit.Count, "")
                }
            });
            // For this part's crown and shade_share keys, CarParksUsing reports island counts
            // rather than bay totals.
            Register(new CodeProfilePart
            {
                Id = "tree",
                Name = "Trees and Shade",
                Reads = "Car Park islands",
                UsedBy = carParks,
                Keys =
                {
                    new CodeProfileKey("crown", "A Plant's Crown When Its Card Has None", "crown", CodeUnit.Length, ""),
                    new CodeProfileKey("shade_share", "Shade Asked of the Paving", "shade", CodeUnit.Ratio, "")
                }
            });
            // Material and Colour are Text keys; their pictures show words and a plain block
            // rather than a dimension.
            Register(new CodeProfilePart
            {
                Id = "ws",
                Name = "Wheel Stops",
                Reads = "Edit Type · the bay's Wheel Stop",
                UsedBy = carParks,
                Keys =
                {
                    new CodeProfileKey("ws_l", "Length", "wsl", CodeUnit.Length, ""),
                    new CodeProfileKey("ws_w", "Width", "wsw", CodeUnit.Length, ""),
                    new CodeProfileKey("ws_h", "Height", "wsh", CodeUnit.Length, ""),
                    new CodeProfileKey("ws_off", "From the Head", "wsoff", CodeUnit.Length, ""),
                    new CodeProfileKey("ws_material", "Material", "wsmat", CodeUnit.Text, ""),
                    new CodeProfileKey("ws_colour", "Colour", "wscol", CodeUnit.Text, "")
                }
            });
            Register(new CodeProfilePart
            {
                Id = "sight",
                Name = "Sight Lines",
                Reads = "Car Park Entry",
                UsedBy = carParks,
                Keys =
                {
                    new CodeProfileKey("sight_a", "Sight Triangle, Set Back", "sight", CodeUnit.Length, ""),
                    new CodeProfileKey("sight_b", "Sight Triangle, Along the Street", "sightb", CodeUnit.Length, ""),
                    new CodeProfileKey("splay", "Crossover Splay", "splay", CodeUnit.Length, "")
                }
            });
            // Every walkway key names the same walk picture, so each one shows the one path-width
            // drawing.
            Register(new CodeProfilePart
            {
                Id = "walk",
                Name = "Walkways",
                Reads = "Walkways (LSWALKWAY) · the Walkway window",
                UsedBy = carParks,
                Keys =
                {
                    new CodeProfileKey("walk_w", "Strip Path", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_w_2", "Main Route", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_w_3", "Walkway, Widest", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_least", "Least Clear Width", "walk", CodeUnit.Length, "red under it"),
                    new CodeProfileKey("walk_pass_w", "Passing Place Width", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_pass_l", "Passing Place Length", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_pass_every", "Passing Places Every", "walk", CodeUnit.Length, "on a path under the passing place's width"),
                    new CodeProfileKey("walk_bumper", "Bumper Overhang Kept Clear", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_cross_w", "Crossing Width", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_gentle", "Gentle Slope", "walk", CodeUnit.Slope, "no rails, no landings"),
                    new CodeProfileKey("walk_ramp", "Ramp Slope", "walk", CodeUnit.Slope, ""),
                    new CodeProfileKey("walk_land_rise", "A Landing After This Rise", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_land_after", "Or After This Length of Ramp", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_land_l", "Landing Length", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_land_w", "Landing Width", "walk", CodeUnit.Length, "never narrower than the path"),
                    new CodeProfileKey("walk_step_rise", "Steps, Riser at Most", "walk", CodeUnit.Length, ""),
                    new CodeProfileKey("walk_step_going", "Steps, Going", "walk", CodeUnit.Length, "")
                }
            });
            // aisle_90 is registered again here with the lane2 picture. This part holds its own
            // key object, separate from the Parking part's.
            Register(new CodeProfilePart
            {
                Id = "aisles",
                Name = "Aisles",
                Reads = "Car Park · aisles and bends",
                UsedBy = carParks,
                Keys =
                {
                    new CodeProfileKey("aisle_1w", "Straight Lane, One-Way", "lane1", CodeUnit.Length, ""),
                    new CodeProfileKey("aisle_90", "Straight Lanes, Two-Way", "lane2", CodeUnit.Length, "the Parking part's Aisle at 90°"),
                    new CodeProfileKey("aisle_kerb", "Side Kerb Strip", "lanekerb", CodeUnit.Length, "each side, raised"),
                    new CodeProfileKey("aisle_paint", "Painted Strip Instead", "lanepaint", CodeUnit.Length, "each side, straight runs only"),
                    new CodeProfileKey("bend_1w", "Lane on a Bend, One-Way", "bend1", CodeUnit.Length, ""),
                    new CodeProfileKey("bend_2w", "Lanes on a Bend, Two-Way", "bend2", CodeUnit.Length, ""),
                    new CodeProfileKey("bend_kerb_in", "Inner Kerb Strip on a Bend", "bendkin", CodeUnit.Length, ""),
                    new CodeProfileKey("bend_kerb_out", "Outer Kerb Strip on a Bend", "bendkout", CodeUnit.Length, ""),
                    new CodeProfileKey("bend_r_in", "Inner Radius, Least", "bendrin", CodeUnit.Length, "never tighter"),
                    new CodeProfileKey("bend_r_out_1w", "Outer Radius, One-Way", "bendrout", CodeUnit.Length, "at least"),
                    new CodeProfileKey("bend_r_out_2w", "Outer Radius, Two-Way", "bendrout", CodeUnit.Length, "at least"),
                    new CodeProfileKey("bend_divider", "Middle Divider, Two-Way Bend", "benddiv", CodeUnit.Length, ""),
                    new CodeProfileKey("bend_widen_below_r", "Widen a Bend Tighter Than", "bendrin", CodeUnit.Length, "inner radius"),
                    new CodeProfileKey("aisle_meet_deg", "Least Angle Where Aisles Meet", "aisle", CodeUnit.Deg, "under it the ring takes a row on its inner side")
                }
            });
            // KerbCutsUsing ignores which key is asked and lists every kerb cut name. Least on the
            // width key holds another key id as a string.
            Register(new CodeProfilePart
            {
                Id = "kerb",
                Name = "Kerb Cuts",
                Reads = "Kerb Cut",
                UsedBy = KerbCutsUsing,
                Keys =
                {
                    new CodeProfileKey("kc_kind", "Kind When It Fits", "kckind", CodeUnit.Kind, "the kind a new cut starts on"),
                    new CodeProfileKey("kc_w", "Ramp Width", "kcw", CodeUnit.Length, "Override… keeps the project's own") { Least = "kc_w_min" },
                    new CodeProfileKey("kc_slope", "Ramp Slope", "kcslope", CodeUnit.Slope, "the length is the kerb × this"),
                    new CodeProfileKey("kc_flare_slope", "Flare Slope", "kcflare", CodeUnit.Slope, "the flare is as wide as it needs"),
                    new CodeProfileKey("kc_lip", "Lip at the Road", "kclip", CodeUnit.Mm, "at most"),
                    new CodeProfileKey("kc_tactile", "Tactile Depth", "kctactile", CodeUnit.Length, "across the foot of the ramp"),
                    new CodeProfileKey("kc_behind", "Left to Walk Behind", "kcbehind", CodeUnit.Length, "less than this: offer Lowered"),
                    new CodeProfileKey("kc_low_slope", "Lowered, Slope Each Side", "kclow", CodeUnit.Slope, "for a narrow footway"),
                    new CodeProfileKey("kc_kerb_h", "Kerb Height", "kckerbh", CodeUnit.Mm, "a ramp is this × the ramp slope"),
                    new CodeProfileKey("kc_up_max", "Footway Kerb, at Most", "kckerbh", CodeUnit.Mm, "a kerb run standing higher is a Health row, with the ramp it forces")
                }
            });
            // CrossingsUsing reports the crossings of the active drawing, not database rows like
            // the other parts.
            Register(new CodeProfilePart
            {
                Id = "crossing",
                Name = "Crossings",
                Reads = "Crossing",
                UsedBy = CrossingsUsing,
                Keys =
                {
                    new CodeProfileKey("cr_type", "Type a New Crossing Starts On", "crtype", CodeUnit.Text, "Zebra · Raised Table · Painted Lines · Flush Paved; Tab cycles them"),
                    new CodeProfileKey("cr_w", "Crossing Width", "crw", CodeUnit.Length, "square to the path"),
                    new CodeProfileKey("cr_bar", "Zebra Bar", "crbar", CodeUnit.Length, "along the traffic, as long as the crossing is wide"),
                    new CodeProfileKey("cr_bar_gap", "Zebra Gap", "crbar", CodeUnit.Length, "between the bars"),
                    new CodeProfileKey("cr_line", "Painted Line Width", "crline", CodeUnit.Length, "two dashed lines"),
                    new CodeProfileKey("cr_dash", "Dash", "crline", CodeUnit.Length, ""),
                    new CodeProfileKey("cr_dash_gap", "Dash Gap", "crline", CodeUnit.Length, ""),
                    new CodeProfileKey("cr_paint", "Paint", "crpaint", CodeUnit.Text, "White · Yellow"),
                    new CodeProfileKey("cr_ramp", "Raised Table, Ramp Each Side", "crramp", CodeUnit.Length, "along the traffic"),
                    new CodeProfileKey("cr_height", "Raised Table, Height", "crramp", CodeUnit.Length, "above the aisle"),
                    new CodeProfileKey("cr_tactile", "Tactile Depth", "crtac", CodeUnit.Length, "at each end, outside the aisle")
                }
            });
            // These calls run inside the first BuiltIn, while _builtIn is already true. Any new
            // part they register lands after the crossings part in All, and the local pictures are
            // registered in between.
            CodeProfileAccess.Register();
            Pictures();
            CrossingPictures();
            CodeProfileSiteUse.Register();
            CodeProfileClearances.Register();
            CodeProfilePartChecks.Register();
            CodeProfilePartChecks.RegisterPlanterSoil();
        }

        // The crossings in the open drawing, by name and type.
        private static string CrossingsUsing(string key)
        {
            try
            {
                // With no open drawing there is nothing to list, so the text is empty.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return "";
                }
                // The read lock and the transaction are both disposed when the block ends, the
                // transaction first.
                using (Core.UndoGroup.ReadLock(doc))
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // ToList runs the query while the transaction is still open. Each entry is
                        // the crossing's name followed by the word for its type.
                        List<string> names = Drawing.Access.CrossingPlacer.Results(doc.Database, tr)
                            .Select(x => x.Key.Name + " " + Core.Access.CrossingTypes.Word(x.Key.Cells.Type))
                            .ToList();
                        // The transaction is committed before the joined names are returned.
                        tr.Commit();
                        return string.Join(" · ", names);
                    }
                }
            }
            catch
            {
                // Any failure, including no AutoCAD session, gives empty text rather than an
                // exception in the UI.
                return "";
            }
        }

        private static void CrossingPictures()
        {
            // Only the measured element takes this brush, so lighting a picture changes just the
            // dimension or label.
            Func<bool, Brush> mark = lit => lit ? A : Dim;
            RegisterPicture("crtype", (c, lit) =>
            {
                // The two lines at y 14 and y 64 are the aisle edges that every crossing picture
                // except crramp starts from.
                P(c, "M8 14H168M8 64H168", W, 1.4, null, false);
                // Five thick vertical bars sit 12 apart between x 60 and x 108; only the Tab label
                // follows the lit state.
                P(c, "M60 14V64M72 14V64M84 14V64M96 14V64M108 14V64", W, 5d, null, false);
                T(c, 140d, 39d, "Tab", mark(lit));
            });
            RegisterPicture("crw", (c, lit) =>
            {
                P(c, "M8 14H168M8 64H168", W, 1.4, null, false);
                // Dashed grey lines mark the crossing's two edges at x 64 and 112, and the
                // dimension below spans exactly that gap.
                P(c, "M64 14V64M112 14V64", G, 1.4, null, true);
                P(c, DimH(64d, 112d, 72d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("crbar", (c, lit) =>
            {
                P(c, "M8 14H168M8 64H168", W, 1.4, null, false);
                // Four horizontal bars 6 thick are centred on y 22, 34, 46 and 58. DimV(124, 19,
                // 25) spans one bar: its centre 22, less 3 and plus 3.
                P(c, "M64 22H112M64 34H112M64 46H112M64 58H112", W, 6d, null, false);
                P(c, DimV(124d, 19d, 25d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("crline", (c, lit) =>
            {
                P(c, "M8 14H168M8 64H168", W, 1.4, null, false);
                P(c, "M64 14V64M112 14V64", W, 3d, null, true);
                P(c, DimV(124d, 14d, 30d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("crpaint", (c, lit) =>
            {
                P(c, "M8 14H168M8 64H168", W, 1.4, null, false);
                // This picture lights by turning the bars yellow instead of lighting a dimension.
                P(c, "M64 22H112M64 34H112M64 46H112M64 58H112", lit ? Yel : W, 6d, null, false);
            });
            RegisterPicture("crramp", (c, lit) =>
            {
                // This is a side view: each ramp climbs from y 60 to y 40 over 18 units. DimH(106,
                // 124) spans the right ramp and DimV(132, 40, 60) spans the table height.
                P(c, "M8 60H52L70 40H106L124 60H168", W, 1.4, null, false);
                P(c, DimH(106d, 124d, 70d), mark(lit), 1.4, null, false);
                P(c, DimV(132d, 40d, 60d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("crtac", (c, lit) =>
            {
                P(c, "M8 14H168M8 64H168", W, 1.4, null, false);
                // Tactile strips sit just outside the aisle lines, from y 4 to 14 and from y 64 to
                // 74. The dimension spans the top strip.
                P(c, "M64 4H112V14H64Z", Yel, 1.4, Yel, false);
                P(c, "M64 64H112V74H64Z", Yel, 1.4, Yel, false);
                P(c, DimV(124d, 4d, 14d), mark(lit), 1.4, null, false);
            });
        }

        private static string KerbCutsUsing(string key)
        {
            try
            {
                // Any failure reading the database gives empty text.
                return string.Join(" · ", Data.Db.KerbCutNames());
            }
            catch
            {
                return "";
            }
        }

        // The car parks the database mirrors, with what each key reads of them.
        private static string CarParksUsing(string key)
        {
            try
            {
                // Returning early on no rows keeps every key's text empty, not just a separator.
                List<Data.Db.CarParkMirrorRow> rows = Data.Db.CarParkMirrors();
                if (rows.Count == 0)
                {
                    return "";
                }
                if (key == "acc_share")
                {
                    // Total bays are Bays + Acc + Ev + Fam. A row named North with 40, 3, 4 and 2
                    // reads "North · 3 of 49".
                    return string.Join(" · ", rows.Select(m => m.Name + " · " + m.Acc.ToString() + " of " + (m.Bays + m.Acc + m.Ev + m.Fam).ToString()));
                }
                if (key == "island_every" || key == "crown" || key == "shade_share")
                {
                    // These three keys concern islands and shade, so they report island counts,
                    // for example "North · 6 islands".
                    return string.Join(" · ", rows.Select(m => m.Name + " · " + m.Islands.ToString() + " islands"));
                }
                // Every other key reports each car park's total bays, counted the same way as the
                // acc_share total.
                return string.Join(" · ", rows.Select(m => m.Name + " · " + (m.Bays + m.Acc + m.Ev + m.Fam).ToString() + " bays"));
            }
            catch
            {
                return "";
            }
        }

        private static Brush Fz(string hex)
        {
            // BrushConverter reads the hex text; an eight-digit form puts alpha first. The result
            // is cast to SolidColorBrush.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            // Freezing makes the brush immutable, so one instance can be shared by every shape in
            // every picture.
            brush.Freeze();
            return brush;
        }

        private static void P(Canvas c, string data, Brush stroke, double w = 1.4, Brush fill = null, bool dash = false)
        {
            // Geometry.Parse reads WPF path markup: M moves, H and V draw straight lines, L draws
            // a line, A draws an arc and Z closes the figure.
            var path = new Path { Data = Geometry.Parse(data), Stroke = stroke, StrokeThickness = w, Fill = fill };
            if (dash)
            {
                // Dash lengths are multiples of the stroke thickness, so at 1.4 this draws 5.6 on
                // and 4.2 off.
                path.StrokeDashArray = new DoubleCollection { 4d, 3d };
            }
            c.Children.Add(path);
        }

        private static void T(Canvas c, double x, double y, string text, Brush b)
        {
            var block = new TextBlock { Text = text, FontSize = 10d, Foreground = b, FontWeight = FontWeights.SemiBold };
            // Measuring with unbounded space fills DesiredSize before layout, which the centring
            // below needs.
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The text is centred on (x, y): a block 40 wide and 14 tall at (88, 62) gets left 68
            // and top 55.
            Canvas.SetLeft(block, x - block.DesiredSize.Width / 2d);
            Canvas.SetTop(block, y - block.DesiredSize.Height / 2d);
            c.Children.Add(block);
        }

        private static string DimH(double x1, double x2, double y)
        {
            // This builds a horizontal dimension with end ticks. DimH(76, 112, 72) gives "M76
            // 72H112M76 68v8M112 68v8": a line from x 76 to 112 at y 72, and ticks from y 68 to 76
            // at each end.
            return "M" + x1.ToString() + " " + y.ToString() + "H" + x2.ToString() + "M" + x1.ToString() + " " + (y - 4d).ToString() + "v8M" + x2.ToString() + " " + (y - 4d).ToString() + "v8";
        }

        private static string DimV(double x, double y1, double y2)
        {
            // This builds the vertical twin of DimH. DimV(140, 24, 54) gives "M140 24V54M136
            // 24h8M136 54h8": a line at x 140 with ticks from x 136 to 144 at each end.
            return "M" + x.ToString() + " " + y1.ToString() + "V" + y2.ToString() + "M" + (x - 4d).ToString() + " " + y1.ToString() + "h8M" + (x - 4d).ToString() + " " + y2.ToString() + "h8";
        }

        private static void Pictures()
        {
            // Only the dimension or caption uses this brush; the base drawing keeps its fixed
            // colours whether lit or not.
            Func<bool, Brush> mark = lit => lit ? A : Dim;
            RegisterPicture("bay", (c, lit) =>
            {
                // The bay lines stand 36 apart, at x 40, 76, 112 and 148, so DimH(76, 112) spans
                // exactly one bay.
                P(c, "M40 12V66M76 12V66M112 12V66M148 12V66", W, 1.4, null, false);
                P(c, DimH(76d, 112d, 72d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("bayl", (c, lit) =>
            {
                P(c, "M40 12V66M76 12V66M112 12V66M148 12V66", W, 1.4, null, false);
                // The dimension runs the full line length, from y 12 to 66, which is the bay's
                // depth.
                P(c, DimV(160d, 12d, 66d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("par", (c, lit) =>
            {
                P(c, "M8 30H168M8 56H168M50 30V56M110 30V56", W, 1.4, null, false);
                P(c, DimH(50d, 110d, 68d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("aisle", (c, lit) =>
            {
                // Bay ticks stand above y 24 and below y 54, and DimV(140, 24, 54) spans the clear
                // aisle between the two rows.
                P(c, "M10 8V24M40 8V24M70 8V24M100 8V24M130 8V24M160 8V24M10 54V70M40 54V70M70 54V70M100 54V70M130 54V70M160 54V70M8 24H168M8 54H168", W, 1.2, null, false);
                P(c, "M60 39h40l-6-4m6 4l-6 4M116 39h-30", G, 1.4, null, false);
                P(c, DimV(140d, 24d, 54d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("aisle60", (c, lit) =>
            {
                // The same layout as aisle, with slanted bay lines and a single arrow for one-way
                // flow.
                P(c, "M10 24L22 8M40 24L52 8M70 24L82 8M100 24L112 8M130 24L142 8M10 54L22 70M40 54L52 70M70 54L82 70M100 54L112 70M130 54L142 70M8 24H168M8 54H168", W, 1.2, null, false);
                P(c, "M60 39h40l-6-4m6 4l-6 4", G, 1.4, null, false);
                P(c, DimV(156d, 24d, 54d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("bend", (c, lit) =>
            {
                P(c, "M14 70 A 90 90 0 0 1 162 70", W, 1.2, null, false);
                P(c, "M40 30 A 60 60 0 0 1 136 30", G, 1.4, null, false);
                P(c, "M52 40L36 22M70 34L62 14M88 32V12M106 34L114 14M124 40L140 22", W, 1.2, null, false);
                // Only one bay's outer edge on the arc is drawn in the mark brush, and thicker, to
                // pick out the widest end.
                P(c, "M106 34L124 40", mark(lit), 2.2, null, false);
            });
            RegisterPicture("count", (c, lit) =>
            {
                for (int i = 0; i < 9; i++)
                {
                    // Nine bays are placed at x = 8 + i × 18, from 8 to 152. The last two, i = 7
                    // and 8, are blue to stand for the accessible share.
                    c.Children.Add(Pos(new Rectangle { Width = 16d, Height = 30d, Stroke = i > 6 ? Blue : W, StrokeThickness = 1d, Fill = i > 6 ? BlueFill : null }, 8 + i * 18, 16d));
                }
                T(c, 88d, 62d, "share of the bays", mark(lit));
            });
            RegisterPicture("zone", (c, lit) =>
            {
                // The blue fill from x 58 to 80 sits between two bay lines, and DimH(58, 80) spans
                // it.
                c.Children.Add(Pos(new Rectangle { Width = 22d, Height = 58d, Fill = BlueFill }, 58d, 10d));
                P(c, "M28 10V68M58 10V68M80 10V68M110 10V68M140 10V68", W, 1.4, null, false);
                P(c, DimH(58d, 80d, 74d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("cross", (c, lit) =>
            {
                P(c, "M8 20H70M106 20H168M8 58H70M106 58H168M20 20V8M40 20V8M60 20V8M116 20V8M136 20V8M156 20V8M20 58V70M40 58V70M60 58V70M116 58V70M136 58V70M156 58V70", W, 1.2, null, false);
                // The paved cross aisle covers x 70 to 106, and the dimension spans the run of
                // bays from x 8 up to it.
                c.Children.Add(Pos(new Rectangle { Width = 36d, Height = 62d, Fill = Pave }, 70d, 8d));
                P(c, DimH(8d, 70d, 40d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("island", (c, lit) =>
            {
                P(c, "M10 12V60M30 12V60M50 12V60M70 12V60M106 12V60M126 12V60M146 12V60M166 12V60M8 60H168", W, 1.2, null, false);
                // The island fills the gap from x 70 to 106; DimH(10, 70) spans the bays before
                // it, which is what the island and strip keys count or measure.
                c.Children.Add(Pos(new Rectangle { Width = 36d, Height = 48d, Fill = GreenFill, Stroke = Green, StrokeThickness = 1d }, 70d, 12d));
                P(c, DimH(10d, 70d, 70d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("end", (c, lit) =>
            {
                P(c, "M40 12V60M60 12V60M80 12V60M100 12V60M120 12V60M140 12V60M8 60H168", W, 1.2, null, false);
                // The end island runs from x 14 to 40, and the dimension spans exactly its width.
                c.Children.Add(Pos(new Rectangle { Width = 26d, Height = 48d, Fill = GreenFill, Stroke = Green, StrokeThickness = 1d }, 14d, 12d));
                P(c, DimH(14d, 40d, 70d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("setback", (c, lit) =>
            {
                P(c, "M8 14H168", W, 2d, null, false);
                P(c, "M8 36H168M30 36V70M60 36V70M90 36V70M120 36V70M150 36V70", W, 1.2, null, false);
                foreach (int x in new[] { 40, 80, 120 })
                {
                    c.Children.Add(Pos(new Ellipse { Width = 14d, Height = 14d, Fill = GreenFill, Stroke = Green }, x, 18d));
                }
                // The dimension spans from the street line at y 14 down to the first row at y 36.
                P(c, DimV(20d, 14d, 36d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("crown", (c, lit) =>
            {
                // The crown is 56 across from x 60, and DimH(60, 116) spans its full diameter.
                c.Children.Add(Pos(new Ellipse { Width = 56d, Height = 56d, Fill = GreenFill, Stroke = Green, StrokeThickness = 1.4 }, 60d, 6d));
                P(c, "M88 34V74", Green, 2.4, null, false);
                P(c, DimH(60d, 116d, 70d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("shade", (c, lit) =>
            {
                c.Children.Add(Pos(new Rectangle { Width = 160d, Height = 50d, Fill = Pave }, 8d, 14d));
                foreach (int x in new[] { 30, 90, 150 })
                {
                    // Subtracting 22 centres each 44-wide crown on x 30, 90 and 150, giving lefts
                    // of 8, 68 and 128.
                    c.Children.Add(Pos(new Ellipse { Width = 44d, Height = 44d, Fill = GreenFill, Stroke = Green }, x - 22, 17d));
                }
                T(c, 88d, 72d, "paving under a crown", mark(lit));
            });
            RegisterPicture("walk", (c, lit) =>
            {
                c.Children.Add(Pos(new Rectangle { Width = 160d, Height = 26d, Fill = Pave }, 8d, 26d));
                P(c, "M8 26H168M8 52H168", W, 1.4, null, false);
                // The dimension spans the paved path's full width, from y 26 to 52.
                P(c, DimV(88d, 26d, 52d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("sight", (c, lit) =>
            {
                P(c, "M8 22H70M106 22H168", W, 2d, null, false);
                // The dashed triangle runs from the entry point at (88, 52) to the street at x 20
                // and x 156; the block below it stands for the exit.
                P(c, "M88 52L20 22L156 22Z", G, 1.2, null, true);
                c.Children.Add(Pos(new Rectangle { Width = 8d, Height = 12d, Fill = W }, 84d, 52d));
                // sight measures the set-back depth from the street at y 22 to y 52; sightb
                // measures along the street from 88 to 156.
                P(c, DimV(100d, 22d, 52d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("sightb", (c, lit) =>
            {
                P(c, "M8 22H70M106 22H168", W, 2d, null, false);
                P(c, "M88 52L20 22L156 22Z", G, 1.2, null, true);
                c.Children.Add(Pos(new Rectangle { Width = 8d, Height = 12d, Fill = W }, 84d, 52d));
                P(c, DimH(88d, 156d, 12d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("splay", (c, lit) =>
            {
                P(c, "M8 40H62M114 40H168", W, 2d, null, false);
                // The crossover's right side runs from x 106 at the street to x 118 at its foot,
                // and DimH(106, 118) spans that splay.
                P(c, "M70 40L58 66H118L106 40Z", W, 1.2, Pave, false);
                P(c, DimH(106d, 118d, 72d), mark(lit), 1.4, null, false);
            });
            // This is the shared base for three wheel stop pictures. The stop is 60 by 7 at (58,
            // 26), so it spans x 58 to 118 and y 26 to 33.
            Action<Canvas> bayWithStop = c =>
            {
                P(c, "M8 10H168", W, 2d, null, false);
                P(c, "M40 10V70M136 10V70", W, 1.2, null, false);
                c.Children.Add(Pos(new Rectangle { Width = 60d, Height = 7d, Fill = Yel }, 58d, 26d));
            };
            RegisterPicture("wsl", (c, lit) =>
            {
                bayWithStop(c);
                // DimH(58, 118) spans the stop's length.
                P(c, DimH(58d, 118d, 46d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("wsw", (c, lit) =>
            {
                bayWithStop(c);
                // DimV(128, 26, 33) spans the stop's 7-unit width.
                P(c, DimV(128d, 26d, 33d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("wsoff", (c, lit) =>
            {
                bayWithStop(c);
                // DimV(52, 10, 26) spans from the bay's head line at y 10 to the stop's near edge.
                P(c, DimV(52d, 10d, 26d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("wsh", (c, lit) =>
            {
                P(c, "M8 56H168", W, 1.2, null, false);
                c.Children.Add(Pos(new Rectangle { Width = 26d, Height = 16d, Fill = Yel }, 76d, 40d));
                c.Children.Add(Pos(new Ellipse { Width = 34d, Height = 34d, Stroke = G, StrokeThickness = 1.4 }, 108d, 22d));
                // This is a side view: the stop stands 16 tall from y 40 to the ground at y 56,
                // and the dimension spans that height; the circle stands for a wheel.
                P(c, DimV(66d, 40d, 56d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("wsmat", (c, lit) =>
            {
                P(c, "M8 56H168", W, 1.2, null, false);
                c.Children.Add(Pos(new Rectangle { Width = 60d, Height = 18d, Fill = Pave, Stroke = W, StrokeThickness = 1d }, 58d, 38d));
                T(c, 88d, 20d, "precast, rubber, recycled", mark(lit));
            });
            RegisterPicture("wscol", (c, lit) =>
            {
                P(c, "M8 56H168", W, 1.2, null, false);
                c.Children.Add(Pos(new Rectangle { Width = 60d, Height = 18d, Fill = Yel }, 58d, 38d));
                T(c, 88d, 20d, "the stop's colour", mark(lit));
            });
            // The kerb and aisle pictures get the same mark function, so they light the same way.
            KerbPictures(mark);
            AislePictures(mark);
        }

        private static void AislePictures(Func<bool, Brush> mark)
        {
            // The two flags pick the extras. With two set, a dashed centre line and a second,
            // reversed arrow are drawn; with strips set, 4-tall grey strips are drawn along both
            // edges.
            Action<Canvas, bool, bool> lane = (c, two, strips) =>
            {
                c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 34d, Fill = Pave }, 0d, 22d));
                P(c, "M0 22H176M0 56H176", W, 1.4, null, false);
                if (strips)
                {
                    c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 4d, Fill = G }, 0d, 22d));
                    c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 4d, Fill = G }, 0d, 52d));
                }
                if (two)
                {
                    P(c, "M10 39H166", W, 1d, null, true);
                }
                P(c, "M60 39h30l-5-4m5 4l-5 4", G, 1.4, null, false);
                if (two)
                {
                    P(c, "M126 39h-30l5-4m-5 4l5 4", G, 1.4, null, false);
                }
            };
            RegisterPicture("lane1", (c, lit) =>
            {
                lane(c, false, false);
                // The lane is 34 deep, from y 22 to 56, and the dimension spans it.
                P(c, DimV(150d, 22d, 56d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("lane2", (c, lit) =>
            {
                lane(c, true, false);
                P(c, DimV(150d, 22d, 56d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("lanekerb", (c, lit) =>
            {
                lane(c, true, true);
                // The dimension spans a little past the top strip, and a 3-thick stroke over y 22
                // to 26 picks out the strip itself.
                P(c, DimV(150d, 18d, 26d), mark(lit), 1.4, null, false);
                P(c, "M150 22v4", mark(lit), 3d, null, false);
            });
            RegisterPicture("lanepaint", (c, lit) =>
            {
                lane(c, true, false);
                // Yellow strips 7 tall are laid over both edges of a two-way lane without kerb
                // strips.
                c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 7d, Fill = Yel }, 0d, 22d));
                c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 7d, Fill = Yel }, 0d, 49d));
                P(c, DimV(150d, 16d, 29d), mark(lit), 1.4, null, false);
                T(c, 88d, 70d, "straight runs only", mark(lit));
            });
            Action<Canvas, bool, bool> bend = (c, two, kerbs) =>
            {
                // The paved bend is a closed shape between an inner arc of radius 20 and an outer
                // arc of radius 62, joined by straight sides.
                P(c, "M36 74 A 20 20 0 0 0 16 54 V12 A 62 62 0 0 1 78 74 Z", W, 1.2, Pave, false);
                if (kerbs)
                {
                    // The inner kerb is stroked 4 thick and the outer 6 thick; bendkin and
                    // bendkout redraw these same arcs in the mark brush to light one of them.
                    P(c, "M36 74 A 20 20 0 0 0 16 54", G, 4d, null, false);
                    P(c, "M16 12 A 62 62 0 0 1 78 74", G, 6d, null, false);
                }
                if (two)
                {
                    // The dashed middle arc of radius 41 divides the two ways; benddiv redraws it
                    // 4 thick to light it.
                    P(c, "M57 74 A 41 41 0 0 0 16 33", W, 1d, null, true);
                }
                P(c, "M16 74h3", G, 3d, null, false);
            };
            RegisterPicture("bend1", (c, lit) =>
            {
                bend(c, false, false);
                P(c, "M30 60L60 30", mark(lit), 1.6, null, false);
                T(c, 120d, 30d, "lane on the bend", mark(lit));
            });
            RegisterPicture("bend2", (c, lit) =>
            {
                bend(c, true, false);
                P(c, "M30 60L60 30", mark(lit), 1.6, null, false);
                T(c, 124d, 30d, "both lanes", mark(lit));
            });
            RegisterPicture("bendkin", (c, lit) =>
            {
                bend(c, true, true);
                P(c, "M36 74 A 20 20 0 0 0 16 54", mark(lit), 4d, null, false);
                T(c, 120d, 40d, "inner strip", mark(lit));
            });
            RegisterPicture("bendkout", (c, lit) =>
            {
                bend(c, true, true);
                P(c, "M16 12 A 62 62 0 0 1 78 74", mark(lit), 6d, null, false);
                T(c, 124d, 40d, "outer strip", mark(lit));
            });
            RegisterPicture("bendrin", (c, lit) =>
            {
                bend(c, true, false);
                // The short line from the bend's corner outward stands for the inner radius;
                // bendrout uses a longer line from the same point for the outer radius.
                P(c, "M16 74L30 60", mark(lit), 1.6, null, false);
                T(c, 120d, 50d, "R in, never under", mark(lit));
            });
            RegisterPicture("bendrout", (c, lit) =>
            {
                bend(c, true, false);
                P(c, "M16 74L60 30", mark(lit), 1.6, null, false);
                T(c, 124d, 50d, "R out, at least", mark(lit));
            });
            RegisterPicture("benddiv", (c, lit) =>
            {
                bend(c, true, false);
                P(c, "M57 74 A 41 41 0 0 0 16 33", mark(lit), 4d, null, false);
                T(c, 124d, 40d, "between the two ways", mark(lit));
            });
        }

        private static void KerbBase(Canvas c, double kerbY = 56d)
        {
            // The footway fills from y 4 down to the kerb and the road fills from the kerb to y
            // 78. With the default 56, the footway is 52 tall and the road 22.
            c.Children.Add(Pos(new Rectangle { Width = 176d, Height = kerbY - 4d, Fill = Foot }, 0d, 4d));
            c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 78d - kerbY, Fill = Road }, 0d, kerbY));
        }

        private static void Flares(Canvas c, Brush edge)
        {
            // Two triangular flares rise to y 22 beside a ramp from x 76 to 100. The kerb line is
            // drawn only outside x 52 to 124, where the cut breaks it.
            P(c, "M52 56L76 22V56Z", edge, 1d, Flare, false);
            P(c, "M124 56L100 22V56Z", edge, 1d, Flare, false);
            P(c, "M76 22H100V56H76Z", edge, 1d, Ramp, false);
            P(c, "M0 56H52M124 56H176", W, 2.4, null, false);
        }

        private static void KerbPictures(Func<bool, Brush> mark)
        {
            RegisterPicture("kckind", (c, lit) =>
            {
                KerbBase(c, 56d);
                // Here the lit state changes the outline of the whole cut rather than a dimension.
                Flares(c, lit ? A : W);
            });
            RegisterPicture("kcw", (c, lit) =>
            {
                KerbBase(c, 56d);
                Flares(c, W);
                // DimH(76, 100) spans the ramp's width.
                P(c, DimH(76d, 100d, 14d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("kcflare", (c, lit) =>
            {
                KerbBase(c, 56d);
                Flares(c, W);
                // DimH(52, 76) spans the left flare's width at the kerb.
                P(c, DimH(52d, 76d, 66d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("kctactile", (c, lit) =>
            {
                KerbBase(c, 56d);
                Flares(c, W);
                // The tactile block, 22 by 11 at (77, 44), sits at the ramp's foot, and DimV(110,
                // 44, 56) spans its depth to the kerb.
                c.Children.Add(Pos(new Rectangle { Width = 22d, Height = 11d, Fill = Tact }, 77d, 44d));
                P(c, DimV(110d, 44d, 56d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("kcbehind", (c, lit) =>
            {
                KerbBase(c, 56d);
                Flares(c, W);
                P(c, DimV(140d, 4d, 22d), mark(lit), 1.4, null, false);
                // The dashed line carries the ramp's top edge across, so DimV(140, 4, 22) measures
                // the footway left behind the cut.
                P(c, "M100 22H146", G, 1d, null, true);
            });
            RegisterPicture("kclow", (c, lit) =>
            {
                // This draws its own shallower footway, y 30 to 56, instead of using KerbBase, so
                // the narrow footway shows. Its flares are rectangles rather than triangles.
                c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 26d, Fill = Foot }, 0d, 30d));
                c.Children.Add(Pos(new Rectangle { Width = 176d, Height = 22d, Fill = Road }, 0d, 56d));
                P(c, "M30 30H62V56H30Z", W, 1d, Flare, false);
                P(c, "M114 30H146V56H114Z", W, 1d, Flare, false);
                P(c, "M62 30H114V56H62Z", W, 1d, Ramp, false);
                P(c, "M0 56H30M146 56H176", W, 2.4, null, false);
                P(c, DimH(30d, 62d, 22d), mark(lit), 1.4, null, false);
            });
            RegisterPicture("kcslope", (c, lit) =>
            {
                P(c, "M8 26H62L132 52V70H8Z", G, 1d, Pave, false);
                P(c, "M132 52V54H168", W, 1.4, null, false);
                P(c, "M8 26H62", W, 1.6, null, false);
                // This is a side view: the lit line is the ramp falling from the footway at y 26
                // to the road side at y 52.
                P(c, "M62 26L132 52", mark(lit), 2.4, null, false);
                T(c, 112d, 30d, "1 : n", mark(lit));
            });
            RegisterPicture("kclip", (c, lit) =>
            {
                P(c, "M8 20H52L130 48V70H8Z", G, 1d, Pave, false);
                P(c, "M8 20H52L130 48", W, 1.6, null, false);
                P(c, "M130 56H168", W, 1.6, null, false);
                // The lit segment spans the step between the ramp's foot at y 48 and the road at y
                // 56.
                P(c, "M130 48V56", mark(lit), 2.6, null, false);
                T(c, 150d, 44d, "lip", mark(lit));
            });
        }

        private static UIElement Pos(FrameworkElement e, double x, double y)
        {
            // This sets the attached Canvas position and returns the element, so a call can sit
            // inside Children.Add.
            Canvas.SetLeft(e, x);
            Canvas.SetTop(e, y);
            return e;
        }

        /// <summary>
        /// This holds the parts in registration order; every access locks on this list.
        /// </summary>
        private static readonly List<CodeProfilePart> _parts = new List<CodeProfilePart>();
        /// <summary>
        /// The ordinal comparer makes picture names case-sensitive, exact matches.
        /// </summary>
        private static readonly Dictionary<string, Action<Canvas, bool>> _pics = new Dictionary<string, Action<Canvas, bool>>(StringComparer.Ordinal);

        // The brushes of the pictures: frozen once and shared.
        private static readonly Brush W = Fz("#C9CFD6");
        private static readonly Brush G = Fz("#5A626B");
        /// <summary>
        /// A and Dim are the two brushes that mark picks between, lit and unlit. All these brushes
        /// are static fields, set up before any method of the class runs.
        /// </summary>
        private static readonly Brush A = Fz("#D3A03F");
        private static readonly Brush Dim = Fz("#7E8791");
        private static readonly Brush Blue = Fz("#5B8CFF");
        private static readonly Brush BlueFill = Fz("#385B8CFF");
        private static readonly Brush Green = Fz("#6FAE72");
        private static readonly Brush GreenFill = Fz("#266FAE72");
        private static readonly Brush Pave = Fz("#3A3F46");
        private static readonly Brush Yel = Fz("#C9A63A");
        private static readonly Brush Flare = Fz("#7A5D4A");
        private static readonly Brush Ramp = Fz("#8A6A55");
        private static readonly Brush Tact = Fz("#D9B23A");
        private static readonly Brush Foot = Fz("#4A4F57");
        private static readonly Brush Road = Fz("#2B3038");
    }
}
