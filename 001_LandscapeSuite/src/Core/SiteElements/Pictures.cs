using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>One shape of a card's picture.</summary>
    public sealed class PicShape
    {
        public PicKind Kind;
        public double X, Y, W, H;
        public double X2, Y2;
        /// <summary>
        /// Closed decides whether the last point of Pts joins back to the first.
        /// </summary>
        public bool Closed = true;
        public List<double[]> Pts;
        /// <summary>#RRGGBB, or null for none</summary>
        public string Fill, Stroke;
        /// <summary>
        /// Sw is the stroke width, drawn at 1 unless set.
        /// </summary>
        public double Sw = 1;
        /// <summary>Dash and gap lengths; null is solid</summary>
        public double[] Dash;
        public string Text;
        public double Opacity = 1;
        public string Cls, Anchor;
        public bool Ol;
        public bool Dm;
        /// <summary>(cx, cy, r): the disc the shape is clipped to</summary>
        public double[] Clip;
    }

    /// <summary>A group of a picture's shapes, lit by its keys.</summary>
    public sealed class PicPart
    {
        /// <summary>Lit when any of the given keys is one of this part's keys.</summary>
        public bool Lights(IEnumerable<string> keys)
        {
            // A null key list lights nothing. A part with no keys is never lit.
            return keys != null && keys.Any(k => Keys.Contains(k));
        }

        public string[] Keys = new string[0];
        public List<PicShape> Shapes = new List<PicShape>();
    }

    public sealed class CardPic
    {
        /// <summary>Lit when any part that has shapes is lit by the given keys.</summary>
        public bool Lights(IEnumerable<string> keys)
        {
            // A part without shapes is skipped even when its keys match, since lighting it would
            // show nothing.
            return Parts.Any(p => p.Shapes.Count > 0 && p.Lights(keys));
        }

        /// <summary>Every key this picture can light, in part order, de-duplicated.</summary>
        public IEnumerable<string> Keys => Parts.SelectMany(p => p.Keys).Distinct();

        /// <summary>The card's title and the note over its picture.</summary>
        public string Title = "";
        public string Note = "";
        public List<PicPart> Parts = new List<PicPart>();
        /// <summary>The card's drawing size.</summary>
        public const double Width = 360, Height = 300;
    }
}
