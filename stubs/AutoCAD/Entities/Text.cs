// Stand-in for the AutoCAD API: single-line text (DBText), attribute definitions and references,
// and multiline text (MText). With no fonts to hand, text is measured the plain way: each
// character is as wide as the text is high (times the width factor), a line as high as the text.
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBText
    {
        public DBText() { }

        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public TextHorizontalMode HorizontalMode { get; set; } = TextHorizontalMode.TextLeft;
        public TextVerticalMode VerticalMode { get; set; } = TextVerticalMode.TextBase;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => Symbols.NameOf(TextStyleId) ?? "";
        internal bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;

        /// <summary>The justification as one attachment point (Align, Fit and Mid have none of their own).</summary>
        public AttachmentPoint Justify
        {
            get
            {
                if (VerticalMode == TextVerticalMode.TextBase || HorizontalMode > TextHorizontalMode.TextRight)
                    return HorizontalMode == TextHorizontalMode.TextCenter ? AttachmentPoint.BaseCenter
                         : HorizontalMode == TextHorizontalMode.TextRight ? AttachmentPoint.BaseRight
                         : HorizontalMode == TextHorizontalMode.TextMid ? AttachmentPoint.MiddleCenter : AttachmentPoint.BaseLeft;
                int row = VerticalMode == TextVerticalMode.TextTop ? 0 : VerticalMode == TextVerticalMode.TextVerticalMid ? 1 : 2;
                return (AttachmentPoint)(1 + row * 3 + (int)HorizontalMode);
            }
            set
            {
                int v = (int)value;
                if (v >= 10) { VerticalMode = TextVerticalMode.TextBase; HorizontalMode = (TextHorizontalMode)(v - 10); return; }
                int row = (v - 1) / 3, col = (v - 1) % 3;
                VerticalMode = row == 0 ? TextVerticalMode.TextTop : row == 1 ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
                HorizontalMode = (TextHorizontalMode)col;
            }
        }

        internal override void OnDatabaseDefaults(Database db)
        {
            if (db == null) return;
            TextStyleId = db.Textstyle;
            Height = db.Textsize;
        }

        /// <summary>The width of the text as written: one text height per character.</summary>
        internal double TextWidth => Height * WidthFactor * Math.Max(0, (TextString ?? "").Length);

        /// <summary>Where the alignment point sits from the left end of the base line, in the text's own frame.</summary>
        Vector2d AnchorOffset()
        {
            double w = TextWidth, h = Height;
            double x = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? w / 2
                     : HorizontalMode == TextHorizontalMode.TextRight || HorizontalMode == TextHorizontalMode.TextAlign || HorizontalMode == TextHorizontalMode.TextFit ? w : 0;
            double y = HorizontalMode == TextHorizontalMode.TextMid || VerticalMode == TextVerticalMode.TextVerticalMid ? h / 2
                     : VerticalMode == TextVerticalMode.TextTop ? h : 0;
            return new Vector2d(x, y);
        }
        Vector3d Along => Geo.OcsX(Normal) * Math.Cos(Rotation) + Geo.OcsY(Normal) * Math.Sin(Rotation);
        Vector3d Up => Normal.GetNormal().CrossProduct(Along);

        /// <summary>Places the text after a change: for left/base text the position stands, otherwise
        /// the position is worked back from the alignment point (Align and Fit fill the run between them).</summary>
        public void AdjustAlignment(Database alignmentDb)
        {
            // The alignmentDb argument is never read in this stub. The position is worked out from
            // plain character widths, one text height each, rather than from the glyph widths of
            // the style's font that AutoCAD measures, so placed text can sit elsewhere than in
            // AutoCAD.
            if (IsDefaultAlignment) return;
            if (HorizontalMode == TextHorizontalMode.TextAlign || HorizontalMode == TextHorizontalMode.TextFit)
            {
                var run = AlignmentPoint - Position;
                int n = Math.Max(1, (TextString ?? "").Length);
                if (run.Length > 0)
                {
                    Rotation = Geo.AngleInOcs(run, Normal);
                    if (HorizontalMode == TextHorizontalMode.TextAlign) Height = run.Length / (n * WidthFactor);
                    else WidthFactor = run.Length / (n * Height);
                }
                return;
            }
            var o = AnchorOffset();
            Position = AlignmentPoint - Along * o.X - Up * o.Y;
        }

        /// <summary>The text's box: base line from where the text starts (the position for left/base text,
        /// else worked back from the alignment point), one height up.</summary>
        internal List<Point3d> Box()
        {
            var a = Along * TextWidth; var u = Up * Height;
            var start = Position;
            if (!IsDefaultAlignment && HorizontalMode != TextHorizontalMode.TextAlign && HorizontalMode != TextHorizontalMode.TextFit)
            {
                var o = AnchorOffset();
                start = AlignmentPoint - Along * o.X - Up * o.Y;
            }
            return new List<Point3d> { start, start + a, start + a + u, start + u };
        }
        internal override List<Piece> Pieces() => Geo.Outline(Box());
        /// <summary>
        /// These extents come from the plain box, one text height per character and one height
        /// tall. AutoCAD takes the extents from the actual glyphs of the style's font, so the two
        /// can differ, above all for narrow characters or descenders.
        /// </summary>
        public override Extents3d GeometricExtents => Geo.Extents(Box());

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var n2 = Carry(Normal, transform);
            double s = ScaleIn(Normal, transform);
            Rotation = CarryAngle(Rotation, Normal, n2, transform);
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
            Height *= s; Normal = n2;
        }
    }

    public partial class AttributeDefinition
    {
        public AttributeDefinition() { }
        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        { Position = position; TextString = text; Tag = tag; Prompt = prompt; TextStyleId = style; }

        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool Preset { get; set; }
        public bool Verifiable { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsMTextAttributeDefinition { get; private set; }
        MText _mtext;
        /// <summary>The multiline text of a multiline attribute; setting it makes the attribute multiline.</summary>
        public MText MTextAttributeDefinition
        {
            get => _mtext == null ? null : (MText)_mtext.Clone();
            set { _mtext = value == null ? null : (MText)value.Clone(); IsMTextAttributeDefinition = value != null; if (value != null) TextString = value.Contents; }
        }
    }

    public partial class AttributeReference
    {
        public AttributeReference() { }
        public AttributeReference(Point3d position, string text, string tag, ObjectId style)
        { Position = position; TextString = text; Tag = tag; TextStyleId = style; }

        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsMTextAttribute { get; private set; }
        MText _mtext;
        public MText MTextAttribute
        {
            get => _mtext == null ? null : (MText)_mtext.Clone();
            set { _mtext = value == null ? null : (MText)value.Clone(); IsMTextAttribute = value != null; if (value != null) TextString = value.Contents; }
        }

        /// <summary>Takes the definition's text, tag, look and place, carried by the block's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attdef, Matrix3d blockTransform)
        {
            SetPropertiesFrom(attdef);
            Tag = attdef.Tag; TextString = attdef.TextString; Invisible = attdef.Invisible;
            LockPositionInBlock = attdef.LockPositionInBlock;
            TextStyleId = attdef.TextStyleId; WidthFactor = attdef.WidthFactor; Oblique = attdef.Oblique; Thickness = attdef.Thickness;
            HorizontalMode = attdef.HorizontalMode; VerticalMode = attdef.VerticalMode;
            Height = attdef.Height; Rotation = attdef.Rotation; Normal = attdef.Normal;
            Position = attdef.Position; AlignmentPoint = attdef.AlignmentPoint;
            if (attdef.IsMTextAttributeDefinition) MTextAttribute = attdef.MTextAttributeDefinition;
            TransformBy(blockTransform);
            if (_mtext != null) _mtext.TransformBy(blockTransform);
        }
        public void SetAttributeFromBlock(Matrix3d blockTransform) => TransformBy(blockTransform);
    }

    /// <summary>The attribute references a block reference owns, by id.</summary>
    public partial class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => Live().Count;
        public ObjectId this[int index] => Live()[index];
        List<ObjectId> Live() { var r = new List<ObjectId>(); foreach (var id in _owner._attributes) if (!id.IsErased) r.Add(id); return r; }

        /// <summary>Adds the attribute to the block reference's database, owned by it.</summary>
        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            var db = _owner.Database;
            if (db == null) throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
            _owner.AssertWriteEnabled();
            var id = db.AddObject(attributeToAdd, _owner.ObjectId);
            _owner._attributes.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Live().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MText
    {
        public MText() { }

        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 2.5;
        public Point3d Location { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>The direction of the first line (set with the rotation).</summary>
        public Vector3d Direction
        {
            get => Geo.OcsX(Normal) * Math.Cos(Rotation) + Geo.OcsY(Normal) * Math.Sin(Rotation);
            set => Rotation = Geo.AngleInOcs(value, Normal);
        }
        /// <summary>The width lines wrap at (0: no wrapping).</summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public double LineSpacingFactor { get; set; } = 1;
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public Colors.Color BackgroundFillColor { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 1);
        public double BackgroundScaleFactor { get; set; } = 1.5;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => Symbols.NameOf(TextStyleId) ?? "";

        internal override void OnDatabaseDefaults(Database db)
        {
            if (db == null) return;
            TextStyleId = db.Textstyle;
            TextHeight = db.Textsize;
        }

        /// <summary>The contents without their formatting codes; paragraphs become line breaks.</summary>
        public string Text => string.Join("\r\n", Paragraphs(Contents));

        /// <summary>The paragraphs of the plain text (formatting codes taken out).</summary>
        internal static List<string> Paragraphs(string contents)
        {
            var lines = new List<string>(); var sb = new StringBuilder();
            string s = contents ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') continue;
                if (c == '\n') { lines.Add(sb.ToString()); sb.Clear(); continue; }
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char k = s[++i];
                switch (k)
                {
                    case 'P': lines.Add(sb.ToString()); sb.Clear(); break;
                    case '~': sb.Append(' '); break;
                    case '\\': case '{': case '}': sb.Append(k); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;
                    case 'S':
                        {
                            int end = s.IndexOf(';', i);
                            string stack = end < 0 ? s.Substring(i + 1) : s.Substring(i + 1, end - i - 1);
                            sb.Append(stack.Replace('^', '/').Replace('#', '/'));
                            i = end < 0 ? s.Length : end;
                            break;
                        }
                    default:
                        {
                            // a code with a value runs to its semicolon (\H2.5x; \C1; \fArial|b0;)
                            int end = s.IndexOf(';', i);
                            i = end < 0 ? s.Length : end;
                            break;
                        }
                }
            }
            lines.Add(sb.ToString());
            return lines;
        }

        /// <summary>The lines as laid: paragraphs, wrapped at the width when one is set.</summary>
        internal List<string> Lines()
        {
            var r = new List<string>();
            foreach (var p in Paragraphs(Contents))
            {
                // Wrapping breaks only at spaces and counts each character as one text height
                // wide. AutoCAD wraps by the font's real glyph widths, so the line breaks here,
                // and with them ActualWidth and ActualHeight, can differ from AutoCAD's.
                if (Width <= 0 || p.Length * TextHeight <= Width) { r.Add(p); continue; }
                var line = new StringBuilder();
                foreach (var word in p.Split(' '))
                {
                    if (line.Length > 0 && (line.Length + 1 + word.Length) * TextHeight > Width) { r.Add(line.ToString()); line.Clear(); }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                }
                r.Add(line.ToString());
            }
            return r;
        }
        double Pitch => TextHeight * 5.0 / 3.0 * LineSpacingFactor;
        public double ActualWidth { get { double w = 0; foreach (var l in Lines()) w = Math.Max(w, l.Length * TextHeight); return w; } }
        public double ActualHeight { get { int n = Lines().Count; return n == 0 ? 0 : TextHeight + (n - 1) * Pitch; } }

        /// <summary>The corners of the text's box (top left first), placed by the attachment point.</summary>
        internal List<Point3d> Box()
        {
            double w = Width > 0 ? Math.Max(Width, ActualWidth) : ActualWidth, h = ActualHeight;
            int a = (int)Attachment; if (a >= 10) a -= 3;   // base line rows read as bottom rows
            int row = (a - 1) / 3, col = (a - 1) % 3;
            double left = -w * col / 2.0, top = h * row / 2.0;
            var x = Direction; var y = Normal.GetNormal().CrossProduct(x);
            var tl = Location + x * left + y * top;
            return new List<Point3d> { tl, tl + x * w, tl + x * w - y * h, tl - y * h };
        }
        internal override List<Piece> Pieces() => Geo.Outline(Box());
        public override Extents3d GeometricExtents => Geo.Extents(Box());

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var n2 = Carry(Normal, transform);
            double s = ScaleIn(Normal, transform);
            Rotation = CarryAngle(Rotation, Normal, n2, transform);
            Location = Location.TransformBy(transform);
            TextHeight *= s; Width *= s; Height *= s; Normal = n2;
        }

        /// <summary>One DBText per line, laid from the top down.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            // Each laid line becomes one DBText with its formatting codes already dropped.
            // AutoCAD's explode also splits a line wherever its formatting changes, and it keeps
            // the font, height and color those codes set. This stub gives every piece the MText's
            // own height and style.
            var b = Box(); var x = Direction; var y = Normal.GetNormal().CrossProduct(x);
            var lines = Lines();
            for (int i = 0; i < lines.Count; i++)
            {
                var t = new DBText { TextString = lines[i], Height = TextHeight, Rotation = Rotation, Normal = Normal, TextStyleId = TextStyleId };
                t.Position = b[0] - y * (TextHeight + i * Pitch);
                t.SetPropertiesFrom(this);
                entitySet.Add(t);
            }
        }
    }
}
