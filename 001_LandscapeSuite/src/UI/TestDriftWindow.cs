/*
 * Builds a "natural drift" of plant points inside a picked closed bed and places clones of up to
 * three picked species samples at them. The constructor wires the pick buttons, inputs and
 * actions; Compute reads the inputs and fills `_byspecies`, which both ShowPreview and the Place
 * button then read. Place reuses the last computed lists if there are any, otherwise it computes
 * first, and afterwards clears them so the next placement recomputes. All randomness comes from
 * one seeded Random, so the same inputs and seed give the same result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Natural Drift: a Poisson-disc (blue-noise) scatter inside a bed, with a mix of up to
    /// three picked species samples. In the clumped pattern species are assigned BY CLUMP,
    /// not by plant, because a real drift is single-species clumps: mixing per plant is the
    /// "designed" look; mixing per clump is the natural one. The seed is shown (and typeable)
    /// — the same seed with the same inputs gives the same drift; write it down and you can
    /// reproduce or tweak it.
    ///
    /// This is the trial harness: it previews and places the result plainly, so you can
    /// judge the algorithm.
    /// </summary>
    internal class TestDriftWindow : Window
    {
        /// <summary>
        /// Slot index 0–2 is shared by `_sp`, `_spSay`, `_pct` and `_byspecies`, so a species keeps
        /// its position in every array.
        /// </summary>
        private readonly SpecSample[] _sp = new SpecSample[3];
        private readonly TextBlock[] _spSay = new TextBlock[3];
        private readonly TextBox[] _pct = new TextBox[3];
        private ObjectId _region = ObjectId.Null;
        private readonly TextBlock _regionSay = TestUi.Note("nothing picked");
        private readonly TextBox _spacing = TestUi.Tb("2", 70);
        private readonly ComboBox _pattern = TestUi.Combo(140, "Even drift", "Clumped");
        private readonly TextBox _clumpMin = TestUi.Tb("3", 45), _clumpMax = TestUi.Tb("7", 45);
        private readonly Slider _randomness = new Slider
            { Minimum = 0, Maximum = 1, Value = 0.5, Width = 140, Margin = new Thickness(0, 4, 8, 0) };
        private readonly TextBox _seed = TestUi.Tb("1234", 70);
        private readonly TextBlock _status = TestUi.Note("");
        private readonly SpecPreview _preview = new SpecPreview();
        /// <summary>
        /// Null until Compute succeeds and null again after Place. When set it always has three
        /// lists, and a slot with no picked species has an empty list.
        /// </summary>
        private List<Autodesk.AutoCAD.Geometry.Point3d>[] _byspecies;

        public TestDriftWindow()
        {
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(TestUi.Note("A trial: a Poisson-disc drift with a species mix. " +
                "Species are assigned BY CLUMP (real drifts are single-species clumps). The seed " +
                "is shown and typed: the same seed + same inputs = the same drift, every time."));

            root.Children.Add(TestUi.Head("SPECIES MIX (pick 1–3, percentages)"));
            var defaults = new[] { "50", "30", "20" };
            for (int i = 0; i < 3; i++)
            {
                // The lambda needs its own copy because the `for` variable is a single variable
                // shared by every iteration. Without the copy, each button would see `i == 3`.
                int idx = i;
                _spSay[i] = TestUi.Note("—");
                _pct[i] = TestUi.Tb(defaults[i], 45);
                var pick = TestUi.Btn("Pick " + (char)('A' + i) + "…");
                pick.Click += (s, e) =>
                {
                    var v = TestUi.Picking(this, () => SpecTest.PickSample("species " + (char)('A' + idx)));
                    if (v != null)
                    {
                        _sp[idx] = v; _spSay[idx].Text = v.Say;
                        // Only species A's width sets the spacing. Picking B or C leaves the
                        // spacing as it is.
                        if (idx == 0 && v.WidthUnits > 0) _spacing.Text =
                            v.WidthUnits.ToString("0.##", CultureInfo.InvariantCulture);
                    }
                };
                root.Children.Add(TestUi.Row(pick, TestUi.Cap("%", 16), _pct[i], _spSay[i]));
            }

            root.Children.Add(TestUi.Head("BED + PATTERN"));
            var pickBed = TestUi.Btn("Pick bed boundary…");
            pickBed.Click += (s, e) =>
            {
                var v = TestUi.Picking(this, () => SpecTest.PickCurve("closed bed boundary", true));
                // A cancelled pick returns a null id, so any bed picked earlier is kept.
                if (!v.IsNull) { _region = v; _regionSay.Text = "bed ✓"; }
            };
            root.Children.Add(TestUi.Row(pickBed, _regionSay));
            root.Children.Add(TestUi.Row(TestUi.Cap("spacing", 70), _spacing, _pattern));
            root.Children.Add(TestUi.Row(TestUi.Cap("clump", 70), _clumpMin, TestUi.Cap("to", 20),
                _clumpMax, TestUi.Cap("chaos", 45), _randomness));
            var dice = TestUi.Btn("🎲");
            // `Next(1, 99999)` excludes its upper bound, so the dice gives seeds from 1 to 99998.
            dice.Click += (s, e) => _seed.Text = new Random().Next(1, 99999).ToString();
            root.Children.Add(TestUi.Row(TestUi.Cap("seed", 70), _seed, dice,
                TestUi.Note("same seed = same drift")));
            var prev = TestUi.Btn("Preview"); prev.Click += (s, e) => { if (Compute()) ShowPreview(); };
            var place = TestUi.Btn("Place ▸", primary: true);
            place.Click += (s, e) =>
            {
                // Compute runs only when there is no cached result. If it fails, its status
                // message stays on screen and nothing is placed.
                if (_byspecies == null && !Compute()) return;
                _preview.Clear(); int n = 0;
                for (int i = 0; i < 3; i++)
                    if (_sp[i] != null && _byspecies[i].Count > 0)
                        n += SpecTest.PlaceClones(_sp[i], _byspecies[i], null);
                _status.Text = n + " placed · seed " + _seed.Text + " (write it down to reproduce).";
                // Clearing the cache makes the next Place compute afresh from the current inputs.
                _byspecies = null;
            };
            var clr = TestUi.Btn("Clear preview"); clr.Click += (s, e) => _preview.Clear();
            root.Children.Add(TestUi.Row(prev, place, clr));
            root.Children.Add(_status);

            Title = "Natural Drift"; Width = 500; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize; Background = TestUi.Back; Foreground = TestUi.Ink;
            Content = root; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Setting the owner to the AutoCAD main window keeps this window tied to it. If that
            // fails, the window still opens without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }
            Closed += (s, e) => _preview.Clear();
            NeverGrow.Hold(this, () => NeverGrow.Text(_status));
        }

        // Compute the drift in memory: one list of plant points per species slot.
        private bool Compute()
        {
            var picked = new List<int>();
            for (int i = 0; i < 3; i++) if (_sp[i] != null) picked.Add(i);
            if (picked.Count == 0) { _status.Text = "pick at least one species."; return false; }
            if (_region.IsNull) { _status.Text = "pick the bed boundary."; return false; }
            double spacing = TestUi.Num(_spacing, 2);
            // Text that is not a whole number falls back to seed 1234.
            if (!int.TryParse(_seed.Text.Trim(), out int seed)) seed = 1234;
            int cMin = (int)TestUi.Num(_clumpMin, 3), cMax = (int)TestUi.Num(_clumpMax, 7);
            // An inverted range collapses to the minimum. For example, clump 5 to 3 gives clumps
            // of exactly 5.
            if (cMax < cMin) cMax = cMin;
            double chaos = _randomness.Value;
            bool clumped = _pattern.SelectedIndex == 1;
            // Weights come only from picked slots. For example, A=50 and C=20 with B unpicked
            // normalise to 0.714 and 0.286.
            double total = 0; var pcts = new double[picked.Count];
            for (int i = 0; i < picked.Count; i++)
                total += pcts[i] = TestUi.Num(_pct[picked[i]], 1);
            // If every weight is zero, dividing by 1 leaves all shares at 0, so pickSpecies almost
            // always falls through to the last picked slot.
            for (int i = 0; i < picked.Count; i++) pcts[i] /= (total > 0 ? total : 1);

            var res = new List<Autodesk.AutoCAD.Geometry.Point3d>[3];
            for (int i = 0; i < 3; i++) res[i] = new List<Autodesk.AutoCAD.Geometry.Point3d>();
            bool ok = false;
            CommandBridge.RunInDocument((doc, tr) =>
            {
                // A non-curve object leaves `ok` false, so Compute reports failure.
                if (!(tr.GetObject(_region, OpenMode.ForRead) is Curve curve)) return;
                var poly = SpecTest.Flatten(curve, 256);
                if (poly.Count < 3) return;
                // pickSpecies and the clump scatter draw from this one generator in a fixed order.
                // Any change to that order changes what a given seed produces.
                var rnd = new Random(seed);
                Func<double> rand = () => rnd.NextDouble();
                Func<int> pickSpecies = () =>
                {
                    // This walks the cumulative shares. With shares 0.5, 0.3, 0.2 and x=0.65, the
                    // running total first reaches 0.8, so the second picked slot wins. The final
                    // return covers rounding where the total ends just below x.
                    double x = rand(), acc = 0;
                    for (int i = 0; i < picked.Count; i++)
                    {
                        acc += pcts[i];
                        if (x <= acc) return picked[i];
                    }
                    return picked[picked.Count - 1];
                };
                if (!clumped)
                {
                    // In the even pattern, each Poisson point draws its own species, so the mix is
                    // per plant rather than per clump.
                    foreach (var p in SpecTest.Poisson(poly, spacing, seed, 4000))
                        res[pickSpecies()].Add(new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, 0));
                }
                else
                {
                    // Poisson disc centres are the clump centres; each clump is its own
                    // species + size, plants scattered ~Gaussian around the centre.
                    var centres = SpecTest.Poisson(poly, spacing * 2.5, seed, 800);
                    // Every plant from every clump goes into this one list, so the minimum
                    // separation also holds between neighbouring clumps.
                    var placed = new List<Autodesk.AutoCAD.Geometry.Point2d>();
                    double minSep = spacing * 0.9;
                    foreach (var c in centres)
                    {
                        // `Next(n)` excludes n, so with 3 to 7 this gives 3 + (0..4), which is 3
                        // to 7 inclusive.
                        int clumpN = cMin + rnd.Next(cMax - cMin + 1);
                        int sp = pickSpecies();
                        // Scatter grows with chaos. At spacing 2 it is 1.2 at chaos 0, 2.1 at
                        // chaos 0.5 and 3.0 at chaos 1.
                        double sd = spacing * (0.6 + 0.9 * chaos);
                        // Each clump gets at most five tries per wanted plant, so a crowded or
                        // edge clump can end with fewer plants than clumpN.
                        for (int added = 0, tries = 0; tries < clumpN * 5 && added < clumpN; tries++)
                        {
                            // This is a Box–Muller step. NextDouble is in [0,1), so `1 - rand()`
                            // is in (0,1] and the log never sees zero.
                            double u = 1 - rand(), v = rand();
                            double r = sd * Math.Sqrt(-2 * Math.Log(u));
                            double x = c.X + r * Math.Cos(2 * Math.PI * v),
                                   y = c.Y + r * Math.Sin(2 * Math.PI * v);
                            // Points that fall outside the bed are rejected and use up a try.
                            if (!SpecTest.InPoly(poly, x, y)) continue;
                            bool free = true;
                            // Each candidate is checked against all placed plants by squared
                            // distance, so the cost grows with the plant count.
                            foreach (var q in placed)
                                if ((q.X - x) * (q.X - x) + (q.Y - y) * (q.Y - y) < minSep * minSep)
                                { free = false; break; }
                            if (!free) continue;
                            placed.Add(new Autodesk.AutoCAD.Geometry.Point2d(x, y));
                            res[sp].Add(new Autodesk.AutoCAD.Geometry.Point3d(x, y, 0));
                            added++;
                            // At 4000 plants in total, both this loop and the outer clump loop
                            // stop.
                            if (placed.Count >= 4000) break;
                        }
                        if (placed.Count >= 4000) break;
                    }
                }
                // This is reached only when the bed was a curve that flattened to at least three
                // points.
                ok = true;
            });
            int tot = res[0].Count + res[1].Count + res[2].Count;
            // A valid bed with no plants, for example one smaller than the spacing, is reported
            // the same way as a bad bed.
            if (!ok || tot == 0) { _status.Text = "nothing computed — bed too small for the spacing?"; return false; }
            _byspecies = res;
            _status.Text = tot + " plant(s): " + res[0].Count + " / " + res[1].Count + " / " + res[2].Count +
                " · seed " + seed + ".";
            return true;
        }

        private void ShowPreview()
        {
            _preview.Clear();
            // Each slot gets one fixed colour index so the species can be told apart in the
            // preview.
            var cols = new short[] { 3, 1, 5 };
            for (int i = 0; i < 3; i++)
            {
                if (_byspecies[i].Count == 0) continue;
                // The preview radius is half the sample's width. Without a width it is 0.3 ×
                // spacing, for example 0.6 at spacing 2.
                double r = _sp[i] != null && _sp[i].WidthUnits > 0
                    ? _sp[i].WidthUnits / 2.0 : TestUi.Num(_spacing, 2) * 0.3;
                var radii = new List<double>();
                for (int k = 0; k < _byspecies[i].Count; k++) radii.Add(r);
                _preview.Show(_byspecies[i], radii, cols[i]);
            }
        }
    }
}
