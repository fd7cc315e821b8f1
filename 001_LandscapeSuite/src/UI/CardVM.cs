using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// One block in the library, ready for the wrap: the text the
    /// card prints is decided here, once, so the grid does nothing
    /// but show it.
    public class CardVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // The block's own values, as named facets.
        public Dictionary<string, string[]> Facets
            = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        // Sizes that arrived as numbers.
        public Dictionary<string, double> Num
            = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public BlockDef Def;
        public bool Cover;
        public string CatName;     // the class the block was catalogued under
        public string Hay;         // what to search
        /// <summary>
        /// The lamp's wattage, kept with the card.
        /// </summary>
        public double Watts;       // what one lamp brings

        public List<Dictionary<string, double>> SizeNums;

        public List<MarkVM> Marks { get; set; }

        // What the picture cell does with nothing over it: a thing is
        // fitted, a cover is filled.
        public Stretch ShotStretch => Cover ? Stretch.UniformToFill : Stretch.Uniform;

        public string CatUpper => (CatName ?? "").ToUpperInvariant();

        public string Name { get; set; }
        public string Spec { get; set; }       // keyword sizes, shortened
        public string Badge { get; set; }      // next to the name: heights, sizes, units
        public string Tip { get; set; }        // the badge, spelled out

        public string CatLine { get; set; }    // the one chip
        public string RefNum { get; set; }     // a reference number's own part
        public string RefTail { get; set; }    // the part it shares with its siblings

        /// <summary>
        /// Three free text columns whose contents are chosen elsewhere.
        /// </summary>
        public string Col1 { get; set; }
        public string Col2 { get; set; }
        public string Col3 { get; set; }
        public string Line2 { get; set; }        // trade size and elevation, when there are both

        public string Pill { get; set; }
        public string PillTip { get; set; }
        public Visibility PillVis { get; set; }

        public double TileW { get; set; }
        public double ShotH { get; set; }

        public GridLength PillW { get; set; }

        /// <summary>
        /// Picked and OnJob are plain fields with no change notice; a caller must raise "TickVis"
        /// itself, as Repick does.
        /// </summary>
        public Visibility TickVis => Picked ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OnJobVis => OnJob ? Visibility.Visible : Visibility.Collapsed;

        // The lit tile, the picked tile and the plain tile, by colour.
        public Brush Edge => Lit > 0
            ? Br((byte)(0x21 + 178 * Lit), (byte)(0x21 + 127 * Lit), (byte)(0x21 + 30 * Lit))
            : Picked ? Br(0x48, 0x80, 0xBC) : Br(0x21, 0x21, 0x21);
        /// <summary>
        /// Light outranks picking: a lit tile gets 3, a picked one 2, a plain one 1.
        /// </summary>
        public Thickness EdgeW => new Thickness(Lit > 0 ? 3 : (Picked ? 2 : 1));

        /// <summary>
        /// A plain field, so nothing is told of a change unless it goes through Relight.
        /// </summary>
        public double Lit;

        /// <summary>One change in the tile's light: the frame and its
        /// weight follow it.</summary>
        public void Relight(double lit)
        {
            // At Lit 1 the edge is (0x21+178, 0x21+127, 0x21+30) = (211, 160, 63); at 0.5 it is
            // halfway from 0x21 grey.
            Lit = lit;
            var p = PropertyChanged;
            // Only the frame is told; the tick and the row keep their state.
            if (p != null) foreach (var n in new[] { "Edge", "EdgeW" })
                p(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>In or out of the basket: the frame, the tick, the
        /// row, the box and the tip all follow it.</summary>
        public void Repick(bool on)
        {
            // Picked raises no notice itself, so every view of it is named here.
            Picked = on;
            var p = PropertyChanged;
            if (p != null) foreach (var n in new[] { "Edge", "EdgeW", "TickVis", "RowBg", "BoxBg", "BoxEdge", "Tip" })
                p(this, new PropertyChangedEventArgs(n));
        }

        // The row's ground and the box's ground are different pairs,
        // because the box sits ON the row: an unpicked row is the
        // window's own colour and its box is one step above that.
        public Brush RowBg => Picked ? Br(0x25, 0x38, 0x4E) : Brushes.Transparent;
        /// <summary>
        /// The box is always drawn, picked or not, so it needs a colour for both states.
        /// </summary>
        public Brush BoxBg => Picked ? Br(0x2F, 0x5C, 0x8F) : Br(0x1F, 0x1F, 0x1F);
        public Brush BoxEdge => Picked ? Br(0x48, 0x80, 0xBC) : Br(0x4E, 0x4E, 0x4E);

        // A frozen brush of one colour.
        static Brush Br(byte r, byte g, byte b)
        {
            var x = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot change, so one instance can go to many bindings and across
            // threads.
            x.Freeze();
            return x;
        }

        // What the picture cell shows before there is a picture: the
        // category's glyph, nothing per card.
        public string Glyph { get; set; }
        /// <summary>
        /// Reading Thumb here starts the lazy load, so the glyph may hide as soon as it is asked
        /// about.
        /// </summary>
        public Visibility GlyphVis => Thumb == null ? Visibility.Visible : Visibility.Collapsed;

        // A process-wide cache: the same preview is opened once, by
        // its path.
        static readonly Dictionary<string, ImageSource> ThumbCache
            = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        ImageSource _thumb;
        bool _noThumb;   // asked once, found nothing

        // The cell's own ground, where the picture gives none.
        static readonly Brush ShotBrush = Frozen(Color.FromRgb(0x1F, 0x1F, 0x1F));

        static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>
        /// Worked out again on every read of ShotGround and BlurVis; nothing here holds the result.
        /// </summary>
        PictureFill.Ground GroundOf()
            { var b = Thumb as BitmapSource; return b == null ? null : PictureFill.Of(b); }

        // A flat picture's own colour, otherwise the cell's ground.
        public Brush ShotGround
            { get { var g = GroundOf(); return g == null || !g.Flat ? ShotBrush : Frozen(g.Colour); } }

        // Off for a cover, and off for a FLAT ground -- one colour
        // throughout has nothing to blur.
        public Visibility BlurVis
            { get { if (Cover) return Visibility.Collapsed;
                    // A null ground, from no picture or a picture that is not a BitmapSource, also
                    // hides the blur.
                    var g = GroundOf(); return g == null || g.Flat ? Visibility.Collapsed : Visibility.Visible; } }

        public bool Picked;   // in the basket
        public bool OnJob;    // on the drawing now
        public bool CanEdit { get; set; } = true;

        internal void Drawn(ImageSource img)
        {
            _thumb = img;
            // A null picture is remembered as none, so the getter will not look again.
            _noThumb = img == null;
        }

        // Lazy: the cell asks for the picture only when it is realized,
        // and the card has the definition by then.
        public ImageSource Thumb
        {
            get
            {
                // A picture found, or a search that found nothing, ends the lookup without doing
                // it again.
                if (_thumb != null || _noThumb) return _thumb;
                try
                {
                    var path = ThumbPeek.BestPicture(Def);
                    // An empty path is remembered as no picture, so the lookup is not repeated for
                    // this card.
                    if (string.IsNullOrEmpty(path)) { _noThumb = true; return null; }
                    // The cache is static and shared by every card, so each access takes the lock.
                    lock (ThumbCache)
                        if (ThumbCache.TryGetValue(path, out var hit))
                        { _thumb = hit; return _thumb; }
                    var src = ImageCache.Get(path, 320);
                    // A failed load is not remembered, so the next read tries the same path again.
                    if (src == null) return null;
                    _thumb = src;
                    // Another card can store the same path meanwhile; the later store overwrites
                    // it.
                    lock (ThumbCache) ThumbCache[path] = src;
                    return _thumb;
                }
                catch (Exception ex)
                { Fault.Note("LibraryFinder — a card has no picture", ex); return null; }
            }
        }
    }
}
