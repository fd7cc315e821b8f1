/*
 * Defers the window's costly work until first paint, then loads its images in the background.
 * ArmDeferredLoad hooks ContentRendered to run any pending variant-list and preview builds once,
 * call BeginSheetImages, and create a pump whose callback is SymbolThumbLanded. BeginSheetImages
 * tags each batch of fills with a generation number in _loadGen, so closing the window or starting
 * a new batch makes older fills obsolete. SymbolThumbLanded copies newly cached thumbnail paths
 * onto items that still lack one, then starts a fresh batch. The rest holds button handlers,
 * shared brushes and small nested types that the sheet's controls bind to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Media = System.Windows.Media;
using AcGeom = Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow : Window
    {
        // ------------------------------------------------------------ open-time perf
        // The window is "revealed" at first paint (ContentRendered). Deferred work
        // then runs, and the images fill lazily afterwards.

        /// <summary>Fill every sheet image lazily. The var <see cref="_loadGen"/> guards
        /// against a superseded open: if the window closed or the images were requested
        /// again before a fill ran, that fill is dropped. Passed to <see cref="LazyFill"/>
        /// as the cancellation check.</summary>
        private void BeginSheetImages()
        {
            // Each call takes the next generation. Every earlier alive closure then returns false,
            // for example generation 3 fills once a repaint moves _loadGen to 4.
            int gen = ++_loadGen;
            // The selectors below yield null instead of a path for items that already hold an
            // image, so a rerun asks again only for those still empty.
            Func<bool> alive = () => gen == _loadGen;

            // Variant swatches.
            if (_variantRows != null)
                LazyFill.Images(Dispatcher, _variantRows,
                    r => r.Swatch != null ? null : r.SwatchPath, 120,
                    (r, img) => r.Swatch = img, alive);

            // Hatch picker thumbnails.
            if (_hatchOpts != null)
                LazyFill.Images(Dispatcher, _hatchOpts,
                    o => o.Thumb != null ? null : o.ThumbPath, 60,
                    (o, img) => o.Thumb = img, alive);

            // The hero photo.
            if (!string.IsNullOrEmpty(_photoPath) && _photoSource == null)
                LazyFill.Images(Dispatcher, new List<string> { _photoPath }, s => s, 520,
                    (s, img) =>
                    {
                        // Storing the result makes the _photoSource == null test above skip the
                        // hero photo on later calls.
                        _photoSource = img;
                        // Either control may be null, so each is guarded separately.
                        if (_photoImg != null) _photoImg.Source = img;
                        if (_noPhoto != null) _noPhoto.Visibility = Visibility.Collapsed;
                    }, alive);

            // The Symbols tab's block preview.
            if (!string.IsNullOrEmpty(_symBlockPath) && SymBlockImg != null && SymBlockImg.Source == null)
                LazyFill.Images(Dispatcher, new List<string> { _symBlockPath }, s => s, 400,
                    (s, img) =>
                    {
                        // Once Source is set, the SymBlockImg.Source == null test above skips this
                        // preview on later calls.
                        SymBlockImg.Source = img;
                        if (SymBlockNoImg != null) SymBlockNoImg.Visibility = Visibility.Collapsed;
                    }, alive);
        }

        /// <summary>A symbol thumbnail may have landed in the cache. Picks up any block
        /// preview, hatch thumb or variant swatch that still has no path, and starts a
        /// new image fill when anything was found.</summary>
        private void SymbolThumbLanded()
        {
            bool repaint = false;
            // Any lookup failure is swallowed. Paths assigned before the failure still set
            // repaint, so they are still loaded.
            try
            {
                // Only a block that has a symbol but no path yet is looked up.
                if (_symBlockSym != null && string.IsNullOrEmpty(_symBlockPath))
                {
                    string thumb = ThumbnailService.SymbolThumbCached(_symBlockSym);
                    // A cached name whose file is not on disk is ignored, so the block keeps
                    // waiting for a later call.
                    if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb))
                    {
                        _symBlockPath = thumb;
                        repaint = true;
                    }
                }
                if (_hatchOpts != null)
                    foreach (HatchOpt o in _hatchOpts)
                    {
                        // Skips options with no symbol, options already showing a thumb, and
                        // options already given a path, so no item is queued twice.
                        if (o.Sym == null || o.Thumb != null || !string.IsNullOrEmpty(o.ThumbPath)) continue;
                        string thumb = ThumbnailService.SymbolThumbCached(o.Sym);
                        if (string.IsNullOrEmpty(thumb) || !File.Exists(thumb)) continue;
                        o.ThumbPath = thumb;
                        repaint = true;
                    }
                if (_variantRows != null)
                    foreach (VariantRow r in _variantRows)
                    {
                        if (r.Swatch != null || !string.IsNullOrEmpty(r.SwatchPath)) continue;
                        // Swatches come from the overlay cache, keyed by this definition's Id and
                        // the row's Key.
                        string sw = ThumbnailService.OverlayThumbCached(_def.Id, r.Key);
                        if (string.IsNullOrEmpty(sw)) continue;
                        r.SwatchPath = sw;
                        repaint = true;
                    }
            }
            catch { }
            // Starts a new generation, so every item still empty is requested again and fills left
            // over from the previous batch are dropped.
            if (repaint) BeginSheetImages();
        }

        private void ArmDeferredLoad()
        {
            ContentRendered += (a, b) =>
            {
                // _shown makes the deferred work run at most once, even if ContentRendered is
                // raised again.
                if (_shown) return;
                _shown = true;

                // Work held back until the first paint.
                if (_variantsPending) { _variantsPending = false; try { BuildVariantsList(); } catch { } }
                // Each flag is cleared before its build runs, so a build that throws is not
                // retried on a later render.
                if (_previewPending) { _previewPending = false; try { UpdatePreview(); } catch { } }

                // The images fill lazily; each callback re-checks the token.
                BeginSheetImages();
                // The pump is created only once, and Closed disposes it and sets it back to null.
                if (_pump == null)
                    _pump = new LazyFill.Pump(SymbolThumbLanded);
            };

            // Closing bumps the token so pending image fills are dropped, and releases
            // the render pump.
            Closed += (a, b) => { _loadGen++; if (_pump != null) { _pump.Dispose(); _pump = null; } };
        }

        private void Google_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Escaping keeps spaces and symbols inside the query, for example "Oak & Ash"
                // becomes "Oak%20%26%20Ash".
                string q = Uri.EscapeDataString(_def.Name);
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser. Failures are ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://www.google.com/search?tbm=isch&q=" + q) { UseShellExecute = true });
            }
            catch { }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // An exception from the edit callback is ignored, and the window closes either way.
            if (_onEdit != null) { try { _onEdit(_def); } catch { } }
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // While Making is true, the button cancels the operation and leaves the window open.
            if (Making)
            {
                CancelMaking();
                return;
            }
            Close();
        }

        // ------------------------------------------------------------ mode plumbing
        // Card mode: a raw category that is not soft.
        private bool IsCardMode { get { return IsRaw && !_soft; } }

        /// <summary>
        /// Both fields hold the invariant culture, so numbers they format or parse do not depend on
        /// the user's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo AccInv = System.Globalization.CultureInfo.InvariantCulture;
        private static readonly System.Globalization.CultureInfo KerbInv = System.Globalization.CultureInfo.InvariantCulture;
        private static readonly Media.Brush LtInk = new Media.SolidColorBrush(Media.Color.FromRgb(232, 230, 225));
        private static readonly Media.Brush LtDim = new Media.SolidColorBrush(Media.Color.FromRgb(155, 152, 145));
        private static readonly Media.Brush LtGreen = new Media.SolidColorBrush(Media.Color.FromRgb(127, 176, 105));
        private static readonly Media.Brush LtLine = new Media.SolidColorBrush(Media.Color.FromRgb(62, 62, 62));
        private static readonly Media.Brush PBad = Hex("#E08A7E");
        private static readonly string[] FactWords = new string[] { "Size", "Laying Pattern", "Finish", "Colour", "Application" };

        /// <summary>
        /// ToString returns Text, so any control that shows the object as plain text displays Text.
        /// </summary>
        private class CardCat
        {
            public string Id;
            public string Text { get; set; }
            public override string ToString() { return Text; }
        }

        private sealed class HvPlace
        {
            public string Path;
            public string Name;
            public int Areas;
            public double Area;
            /// <summary>
            /// Handles starts as an empty string rather than null.
            /// </summary>
            public string Handles = "";
        }

        /// <summary>
        /// NameBrush draws the name in amber when Missing is true and in the normal ink otherwise.
        /// </summary>
        public class HatchOpt : LazyFill.Card
        {
            public string Name { get; set; }
            public CategorySymbol Sym { get; set; }
            public bool Missing { get; set; }
            public Media.Brush NameBrush { get { return Missing ? MissingInk : NormalInk; } }

            private static Media.Brush Ink(byte r, byte g, byte b)
            {
                var brush = new Media.SolidColorBrush(Media.Color.FromRgb(r, g, b));
                // Freezing makes each static brush read-only, so one instance can be shared across
                // all options and threads.
                brush.Freeze();
                return brush;
            }

            private static readonly Media.Brush NormalInk = Ink(232, 230, 225);
            private static readonly Media.Brush MissingInk = Ink(216, 165, 75);
        }

        private class BandHit
        {
            public BuildUpLayer L;
            public double Y0;
            public double Y1;
            public double PxPerMm;
        }

        /// <summary>
        /// The string fields start empty rather than null, and ClosedPaths is created once and only
        /// filled, never replaced.
        /// </summary>
        private sealed class WiPlan
        {
            public bool OpenHas;
            public string OldWord = "";
            public string NewWord = "";
            public string OpenPath = "";
            public string OpenName = "";
            public readonly List<string> ClosedPaths = new List<string>();
        }

        private class VarOpt
        {
            public string Key;
            public string Label { get; set; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Only Swatch raises PropertyChanged, so a bound view refreshes the image when it loads
        /// lazily. The other properties are read only once, when bound.
        /// </summary>
        private class VariantRow : INotifyPropertyChanged
        {
            public string Key;
            public string SwatchPath;
            private Media.ImageSource _swatch;

            public string Props { get; set; }
            public string Usage { get; set; }

            public Media.ImageSource Swatch
            {
                get { return _swatch; }
                set
                {
                    // Assigning the same reference again raises no event, which avoids needless
                    // redraws.
                    if (ReferenceEquals(_swatch, value)) return;
                    _swatch = value;
                    // Copying the handler to a local first means a subscriber removed between the
                    // null check and the call cannot cause a null invocation.
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null) handler(this, new PropertyChangedEventArgs("Swatch"));
                }
            }

            public Visibility EditVis { get; set; }
            public Visibility PlaceVis { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
