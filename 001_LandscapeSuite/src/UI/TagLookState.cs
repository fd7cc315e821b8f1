/*
 * Holds the settings behind a tag's look, together with an InkPaper that turns paper millimetres
 * into model units at a plotting scale. A whole state is duplicated with Copy, or only its rows,
 * line and bed with RowsFrom. InkPaper.Read takes units from the annotation settings and then lets
 * the active AutoCAD drawing override them, falling back to defaults on failure. LookRow and
 * LookDiagram only carry data.
 */
namespace LandscapeSuite.UI
{
    internal sealed class TagLookState
    {
        public bool Qty;

        public bool Own;
        public double OwnMm;

        // The size in use: the own size when it is on and set, else the ISO size.
        public double SizeNow
        {
            // With Own on but OwnMm still 0, this returns the ISO size of 2.5.
            get { return Own && OwnMm > 0 ? OwnMm : Iso; }
        }
        public double Iso = 2.5;
        public string Arrow = "";
        public double ArrowMm = 3;
        public int Dp = 1;
        public string Wire = "straight";
        public double WireMm = 4;
        public bool BubbleHasQty = true;
        public double LandMm = 8;
        public LandscapeSuite.Core.BedLook Bed;
        public bool BedPlants;
        public string BubbleName;
        public LandscapeSuite.Core.CalloutLibrary.BubbleShape Shape;

        public string BubbleKind;

        public string DefaultName;

        public string PreviewKind;

        public LandscapeSuite.Core.CalloutLibrary.BubbleShape CoShape;
        public string CoBubbleName;
        public string CoPrefix = "E-";
        public int CoDecimals = 4;
        public double CoInk = 2.0;

        public LandscapeSuite.Core.SetOut.ReadsIn CoReads;
        public string CoReadsWords = "World";

        public TagLookState Copy()
        {
            // The copy is shallow, so it shares the same InkPaper object as the original.
            return (TagLookState)MemberwiseClone();
        }

        // Overwrite the rows, the line and the bed; leave every other field alone.
        public void RowsFrom(TagLookState o)
        {
            Qty = o.Qty; Iso = o.Iso; Own = o.Own; OwnMm = o.OwnMm;
            Arrow = o.Arrow; ArrowMm = o.ArrowMm; Dp = o.Dp;
            Wire = o.Wire; WireMm = o.WireMm;
            Bed = o.Bed;
        }

        public int Tagged = -1;

        public InkPaper Paper = new InkPaper();
    }

    internal sealed class InkPaper
    {
        public bool FromDrawing;

        public double Model(double mm)
        {
            return mm * LandscapeSuite.Core.Ink.FactorFor(Den, MmPerUnit);
        }
        public string Num(double mm)
        {
            // A unit size of zero or less is read as 1000 mm. Metre-sized units get two fixed
            // decimals, units from 10 mm to under 1000 mm get one optional decimal, and smaller
            // units get two optional decimals. The invariant culture keeps a dot as the decimal
            // separator in every locale.
            double per = MmPerUnit > 0 ? MmPerUnit : 1000;
            double m = Model(mm);
            return m.ToString(per >= 1000 ? "0.00" : per >= 10 ? "0.#" : "0.##",
                              Inv);
        }
        public string Scale
        {
            // A Den of 200 gives "1:200", and a Den of 62.5 gives "1:62.5".
            get { return "1:" + Den.ToString("0.##", Inv); }
        }
        public string At(double mm) { return Num(mm) + " " + Unit + " at " + Scale; }
        public string OfModel(double mm) { return Num(mm) + " " + Unit + " of model at " + Scale; }

        public static InkPaper Read()
        {
            // Starts from the defaults, so each step only replaces what it manages to read.
            InkPaper p = new InkPaper();
            try
            {
                p.Unit = LandscapeSuite.Annotation.AnnoSettings.CellUnitName();
                double mm = LandscapeSuite.Annotation.AnnoSettings.CellUnitMm();
                // A size of zero or less keeps the 1000 mm default, even when a unit name was
                // read.
                if (mm > 0) p.MmPerUnit = mm;
            }
            catch { p.Unit = "m"; p.MmPerUnit = 1000; }
            try
            {
                // Runs after the settings so that drawing values win. A failure here is swallowed
                // and leaves the settings values in place.
                AskDrawing(p);
            }
            catch { }
            return p;
        }

        // The open document's own plotting scale and units.  Nothing found
        // keeps what was read before.
        private static void AskDrawing(InkPaper p)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            string src;
            double den = LandscapeSuite.Core.Ink.PlotDenominatorOf(db, out src);
            double mmpu = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
            string unit = LandscapeSuite.Core.ThumbnailService.UnitShortOf(db);
            // Zero or near-zero results are ignored, and the earlier value is kept.
            if (den > 1e-9) p.Den = den;
            if (mmpu > 1e-12) p.MmPerUnit = mmpu;
            if (unit != null && unit.Length > 0) p.Unit = unit;
            // Set whenever a document is open, even if none of the three values passed its check.
            p.FromDrawing = true;
        }

        /// <summary>
        /// The defaults describe metres at 1:200.
        /// </summary>
        public double Den = 200;
        public double MmPerUnit = 1000;
        public string Unit = "m";

        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;
    }

    internal sealed class LookRow
    {
        public string Id;
        public string G;
        public string Name;
        public string Words;
        public double Step;
        public double Min;
        public double Max;
        public bool AboveZero;
        public int Dp;
    }

    internal sealed class LookDiagram
    {
        public AnatScene Scene;
        public double S;
        public double Ox, Oy, FrameW, FrameH;
        public string Title;
        public string Note;
        public string Caption;
    }
}
