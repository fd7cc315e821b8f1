using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// One straight line of a block's drawing, in its drawing file's own space (x right, y
    /// up), both ends given whichever way round they were drawn.
    /// </summary>
    public struct TbSeg
    {
        public double X1, Y1, X2, Y2;
        public TbSeg(double x1, double y1, double x2, double y2)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        }

        /// <summary>Its length, in the same units the file is drawn in.</summary>
        public double Length
        {
            // Same for either drawing direction, since only the differences are squared.
            get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); }
        }
    }

    /// <summary>
    /// One piece of the drawing file's own words (caption text or attribute value) as the
    /// host read it, placed where it is in that file's own space.
    /// </summary>
    public sealed class TbText
    {
        public double X, Y;      // its position, the drawing file's own space
        public double H;         // its height, in the drawing file's own units
        public string Text = ""; // what it says
        public string Tag = "";  // a block's attribute tag, an empty string for a caption
        public int Align = -1;   // how the piece sits on the point it is placed at; -1 where unknown
        public string Style = ""; // the piece's own text style as the file names it
        public double Wf = 1.0;   // the piece's width factor, one where not given
        /// <summary>
        /// Any non-empty tag marks an attribute; captions carry an empty tag.
        /// </summary>
        public bool IsAttr { get { return !string.IsNullOrEmpty(Tag); } }
    }

    /// <summary>
    /// What the host hands over about a block's drawing: its paper, its lines and its words.
    /// </summary>
    public sealed class TbImportInput
    {
        public double PaperW;    // the paper's width, the block's own units; zero where the block is not known
        public double PaperH;    // the paper's height, likewise
        public double PaperX;    // the paper's corner, the file's own space, likewise
        public double PaperY;
        public int ConventionParts; // how many ordered parts the host reports a block's attributes to be held in
        public List<TbSeg> Lines = new List<TbSeg>();
        public List<TbText> Texts = new List<TbText>();
        public string FileName = "";
    }

    /// <summary>
    /// One region of the block, as the search found it: its own outline and the words
    /// inside it. Area is strip or band; Kind is a spacer until an answer says otherwise.
    /// </summary>
    public sealed class TbFoundCell
    {
        public double X1, Y1, X2, Y2; // its outline, the drawing file's own space
        public bool Framed;            // whether its outline is drawn all round
        public string Area = "strip"; // which half of the block it sits in
        public List<TbText> Texts = new List<TbText>(); // the words inside it
        public string Kind = "spacer"; // what an answer sets it to
        public string Label = "";      // who or what an answer names the cell for, on the sheet where it is shown
        public string Asked = "";      // the Kind an answer already gave for this read, a default only
        public string BrickId = "";    // the brick this cell filled on the working template
    }

    /// <summary>
    /// The result of reading a drawing file as a block.
    /// </summary>
    public sealed class TbImportResult
    {
        /// <summary>
        /// Cells are kept even when refused, so what the search found can still be shown.
        /// </summary>
        public TbTemplate Template;     // only meaningful where Refused is empty
        public int Attributes;           // how many attribute words were read
        public string Refused;           // null, or what stopped the read
        public List<TbFoundCell> Cells = new List<TbFoundCell>(); // what the find produced whether or not it refused
        public List<string> Notes = new List<string>();            // for her to see
        public int AskedCount         // how many of the template's bricks are still in doubt
        {
            get
            {
                int n = 0;
                if (Template != null)
                    foreach (TbBrick b in Template.Bricks)
                        if (b.Doubtful) n++;
                return n;
            }
        }
    }
}
