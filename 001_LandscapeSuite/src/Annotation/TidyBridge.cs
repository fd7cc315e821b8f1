/*
 * Converts between the drawing and the tidy engine in both directions, through one Frame that maps
 * the host's plane onto the engine's XOY. UnitsOf and Options turn the drawing's scale and the
 * saved settings into a TidyUnits and a TidyOptions. Site sizes a working box from the targets and
 * those options, and Obstacles and Covers then add plants, tags, leaders and hatches, read against
 * inp.Bounds, which has to be set before they run. After a run, SafetyStop can refuse the result,
 * Candidate maps each placed tag back into drawing coordinates, and Summary and LimitsLine put the
 * outcome into words.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Annotation {
    /// <summary>
    /// The seam between the tidy engine (Tidy/) and the two hosts (plant tags and hatch tags): reads the drawing's units and settings
    /// and maps the host's working plane onto the engine's XOY.
    /// </summary>
    internal static class TidyBridge {
        /// <summary>Half the mean side of the plant's hull. Falls back on the rectangle.</summary>
        internal static double RadiusOf(BlockInfo b) {
            // The box starts inverted so the first point sets every side; a hull needs at least
            // three points to count, and the rectangle is read as [minX, minY, maxX, maxY].
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            if (b.Hull != null && b.Hull.Length >= 3) {
                foreach (Point2d p in b.Hull) {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            } else if (b.Rect != null && b.Rect.Length >= 4) {
                minX = b.Rect[0]; minY = b.Rect[1]; maxX = b.Rect[2]; maxY = b.Rect[3];
            } else {
                return 0;
            }

            // Example: a hull spanning 4 by 2 gives (4 + 2) / 4 = 1.5, half of the mean side 3;
            // Math.Max keeps a rectangle whose max lies below its min from giving a negative
            // radius.
            return Math.Max(0, ((maxX - minX) + (maxY - minY)) / 4.0);
        }

        internal static Annotation.Tidy.TidyUnits UnitsOf(Database db) {
            // Each lookup falls back to 1 when it throws, so a drawing whose units or plot scale
            // cannot be read is still laid out at one-to-one.
            double mmPerUnit = 1.0, denom = 1.0;
            try { mmPerUnit = ThumbnailService.MmPerUnitOf(db); } catch { mmPerUnit = 1.0; }
            try { string src; denom = Ink.PlotDenominatorOf(db, out src); } catch { denom = 1.0; }
            return TidyEngine.Units(mmPerUnit, denom, AnnoSettings.CellUnitMm());
        }

        /// <summary>
        /// Refuse to save a layout that obviously went wrong: tags that would come out too far. Returns the words to say instead, or
        /// null when the result is fine.
        /// </summary>
        internal static string SafetyStop(TidyResult r, TidyInput inp, Database db) {
            double the = TidyEngine.TooFar(r, inp);
            // The negated test treats zero, negative and NaN all as "not too far", so only a
            // positive distance leads to a refusal.
            if (!(the > 0)) {
                return null;
            }

            string d, h;
            UnitNames(db, out d, out h);
            // Unlike UnitsOf, a failed read of the plot denominator passes 0 on here, not 1.
            double denom = 0;
            try { string src; denom = Ink.PlotDenominatorOf(db, out src); } catch { denom = 0; }
            // The last argument tells whether the result was refused before the search ran
            // (TooFarBefore set) or came out too far after it.
            return TidyEngine.TooFarWords(the, d, h, denom, r != null && r.TooFarBefore > 0);
        }

        /// <summary>True for <see cref="SafetyStop"/>'s own answer — the one the caller asks the user about instead of reporting.</summary>
        internal static bool IsSafetyStop(string why) {
            // This matches the opening that TooFarWords gives its text, by an exact ordinal
            // prefix, so the two wordings must stay in step or the caller will report the refusal
            // instead of asking.
            return why != null && why.StartsWith("Nothing placed:", StringComparison.Ordinal);
        }

        internal static void UnitNames(Database db, out string drawing, out string job) {
            // Both names start as "?" and stay so when the cell name is null or reading Insunits
            // throws; any unit not listed, Undefined included, reads "unitless".
            drawing = "?";
            job = AnnoSettings.CellUnitName() ?? "?";
            try {
                switch (db.Insunits) {
                    case UnitsValue.Millimeters: drawing = "mm"; break;
                    case UnitsValue.Centimeters: drawing = "cm"; break;
                    case UnitsValue.Meters: drawing = "m"; break;
                    case UnitsValue.Inches: drawing = "in"; break;
                    case UnitsValue.Feet: drawing = "ft"; break;
                    default: drawing = "unitless"; break;
                }
            } catch {
                drawing = "?";
            }
        }

        /// <summary>The largest leader length the tidy ladder will try, in drawing units; never below the preferred length.</summary>
        internal static double LeaderToDu(bool hatch, double k, double sessPref) {
            string p = hatch ? "htag." : "anno.";
            // A stored 0 (the default) means "not set"; Num clamps the value to 0..1e12 before it
            // is turned from mm into drawing units with k.
            System.Func<string, double> cm = key => AnnoSettings.LeaderCellDu(AnnoSettings.Num(key, 0, 0, 1e12), k);
            double pref = cm(hatch ? "htag.LeaderLenPrefMm" : "anno.LeaderLenPrefMm");
            // A preference that is not set, or is NaN, takes the session's own preferred length
            // instead.
            if (!(pref > 0)) {
                pref = sessPref;
            }

            double max = cm(hatch ? "htag.LeaderLenMaxMm" : "anno.LeaderLenMaxMm");
            // Example: with no saved maximum, pref 10 and the default factor 2 give 20; a factor
            // of 0.5 would give 5, which the next line lifts back to 10.
            double to = max > 0 ? max : pref * AnnoSettings.Num(p + "LeaderRangeMaxFactor", 2.0, 0.05, 50);
            return to < pref ? pref : to;
        }

        internal static TidyOptions Options(bool hatch, CalloutPlacer.ComputedTagSession sess, LeaderLadder.Geometry geo, TidyUnits u, Func<bool> cancel) {
            string p = hatch ? "htag." : "anno.";
            CalloutPlacer.Prefs px = CalloutPlacer.LoadPrefs();
            double k = u.K;
            AnnoSettings.EnsurePlainCells();
            // Same conversion as in LeaderToDu, with u.K as the scale.
            Func<string, double> dicm = key => AnnoSettings.LeaderCellDu(AnnoSettings.Num(key, 0, 0, 1e12), u.K);
            double pref = dicm(hatch ? "htag.LeaderLenPrefMm" : "anno.LeaderLenPrefMm");
            if (!(pref > 0)) {
                pref = sess.LenPref;
            }

            double fromI = dicm(hatch ? "htag.LeaderLenMinMm" : "anno.LeaderLenMinMm");
            dicm(hatch ? "htag.LeaderLenMaxMm" : "anno.LeaderLenMaxMm");
            // Example: with no saved minimum, pref 10 and the default factor 0.5 give a shortest
            // try of 5.
            double from = fromI > 0 ? fromI : pref * AnnoSettings.Num(p + "LeaderRangeMinFactor", 0.5, 0.05, 10);
            double to = LeaderToDu(hatch, u.K, sess.LenPref);
            // Clamping both ends keeps From ≤ Pref ≤ To, so the ladder's range always holds the
            // preferred length.
            if (from > pref) {
                from = pref;
            }

            if (to < pref) {
                to = pref;
            }

            // Hatch tags take their angle from HatchTagAll, clamped to 0..90; plant tags read the
            // quadrant angle setting, default 45.
            double baseAngle = hatch ? Math.Max(0, Math.Min(90, HatchTagAll.AngleDeg())) : AnnoSettings.Num("anno.QuadrantBaseAngle", 45, 0, 90);
            // Gap and corridor are stored in mm and scaled to drawing units by k; AreaSpots reads
            // the htag key for both hosts; for hatches, Mix is on unless the raw "htag_mix"
            // setting is exactly "0", a missing one included.
            return new TidyOptions {
                Layout = AnnoSettings.Layout(hatch),
                Gather = AnnoSettings.Flag(hatch ? "htag.GatherCrowded" : "anno.GatherCrowded", true),
                MakeRoom = AnnoSettings.Flag(hatch ? "htag.NegotiateEnabled" : "anno.NegotiateEnabled", true),
                AreaSpots = AnnoSettings.IntCapped("htag.AnchorSpots", 60, 1, 400),
                OffPlants = AnnoSettings.Flag(hatch ? "htag.KeepOffPlants" : "anno.KeepOffPlants", true),
                TagGap = AnnoSettings.GapMm(hatch) * k,
                Corridor = AnnoSettings.CorridorMmOf(hatch) * k,
                Landing = sess.Dogleg,
                LandMin = LandMinDu(sess, px, k),
                LandMax = LandMaxDu(sess, px, k),
                Bubble = BubbleOf(sess),
                Ladder = new TidyLadder {
                    Pref = pref, From = from, To = to,
                    Tries = AnnoSettings.Int(p + "LeaderRangeSteps", 4, 1, 100),
                    Angle = baseAngle,
                    Never = AnnoSettings.Flag(p + "AbsoluteAngle", hatch),
                    Coarse = AnnoSettings.Num(p + "AngleSweepCoarse", 30, 1, 180),
                    Fine = AnnoSettings.Num(p + "AngleSweepFine", 15, 1, 180),
                    Tightest = AnnoSettings.Flag(p + "OrderMostConstrained", !hatch),
                    Mix = hatch ? ((Db.GetSetting("htag_mix") ?? "1") != "0") : AnnoSettings.Flag("anno.MixDirections", true),
                    MaxTries = AnnoSettings.IntCapped(p + "MaxCandidatesPerTag", 500, 4, 100000)
                },
                Seconds = LandscapeSuite.UI.TagProgress.RunSeconds,
                Enough = () => LandscapeSuite.UI.TagProgress.FinishPressed,
                Cancel = cancel,
                Group = false,
                Side = "auto"
            };
        }

        /// <summary>The landing's lower bound: the smaller of the session's dog-leg and the saved minimum.</summary>
        internal static double LandMinDu(CalloutPlacer.ComputedTagSession sess, CalloutPlacer.Prefs prefs, double k) {
            // Taking the smaller keeps the session's dog-leg inside the landing range. Example:
            // dog-leg 3, saved minimum 2 mm at k 0.5 gives 1, so the lower bound is 1.
            return Math.Min(sess.Dogleg, prefs.LandingMinPlain * k);
        }

        internal static double LandMaxDu(CalloutPlacer.ComputedTagSession sess, CalloutPlacer.Prefs prefs, double k) {
            // The mirror of LandMinDu: the larger of the two, so the dog-leg is never above the
            // upper bound.
            return Math.Max(sess.Dogleg, prefs.LandingMaxPlain * k);
        }

        /// <summary>The bubble's half extents on each axis: from the session's measured extents (BubExt) when they are valid,
        /// otherwise from the session's half width and height.</summary>
        internal static TidyBubble BubbleOf(CalloutPlacer.ComputedTagSession s) {
            double[] b = s.BubExt;
            // BubExt is read as [x0, y0, x1, y1]; Dy is the box's vertical centre offset. Example:
            // [-4, -1, 4, 3] gives HW 4, HH 2, Dy 1.
            if (b != null && b.Length == 4 && b[2] > b[0] && b[3] > b[1]) {
                return new TidyBubble { HW = (b[2] - b[0]) / 2.0, HH = (b[3] - b[1]) / 2.0, Dy = (b[1] + b[3]) / 2.0 };
            }

            // The fallback assumes a bubble centred on its point, so Dy is 0.
            return new TidyBubble { HW = s.BubbleHalfW, HH = s.BubbleHalfH, Dy = 0 };
        }

        /// <summary>
        /// The layout's footprint: every body, group member and ring point of the targets, expanded by the ladder's own reach so a tag
        /// whose anchor is at one edge still has a view out that way.
        /// </summary>
        internal static BoxD Site(List<TidyTarget> targets, TidyOptions o) {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            double rmax = 0;
            // Each point grows the box by its radius on every side and records the largest radius,
            // which is added to the margin below.
            Action<double, double, double> add = (x, y, r) => {
                x0 = Math.Min(x0, x - r); y0 = Math.Min(y0, y - r); x1 = Math.Max(x1, x + r); y1 = Math.Max(y1, y + r);
                rmax = Math.Max(rmax, r);
            };
            foreach (TidyTarget t in targets) {
                if (t.Kind == TidyKind.Body) {
                    add(t.X, t.Y, t.R);
                    continue;
                }

                // A group with null Members falls through to its rings; any target that is neither
                // body nor group adds only its ring vertices, at zero radius.
                if (t.Kind == TidyKind.Group && t.Members != null) {
                    foreach (TidyMember m in t.Members) { add(m.X, m.Y, m.R); }
                    continue;
                }

                if (t.Rings != null) {
                    foreach (Pt[] ring in t.Rings) { foreach (Pt p in ring) { add(p.X, p.Y, 0); } }
                }
            }

            TidyBubble b = o.Bubble;
            double bubble = b != null ? 2.0 * Math.Max(b.HW, b.HH) : 0;
            // Example: To 20, Pref 10, LandMax 3, Landing 2, bubble HW 4 and HH 2 (so 8), rmax 1
            // give 20 × 3.2 + 3 + 4 × 8 + 1 = 100 on every side.
            double far = (o.Ladder != null ? Math.Max(o.Ladder.To, o.Ladder.Pref) : 0) * 3.2 + Math.Max(o.LandMax, o.Landing) + 4.0 * bubble + rmax;
            // A margin of zero or NaN falls back to 1.
            if (!(far > 0)) {
                far = 1.0;
            }

            return new BoxD(x0 - far, y0 - far, x1 + far, y1 + far);
        }

        private static bool Meets(BoxD b, double x0, double y0, double x1, double y1) {
            // Closed-interval overlap on both axes: boxes that only touch count as meeting.
            return !(x1 < b.X0) && !(x0 > b.X1) && !(y1 < b.Y0) && !(y0 > b.Y1);
        }

        /// <summary>
        /// Everything already on the drawing that a new tag must not cross: plants (their crown), existing tags and their leaders, and
        /// the given hatches. Plants, tags and leaders are filtered to the site before they are copied.
        /// </summary>
        internal static void Obstacles(TidyInput inp, Frame f, List<BlockInfo> blocks, List<double[]> tagRects, List<Point3d[]> tagLines, List<KeyValuePair<string, List<Pt[]>>> hatches) {
            BoxD bounds = inp.Bounds;
            if (blocks != null) {
                foreach (BlockInfo b in blocks) {
                    // Each plant is tested by the square around its centre in the engine's frame,
                    // with its owner as the crown's id.
                    Pt c = f.To(b.P);
                    double r = RadiusOf(b);
                    if (Meets(bounds, c.X - r, c.Y - r, c.X + r, c.Y + r)) {
                        inp.Crowns.Add(new TidyCrown { Id = b.Owner, X = c.X, Y = c.Y, R = r });
                    }
                }
            }

            if (tagRects != null) {
                foreach (double[] r in tagRects) {
                    if (r == null || r.Length < 4) {
                        continue;
                    }

                    // Box maps all four corners and takes their bounds, so in a rotated frame the
                    // result encloses the turned rectangle.
                    TidyExisting e = f.Box(r);
                    if (Meets(bounds, e.X0, e.Y0, e.X1, e.Y1)) {
                        inp.Existing.Add(e);
                    }
                }
            }

            if (tagLines != null && tagLines.Count > 0) {
                // All leaders are gathered into a single entry with a zero box, which is added
                // only when at least one line is kept.
                TidyExisting e = new TidyExisting { X0 = 0, Y0 = 0, X1 = 0, Y1 = 0 };
                foreach (Point3d[] l in tagLines) {
                    if (l == null || l.Length < 2) {
                        continue;
                    }

                    // Only a leader's first two points are used, and each segment is kept when its
                    // own bounding box meets the site.
                    Pt a = f.To(l[0]), b2 = f.To(l[1]);
                    if (Meets(bounds, Math.Min(a.X, b2.X), Math.Min(a.Y, b2.Y), Math.Max(a.X, b2.X), Math.Max(a.Y, b2.Y))) {
                        e.Lines.Add(new[] { a, b2 });
                    }
                }

                if (e.Lines.Count > 0) {
                    inp.Existing.Add(e);
                }
            }

            if (hatches != null) {
                foreach (KeyValuePair<string, List<Pt[]>> h in hatches) {
                    // Hatches are taken whole, with neither a site test nor mapping through the
                    // frame, and the key serves as both id and code.
                    inp.Hatches.Add(new TidyHatch { Id = h.Key, Code = h.Key, Rings = h.Value });
                }
            }
        }

        /// <summary>
        /// The coverings: the job's loose, suite-only survey hatches, each region's loops mapped into the engine's frame and kept when
        /// its outer loop meets the site. A failed read adds nothing and is noted.
        /// </summary>
        internal static void Covers(TidyInput inp, Frame f, Database db, Transaction tr) {
            // Any missing argument leaves the input untouched.
            if (inp == null || f == null || db == null || tr == null) {
                return;
            }

            try {
                int r, e;
                List<HatchRegion> regions = LooseHatchSource.SuiteOnly(new LooseHatchSource().Collect(db, tr, out r, out e));
                BoxD bounds = inp.Bounds;
                foreach (HatchRegion h in regions) {
                    if (h == null || h.Loops.Count == 0) {
                        continue;
                    }

                    // Every loop, as rings.
                    List<Pt[]> rings = h.Loops.ConvertAll(l => Array.ConvertAll(l, p => f.To(p)));

                    // Coarse prefilter: the outer loop's box against the site.
                    double cx0 = double.MaxValue, cy0 = double.MaxValue, cx1 = double.MinValue, cy1 = double.MinValue;
                    foreach (Pt p in rings[0]) {
                        cx0 = Math.Min(cx0, p.X); cy0 = Math.Min(cy0, p.Y);
                        cx1 = Math.Max(cx1, p.X); cy1 = Math.Max(cy1, p.Y);
                    }

                    if (!Meets(bounds, cx0, cy0, cx1, cy1)) {
                        continue;
                    }

                    // A region with no source handle gets an empty id.
                    inp.Covers.Add(new TidyHatch { Id = h.SourceHandle ?? "", Code = h.Identity, Rings = rings });
                }
            } catch (Exception ex) {
                Fault.Note("TidyBridge.Covers — the areas were not read for the plants' 15 % rule", ex);
            }
        }

        internal static LeaderLadder.Candidate Candidate(Frame f, TidyTag t, LeaderLadder.Geometry g, string layout) {
            Pt a = t.Anchor, b = t.Bend;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // The leader's angle runs from anchor to bend; a zero-length leader points by its
            // side, 0 to the right and π to the left, and its length becomes 1e-6 so MakeAt never
            // gets zero.
            double angle = len > 1e-9 ? Math.Atan2(dy, dx) : (t.Side >= 0 ? 0 : Math.PI);
            if (len <= 1e-9) {
                len = 1e-6;
            }

            // Not clear means a plant is hit; otherwise running past or under another tag counts
            // as a tag hit; only then is it clear.
            LeaderLadder.CollisionStatus st = !t.Clear ? LeaderLadder.CollisionStatus.Plant
                : (t.Past || t.Under ? LeaderLadder.CollisionStatus.Tag : LeaderLadder.CollisionStatus.Clear);
            // The tag's own landing is used when positive, otherwise the geometry's default.
            return LeaderLadder.MakeAt(f.From(a), g, angle, t.Side >= 0 ? 1 : -1, len,
                t.Land > 0 ? t.Land : g.Landing, (int)st, TidyLayouts.NameOf(layout).ToUpperInvariant());
        }

        internal static string LimitsLine(TidyLimits l, TidyUnits u) {
            if (l == null || !l.Any) {
                return null;
            }

            // K turns mm into drawing units (TagGap is GapMm × k), so 1/K turns them back; a
            // non-positive K falls back to 1.
            return TidyEngine.LimitsLine(l, u.K > 0 ? 1.0 / u.K : 1.0, "mm", u.K);
        }

        internal static string Summary(TidyResult r) {
            if (r == null) {
                return "";
            }

            // The invariant culture keeps the numbers' format the same in every locale; each
            // optional part appears only when its count is positive or its flag set.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return "tidy engine: " + TidyLayouts.NameOf(r.Layout) + " · " + r.Tags.Count + " tag(s) in " + r.Ms.ToString("0", inv) + " ms"
                + (r.Reused ? " (the dry run's plan, kept: nothing changed since)" : "")
                + (r.Pick != null ? " · " + r.Pick : "")
                + (r.Stacks > 0 ? " · " + r.Stacks + " local stack(s)" : "")
                + (r.NoRoom > 0 ? " · " + r.NoRoom + " with no room" : "")
                + (r.OutOfTime ? " · stopped improving at the time limit" : "")
                + (r.TooFarBefore > 0 ? " · refused before the search: every tag would come out " + r.TooFarBefore.ToString("0.#", inv) + " times too far" : "")
                + " · score " + r.Score.ToString("0.0", inv);
        }

        /// <summary>
        /// The work's plane as seen by the engine: the in-plane axes are read off the plane's own vectors. A degenerate frame falls
        /// back to identity.
        /// </summary>
        internal sealed class Frame {
            /// <summary>
            /// (ax, ay) and (bx, by) are the unit in-plane X and Y axes; only the vectors' X and Y
            /// parts are read, and Z is ignored.
            /// </summary>
            private readonly double ax, ay, bx, by;

            public Frame(Vector3d X, Vector3d Y) {
                double mx = Math.Sqrt(X.X * X.X + X.Y * X.Y), my = Math.Sqrt(Y.X * Y.X + Y.Y * Y.Y);
                // An axis whose in-plane length is near zero, such as one along Z, turns the whole
                // frame into the identity.
                if (mx < 1e-9 || my < 1e-9) {
                    ax = 1; ay = 0; bx = 0; by = 1;
                    return;
                }

                ax = X.X / mx; ay = X.Y / mx; bx = Y.X / my; by = Y.Y / my;
            }

            public Pt To(double wx, double wy) {
                // Each coordinate is the dot product with one axis. Example: axes (0, 1) and (-1,
                // 0) map (3, 4) to (4, -3).
                return new Pt(wx * ax + wy * ay, wx * bx + wy * by);
            }

            public Pt To(Point2d p) {
                return To(p.X, p.Y);
            }

            public Pt To(Point3d p) {
                return To(p.X, p.Y);
            }

            public Point2d From(Pt p) {
                // From inverts the 2 × 2 matrix of the axes, so it also undoes To for axes that
                // are not at right angles. Example: (4, -3) under the axes above has det 1 and
                // returns (3, 4).
                double det = ax * by - ay * bx;
                // Nearly parallel axes cannot be inverted, so the point is returned unchanged.
                if (Math.Abs(det) < 1e-12) {
                    return new Point2d(p.X, p.Y);
                }

                return new Point2d((by * p.X - ay * p.Y) / det, (-bx * p.X + ax * p.Y) / det);
            }

            public TidyExisting Box(double[] r) {
                // The rectangle is read as [x0, y0, x1, y1], and its four corners are built from
                // those.
                Pt a = To(r[0], r[1]), b = To(r[2], r[1]), c = To(r[2], r[3]), d = To(r[0], r[3]);
                return new TidyExisting {
                    X0 = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), X1 = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)),
                    Y0 = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)), Y1 = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y))
                };
            }
        }
    }
}
