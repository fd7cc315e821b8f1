using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public sealed class ProjectItemPeek
    {
        public BlockDef Def;
        public string VariantPattern;
        /// <summary>
        /// A peek with no block definition counts as having no project copy, whatever else it
        /// holds.
        /// </summary>
        public bool HasCopy { get { return Def != null; } }
        public string ProjectId = "";
        public string ItemId = "";
        /// <summary>
        /// Property names match whatever their case. Marks and BuildUps match case exactly.
        /// </summary>
        public Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<LightVariant> Lights = new List<LightVariant>();
        public Dictionary<string, string> Marks = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, CategorySymbol> Symbols = new Dictionary<string, CategorySymbol>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<VariantBuildUp>> BuildUps = new Dictionary<string, List<VariantBuildUp>>(StringComparer.Ordinal);
    }

    public sealed class TbShelfRow
    {
        public string Id;
        public string Name;
        public string Body;
        public string Updated;
        public bool Office;
    }

    public sealed class TbJobRow
    {
        public string Id;
        public string Name;
        public string Body;
        public string Updated;
        public bool Current;
        public string ShelfId = "";
        public string ShelfName = "";
        public string ShelfSig = "";
        public string ShelfBody = "";
    }

    public class LayerLook
    {
        public string Color;
        public string Linetype;
        public string Lineweight;
        /// <summary>
        /// True only when all three parts are null or empty. Any one part set makes the look count.
        /// </summary>
        public bool Empty { get { return string.IsNullOrEmpty(Color) && string.IsNullOrEmpty(Linetype) && string.IsNullOrEmpty(Lineweight); } }
    }

    public class Category
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public int Sort { get; set; }
        public string InsertLayer { get; set; }
        public string InsertColor { get; set; }    // ACI numbers, stringly-typed
        public string InsertLinetype { get; set; }
        public string InsertLineweight { get; set; }  // mm
        /// <summary>
        /// Any one of colour, linetype or lineweight is enough for the category to have a layer
        /// look. The insert layer alone is not.
        /// </summary>
        public bool HasLayerLook { get { return !string.IsNullOrEmpty(InsertColor) || !string.IsNullOrEmpty(InsertLinetype) || !string.IsNullOrEmpty(InsertLineweight); } }
        public string Code { get; set; }           // the four-letter stamp code
        public string Kind { get; set; }
        public int CountDirect { get; set; }
        public int CountTotal { get; set; }
        public List<Category> Children { get; set; } = new List<Category>();
        public override string ToString() { return Name; }
    }

    public class BlockDef
    {
        public string Id { get; set; }
        public string CategoryId { get; set; }
        public string Name { get; set; }
        public string SourceRelPath { get; set; }
        public string ThumbPath { get; set; }
        public string Description { get; set; }
        public string Tags { get; set; }
        public bool IsDynamic { get; set; }
        public string Units { get; set; }
        public string PhotoPath { get; set; }   // plants
        public string SymbolId { get; set; }
        public string Domain { get; set; }
        public string SourceAbsPath { get; set; }
        public string PlacementSize { get; set; }
        public string PlacementApp { get; set; }
        public string PlacementPattern { get; set; }
        public string PlacementLightVariantId { get; set; }   // a Lighting Variant
        public string PlacementFinish { get; set; }           // a Finish
        public string PlacementSizeId { get; set; }   // ...by Size id
        public string PlacementColours { get; set; }  // Key=value;Key=value
        public LandscapeSuite.Core.MadeBlock MadeBlock { get; set; }   // a Made result, not a library block
        /// <summary>
        /// A block with no source drawing path is a data-only card. An empty string counts the same
        /// as null.
        /// </summary>
        public bool IsDataCard { get { return string.IsNullOrEmpty(SourceRelPath); } }   // a card with no drawing behind it
        public bool SymbolUnknown { get; set; }
        /// <summary>
        /// Shallow: Attrs and MadeBlock stay shared with the original.
        /// </summary>
        public BlockDef ShallowCopy() { return (BlockDef)MemberwiseClone(); }
        public Dictionary<string, string> Attrs { get; set; } = new Dictionary<string, string>();
    }

    public class CategorySymbol
    {
        public string Id { get; set; }
        public string CategoryId { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; } = "block";  // block | hatch | linear
        public string SourceRelPath { get; set; }    // block kind only
        public string Units { get; set; }
        public bool IsDynamic { get; set; }
        public string ThumbPath { get; set; }
        public bool IsDefault { get; set; }
        public int Sort { get; set; }
        // hatch kind:
        public string HatchPattern { get; set; }
        public LandscapeSuite.Core.MadeBlock Made { get; set; }   // a hatch row that came from Make
        public double HatchAngle { get; set; }
        /// <summary>
        /// Defaults to 1 so that a new row is not drawn at zero scale.
        /// </summary>
        public double HatchScale { get; set; } = 1;
        public string HatchColor { get; set; }       // "7" or null
        // linear kind:
        public string LinearLinetype { get; set; }
        public double LinearLtScale { get; set; } = 1;
        public double LinearWidth { get; set; }      // mm, 0 = not set
        public string LinearColor { get; set; }
        /// <summary>
        /// Kind is compared with exact case. "Hatch" is neither hatch nor linear and so behaves as
        /// a block.
        /// </summary>
        public bool IsHatch { get { return Kind == "hatch"; } }
        public bool IsLinear { get { return Kind == "linear"; } }
        public override string ToString() { return Name; }
    }

    public class CalloutBlock
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SourceRelPath { get; set; }
        public string ThumbPath { get; set; }
        public bool IsDefault { get; set; }
        public int Sort { get; set; }
        public string CodeAttr { get; set; }   // which shipped attribute is called what
        public string QtyAttr { get; set; }
        public string EastAttr { get; set; }          // coordinate callout —
        public string NorthAttr { get; set; }         // both set? it's a coordinate callout
        /// <summary>
        /// Both attribute names must be set. With only one, the callout is treated as an ordinary
        /// one.
        /// </summary>
        public bool IsCoordBubble { get { return !string.IsNullOrEmpty(EastAttr) && !string.IsNullOrEmpty(NorthAttr); } }
        public bool IsProjectCopy { get; set; }   // grafted into the drawing
        public string StoredPath { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>One of a build card's two hatch slots - or section hatch. It carries no
    /// ids. Slot is which one it fills ("1st"/"2nd"/"Section").</summary>
    public class AllocatedHatch
    {
        public const int SlotFirst = 0;
        public const int SlotSecond = 1;
        public const int SlotSection = 2;
        public int Slot { get; set; }         // SlotFirst · SlotSecond · SlotSection
        public string Pattern { get; set; }
        public double Angle { get; set; }
        public double Scale { get; set; } = 1;
        public string Color { get; set; }     // ACI name, or null for ByLayer
        public int Transparency { get; set; } // 0 opaque … 90
        public double Shapes { get; set; }
        public double OffX { get; set; }          // the placement offset
        public double OffY { get; set; }
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double PaperMm { get; set; }
        public bool PaperTyped { get; set; }
        public double ModuleMm { get; set; }
    }

    /// <summary>
    /// A build-up layer: a band or a membrane of a build-up.
    /// </summary>
    public class BuildUpLayer
    {
        /// <summary>Band or membrane: a membrane is the skin, drawn as a line rather than a band.</summary>
        public const string KindBand = "band";
        public const string KindMembrane = "membrane";
        public const string FnMembrane = "Membrane";
        public string Id { get; set; }
        public string BuildUpId { get; set; }   // the parent Build-up
        public int Sort { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; } = KindBand;   // bands stack, a membrane is exempt
        public string Function { get; set; }
        public double ThicknessMm { get; set; }   // canon mm
        public double Scale { get; set; } = 1;
        /// <summary>
        /// Exact-case compare. Any Kind other than "membrane", null included, counts as a band that
        /// adds depth.
        /// </summary>
        public bool IsMembrane { get { return string.Equals(Kind, KindMembrane, StringComparison.Ordinal); } }
        public string Pattern { get; set; }
        public double Angle { get; set; }
        public string Color { get; set; }
        public string Linetype { get; set; }
        public double GlobalWidth { get; set; }
        public string Description { get; set; }
        public double Shapes { get; set; }
        public bool IsItem { get; set; }
        public int Stack { get; set; }           // 1-based column; 0 = one stack
        public string StackName { get; set; }
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public string MaterialId { get; set; }   // the fk to a library Material row
        public double PaperMm { get; set; }
        /// <summary>
        /// Shallow copy. Every member is a string or a value type, so editing the copy's fields
        /// leaves the original alone.
        /// </summary>
        public BuildUpLayer Copy() { return (BuildUpLayer)MemberwiseClone(); }
    }

    /// <summary>A named variant holding its own build-up layers; up to three per part.</summary>
    public class VariantBuildUp
    {
        public const string FirstName = "On Grade";
        /// <summary>
        /// Nothing in this class enforces Max. Callers are expected to keep to it.
        /// </summary>
        public const int Max = 3;
        public int Index { get; set; }
        public string Name { get; set; }
        public List<BuildUpLayer> Layers { get; set; } = new List<BuildUpLayer>();
        // net depth excludes membranes - a skin has no depth.
        public double TotalMm { get { double t = 0; foreach (BuildUpLayer l in Layers) { if (l != null && !l.IsMembrane) t += l.ThicknessMm; } return t; } }
        public string Numbers
        {
            get
            {
                List<string> parts = new List<string>();
                foreach (BuildUpLayer l in Layers) { if (l != null && !l.IsMembrane) parts.Add(Mm(l.ThicknessMm)); }
                // Only the band thicknesses are listed, e.g. "40 · 150 = " followed by the total
                // in the form MadeUnits.Said gives. With no bands the result is empty, not " = 0".
                return parts.Count == 0 ? "" : string.Join(" · ", parts) + " = " + LandscapeSuite.Core.Types.MadeUnits.Said(this.TotalMm);
            }
        }
        static string Mm(double v) { return LandscapeSuite.Core.Types.MadeUnits.Plain(v); }
        public static readonly string[] Suggested = { FirstName, "Over Slab", "Vehicular", "On Podium", "On Pedestals" };
        /// <summary>
        /// A deep copy: each layer is copied, so editing the copy's layers leaves the original's
        /// alone. Null layers are dropped.
        /// </summary>
        public VariantBuildUp Copy()
        {
            VariantBuildUp b = new VariantBuildUp { Index = Index, Name = Name };
            foreach (BuildUpLayer l in Layers) { if (l != null) b.Layers.Add(l.Copy()); }
            return b;
        }
        public override string ToString() { return Name; }
    }

    public class BuildUp
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public int Sort { get; set; }
        public List<BuildUpLayer> Layers { get; set; } = new List<BuildUpLayer>();
        public double TotalMm
        {
            // Unlike VariantBuildUp.TotalMm, this has no null check, so a null layer in the list
            // throws.
            get { double t = 0; foreach (BuildUpLayer l in Layers) { if (!l.IsMembrane) t += l.ThicknessMm; } return t; }   // net depth excludes membranes
        }
        public override string ToString() { return Name; }
    }

    /// <summary>A library material a build-up layer can be made of.</summary>
    public class BuildUpMaterial
    {
        public const string KindBand = "band";
        public const string KindMembrane = "membrane";
        public const double DefaultPaperMm = 0.35;
        public const string DefaultLinetype = "DASHED";
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; } = KindBand;
        public string Pattern { get; set; }
        public double Angle { get; set; }
        public double Scale { get; set; } = 1;
        public double UsualMm { get; set; }
        public string Linetype { get; set; }
        public double PaperMm { get; set; }
        public string Words { get; set; }
        public int Sort { get; set; }
        public bool LetsWater { get; set; }
        public bool IsMembrane { get { return string.Equals(Kind, KindMembrane, StringComparison.Ordinal); } }
        /// <summary>
        /// Shallow copy. Every member is a string or a value type, so the copy can be edited on its
        /// own.
        /// </summary>
        public BuildUpMaterial Copy() { return (BuildUpMaterial)MemberwiseClone(); }
        public override string ToString() { return Name; }
    }

    /// <summary>A column header of a category.</summary>
    public class CategoryField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public int Sort { get; set; }
        public string ProjectId { get; set; }
    }

    /// <summary>Laying pattern.</summary>
    public class LayingPattern
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ThumbPath { get; set; }
        public int Sort { get; set; }
        public bool JobOnly { get; set; }    // made for this project, kept out of the wider library
        public string Bond { get; set; }
        public double BondAngle { get; set; }    // degrees
        public double? JointMax { get; set; }    // mm · NULL = no limit
    }

    /// <summary>Finish.</summary>
    public class Finish
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ThumbPath { get; set; }
        public int Sort { get; set; }
        public bool JobOnly { get; set; }    // made for this project, kept out of the wider library
    }

    /// <summary>One Checkpoint snapshot.</summary>
    public class RevSnapshot
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Created { get; set; }
        public string Drawing { get; set; }   // the drawing pinned to this version
    }

    /// <summary>One quantity row of a snapshot.</summary>
    public class RevSnapRow
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Unit { get; set; }
        public double Qty { get; set; }
    }

    /// <summary>
    /// Size — a numeric L/W/Height family with a display Label.
    /// L and W are the horizontal dimensions; the label is free text.
    /// </summary>
    public class BlockSize : INotifyPropertyChanged
    {
        public string Id { get; set; }
        private string _l, _w, _thk, _manual;
        /// <summary>
        /// Changing any dimension also raises a change for Label, because the label may be built
        /// from the dimensions.
        /// </summary>
        public string L { get { return _l; } set { _l = value; Ch("L"); Ch("Label"); } }
        public string W { get { return _w; } set { _w = value; Ch("W"); Ch("Label"); } }
        public string Thickness { get { return _thk; } set { _thk = value; Ch("Thickness"); Ch("Label"); } }
        /// <summary>the vertical dimension under its own name — it IS the thickness field:
        /// one store, so the family table and the grid can never disagree.</summary>
        public string Height { get { return Thickness; } set { Thickness = value; } }
        public string Unit { get; set; }
        public string Code { get; set; }          // an ordering-designator alias — non-mandatory, secondary, never primary
        public string SeatHeight { get; set; }    // a seater's seat height
        public string Weight { get; set; }        // plant
        public string CadUrl { get; set; }        // plant
        public string DatasheetUrl { get; set; }  // plant
        public string Materials { get; set; }     // plant
        public string Finish { get; set; }        // plant
        public string Fixing { get; set; }        // site element: how it connects
        public string Capacity { get; set; }      // site element: sound or load capacity
        public string Diameter { get; set; }      // site element
        public string Shape { get; set; }         // site element: a description string
        public string ShapeVals { get; set; }     // site element: a free comma-separated enumeration
        public string SeatSide { get; set; }      // site element: one of Both/Left/Right
        public string Construction { get; set; }  // site element
        public string InstallHeightM { get; set; }
        public string InstallSpreadM { get; set; }
        public string PotSizeCm { get; set; }
        public string ClearStemM { get; set; }
        public int Sort { get; set; }

        /// <summary>
        /// The name shown in pickers. A typed label with letters in it wins; otherwise
        /// L×W×Height from the parts present; otherwise the typed label as it is.
        /// </summary>
        public string Label
        {
            get
            {
                // A typed label wins only when it has a letter in it. A purely numeric typed label
                // such as "600" gives way to the dimensions.
                if (!string.IsNullOrWhiteSpace(_manual) && _manual.Any(char.IsLetter)) return _manual.Trim();
                string[] parts = new[] { _l, _w, _thk }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
                // Dimensions present are joined with "×", e.g. L "600", W "300", Height "40" gives
                // "600×300×40". With no dimensions the typed label is returned as it is, or ""
                // when it is null.
                return parts.Length == 0 ? (_manual ?? "") : string.Join("×", parts);
            }
            set { _manual = value; Ch("Label"); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber that leaves between the check
        /// and the call cannot cause a null call.
        /// </summary>
        void Ch(string p) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    /// <summary>Plant card.</summary>
    public class PlantCard
    {
        public string CategoryId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Tags { get; set; }
        public string PhotoPath { get; set; }
        public List<string> AltPhotos { get; set; } = new List<string>();
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>Lighting Variant — a lighting fixture's own named option.</summary>
    public class LightVariant
    {
        public string Id { get; set; }
        public string BlockId { get; set; }   // the owning block
        public string Code { get; set; }      // "P", "H", "HD"
        public string Label { get; set; }
        public string Wattage { get; set; }
        public string Lumen { get; set; }
        public string Cct { get; set; }
        public string Cri { get; set; }
        public string Beam { get; set; }
        public string Ip { get; set; }
        public string Ik { get; set; }
        public string Dims { get; set; }
        public string Materials { get; set; }
        public string Finish { get; set; }
        public string Mounting { get; set; }
        public string Notes { get; set; }
        public string CadUrl { get; set; }
        public string DatasheetUrl { get; set; }
        public string IesUrl { get; set; }        // photometric data
        public string SourceUrl { get; set; }     // wherever the row was lifted from
        public string PageUrl { get; set; }       // the product page
        public string SymbolId { get; set; }
        public double? HeightMm { get; set; }     // fixture dimensions, millimetres
        public double? WidthMm { get; set; }
        public double? DepthMm { get; set; }
        public int Sort { get; set; }
    }
}
