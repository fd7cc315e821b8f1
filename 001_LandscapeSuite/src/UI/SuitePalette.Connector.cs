using System;
using System.Collections.Generic;
namespace LandscapeSuite.UI {
    public partial class SuitePalette : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        // One item's card, by its id: refused when the drawing is another project's, when the project's
        // list cannot be read, or when the item is not in this project.
        internal void OpenCardById(string blockId, string variantKey = null) {
            try {
                if (string.IsNullOrEmpty(blockId)) {
                    return;
                }
                if (!LandscapeSuite.PluginEntry.RequireJob("Open the card")) {
                    return;
                }
                LandscapeSuite.Data.Project pj = LandscapeSuite.Data.Db.GetCurrentProject();
                string dw = ActiveDrawingStamp ?? "";
                if (pj != null && dw.Length > 0 && !string.Equals(dw, pj.Id, System.StringComparison.Ordinal)) {
                    string named = WrongJobShort.Length > 0 ? WrongJobShort : "This drawing is another project's — open it from Projects.";
                    Log("card › refused — " + named);
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(LandscapeSuite.Core.Brand.Product + "\n\n" + named + "\n\nIts items' cards are that project's."); } catch {}
                    return;
                }
                bool? known = LandscapeSuite.Data.Db.JobCopyKnown(blockId); // no value: the project's list could not be read, so nothing is opened
                if (!known.HasValue) {
                    Log("card › the project's list could not be read — nothing opened.");
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(LandscapeSuite.Core.Brand.Product + "\n\nThe project's list could not be read just now — try again."); } catch {}
                    return;
                }
                LandscapeSuite.Data.BlockDef d = known.GetValueOrDefault() ? LandscapeSuite.Data.Db.GetJobBlock(blockId) : null;
                if (d == null) {
                    LandscapeSuite.Data.BlockDef any = LandscapeSuite.Data.Db.BlockJobFirst(blockId);
                    string nm = any != null && !string.IsNullOrEmpty(any.Name) ? any.Name : "This item";
                    Log("card › refused — " + nm + " is not in this project.");
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(LandscapeSuite.Core.Brand.Product + "\n\n" + nm + " is not in this project — add it from the Library first."); } catch {}
                    return;
                }
                OpenCardFor(d, variantKey);
            } catch {}
        }
        // The card a given item opens — a fence or wall card, a fitting's light sheet, a furniture
        // piece's size card, or else the item's own data sheet.
        internal void OpenCardFor(LandscapeSuite.Data.BlockDef def, string variantKey) {
            try {
                if (def == null) {
                    return;
                }
                string card = string.IsNullOrEmpty(variantKey) ? "" : LandscapeSuite.UI.TypePropertiesWindow.SiteCardOf(def, variantKey);
                if (card == "Fence" || card == "Wall") {
                    LandscapeSuite.UI.TypePropertiesWindow w = LandscapeSuite.UI.TypePropertiesWindow.Open(null, def, variantKey, null);
                    try {
                        LandscapeSuite.Core.ThisOnePick.Picked pk = LandscapeSuite.Core.ThisOnePick.TakeFor(def.Id);
                        if (pk != null && (object)w != null) { w.ShowThisOne(pk); }
                    } catch (System.Exception wex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the " + card + " Card's This One was not shown", wex); }
                    return;
                }
                if (LandscapeSuite.Core.Domain.Of(def, _cats) == "light" && string.IsNullOrEmpty(variantKey)) {
                    // A placement that names no article code opens the first of the fitting's codes.
                    System.Collections.Generic.List<LandscapeSuite.Data.LightVariant> ls = null;
                    try { ls = LandscapeSuite.Data.Db.GetLightVariants(def.Id); } catch (System.Exception lex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the placed fitting's codes are not read", lex); }
                    int lf = ls == null ? 0 : ls.Count;
                    if (lf > 1) {
                        Log("card › this placement names no article code — opening " + (ls[0].Code ?? "the first") + ", the first of " + lf + ".");
                    }
                    ShowLightSheet(def, DispOf(def), CatNameOf(def), lf >= 1 ? ls[0].Code : null, false, true, null);
                    return;
                }
                if (LandscapeSuite.Core.Domain.Of(def, _cats) == "furn") {
                    // A placed furniture piece: the size the placement names, else the first on its list.
                    System.Collections.Generic.List<LandscapeSuite.Data.BlockSize> fs = null;
                    try { fs = LandscapeSuite.Data.Db.GetBlockSizes(def.Id); } catch (System.Exception fex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the placed piece's sizes are not read", fex); }
                    bool stated = false;
                    LandscapeSuite.Data.BlockSize fp = LandscapeSuite.Core.FurnitureList.SizeOfPlacement(fs, variantKey, out stated);
                    if (fp != null) {
                        if (!stated && fs.Count > 1) {
                            Log("card › this placement names no size of " + def.Name + " on its list — opening " + LandscapeSuite.Core.FurnitureSizes.LabelOf(fp) + ", the first of " + fs.Count + ".");
                        }
                        ShowSizeCard(def, fp, true);
                        return;
                    }
                }
                ShowDataSheet(def, false, string.IsNullOrEmpty(variantKey) ? null : variantKey, false, true, null, true);
            } catch {}
        }
[System.Diagnostics.DebuggerNonUserCodeAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.9.0")]
public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/LandscapeSuite;component/src/ui/suitepalette.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

[System.Diagnostics.DebuggerNonUserCodeAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.9.0")]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 5:
            this.TabContent = ((System.Windows.Controls.Grid)(target));
            return;
            case 6:
            this.CntPanel = ((System.Windows.Controls.Grid)(target));
            return;
            case 7:
            this.SchedFilterBtn = ((System.Windows.Controls.Button)(target));
            this.SchedFilterBtn.Click += new System.Windows.RoutedEventHandler(this.SchedFilter_Click);
            return;
            case 8:
            this.LiveTick = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.LiveTick.Checked += new System.Windows.RoutedEventHandler(this.LiveTick_Changed);
            this.LiveTick.Unchecked += new System.Windows.RoutedEventHandler(this.LiveTick_Changed);
            return;
            case 9:
            this.LiveDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 10:
            this.LiveWord = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 11:
            this.SchedRefreshBtn = ((System.Windows.Controls.Button)(target));
            this.SchedRefreshBtn.Click += new System.Windows.RoutedEventHandler(this.SchedRefresh_Click);
            return;
            case 12:
            this.SchedFindBox = ((System.Windows.Controls.TextBox)(target));
            this.SchedFindBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SchedFind_Changed);
            this.SchedFindBox.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.SchedFind_Key);
            return;
            case 13:
            this.SchedFindHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 14:
            this.SchedFindClear = ((System.Windows.Controls.TextBlock)(target));
            this.SchedFindClear.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SchedFindClear_Click);
            return;
            case 15:
            this.SchedScopeText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 16:
            this.CntMs = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 17:
            this.CntDoubt = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 18:
            this.CntSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 19:
            this.SchedNoUnitStrip = ((System.Windows.Controls.Border)(target));
            return;
            case 20:
            this.SchedNoUnitSet = ((System.Windows.Controls.Button)(target));
            this.SchedNoUnitSet.Click += new System.Windows.RoutedEventHandler(this.SchedNoUnitSet_Click);
            return;
            case 21:
            this.SchedNoUnitText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 22:
            this.IrrigationStrip = ((System.Windows.Controls.Border)(target));
            return;
            case 23:
            this.IrrigationLine = ((System.Windows.Controls.TextBlock)(target));
            this.IrrigationLine.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.IrrigationLine_Click);
            return;
            case 24:
            this.SinceBox = ((System.Windows.Controls.Border)(target));
            return;
            case 25:
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SinceHead_Up);
            return;
            case 26:
            this.SinceTakeBtn = ((System.Windows.Controls.Button)(target));
            this.SinceTakeBtn.Click += new System.Windows.RoutedEventHandler(this.SinceTake_Click);
            return;
            case 27:
            this.SinceCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 28:
            this.SinceFold = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 29:
            this.SinceHeadText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 30:
            this.SinceWhen = ((System.Windows.Documents.Run)(target));
            return;
            case 31:
            this.SinceScroll = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 32:
            this.SinceList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 34:
            this.SchedList = ((System.Windows.Controls.ListBox)(target));
            this.SchedList.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler(this.SchedScroll_Changed));
            this.SchedList.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.SchedRow_CtxOpening);
            this.SchedList.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.SchedRow_RightDown);
            return;
            case 40:
            this.SchedEmptyText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 41:
            this.SchedStickyHost = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 42:
            this.SchedSticky = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 43:
            this.SchedStickyCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 44:
            this.SchedStickyOpen = ((System.Windows.Controls.Button)(target));
            this.SchedStickyOpen.Click += new System.Windows.RoutedEventHandler(this.SchedStickyOpen_Click);
            return;
            case 45:
            this.SchedStickySecHost = ((System.Windows.Controls.Border)(target));
            return;
            case 46:
            this.SchedStickySecCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 47:
            this.SchedStickySec = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 48:
            this.SchedGridProto = ((System.Windows.Controls.DataGrid)(target));
            this.SchedGridProto.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.SchedGrid_RightDown);
            this.SchedGridProto.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.SchedGrid_CtxOpening);
            return;
            case 49:
            this.SchedRowMenu = ((System.Windows.Controls.ContextMenu)(target));
            return;
            case 50:
            this.MiSchedName = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 51:
            this.MiSchedSep0 = ((System.Windows.Controls.Separator)(target));
            return;
            case 52:
            this.MiSchedSelect = ((System.Windows.Controls.MenuItem)(target));
            this.MiSchedSelect.Click += new System.Windows.RoutedEventHandler(this.SelectInDwg_Click);
            return;
            case 53:
            this.MiSchedCode = ((System.Windows.Controls.MenuItem)(target));
            this.MiSchedCode.Click += new System.Windows.RoutedEventHandler(this.Ctx_SchedCode_Click);
            return;
            case 54:
            this.SchedPickNone = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 55:
            this.SchedPickSome = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 56:
            this.SchedPickQty = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 57:
            this.SchedPickCode = ((System.Windows.Documents.Run)(target));
            return;
            case 58:
            this.SchedPickName = ((System.Windows.Documents.Run)(target));
            return;
            case 59:
            this.SchedPickCodeBtn = ((System.Windows.Controls.Button)(target));
            this.SchedPickCodeBtn.Click += new System.Windows.RoutedEventHandler(this.SchedPickCode_Click);
            return;
            case 60:
            this.SchedPickCard = ((System.Windows.Controls.Button)(target));
            this.SchedPickCard.Click += new System.Windows.RoutedEventHandler(this.SchedPickCard_Click);
            return;
            case 61:
            this.SchedPickHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 62:
            this.SchedWhereDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 63:
            this.CoverageText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 64:
            this.SchedFootText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 65:
            this.SchedWhereJob = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 66:
            this.SchedWhereText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 67:
            this.SchedCloseBtn = ((System.Windows.Controls.Button)(target));
            this.SchedCloseBtn.Click += new System.Windows.RoutedEventHandler(this.SchedClose_Click);
            return;
            case 68:
            this.SchedSelectBtn = ((System.Windows.Controls.Button)(target));
            this.SchedSelectBtn.Click += new System.Windows.RoutedEventHandler(this.SchedSelect_Click);
            return;
            }
            this._contentLoaded = true;
        }

[System.Diagnostics.DebuggerNonUserCodeAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.9.0")]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            ((System.Windows.Controls.ComboBox)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SchedCombo_Changed);
            break;
            case 2:
            ((System.Windows.Controls.ComboBox)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SchedCombo_Changed);
            break;
            case 3:
            ((System.Windows.Controls.ComboBox)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SchedCombo_Changed);
            break;
            case 4:
            ((System.Windows.Controls.ComboBox)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SchedCombo_Changed);
            break;
            case 33:
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SinceLine_Up);
            break;
            case 35:
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SchedHead_Up);
            break;
            case 36:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SchedHeadGroup_Click);
            break;
            case 37:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SchedHeadOpen_Click);
            break;
            case 38:
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.SchedRow_Down);
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SchedRow_Up);
            break;
            case 39:
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SchedRowDelta_Click);
            break;
            }
        }
        // A read that has been asked for, named once: the same strip opened over and over would start that many passes over the drawing.
        private static readonly System.Collections.Generic.HashSet<string> _qtyQueued = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // The folders of the standard content.
            private static readonly System.Collections.Generic.HashSet<string> _dedicatedRoots = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Softscape", "Hardscape", "Furniture", "Lighting", "Site Elements" };

            // The time each round of the health check takes, and where it spends that time.
            private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>> _checkMs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>();
    private static readonly string[] DrawingFamilies = new[] // the overlay object families drawn in the plan
        { "carpark", "crossing", "access", "walkway", "siteuse" };
            private static readonly System.Collections.Generic.Dictionary<string, System.Action<LandscapeSuite.Data.Project, LandscapeSuite.Core.ProblemList>> _liveChecks =
                new System.Collections.Generic.Dictionary<string, System.Action<LandscapeSuite.Data.Project, LandscapeSuite.Core.ProblemList>>(System.StringComparer.Ordinal); // which quality read brings each warning line back to life
            // Whole words a length or an area is written with.
            private static readonly System.Collections.Generic.HashSet<string> _unitWords = new System.Collections.Generic.HashSet<string>(
                new[] { "mm²", "cm²", "m²", "in²", "ft²", "mm", "cm", "m", "in", "ft", "lm" }, System.StringComparer.OrdinalIgnoreCase);
            // When the drawing's own names were last looked at.
            private static readonly System.Collections.Generic.Dictionary<string, System.DateTime> _tagFindingsCheckedAt =
                new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
            private static readonly string[] UnitCodes = new[] { "mm", "cm", "m", "in", "ft", "unitless" }; // the unit codes the line may suggest
            // The words a delta annotation's header names.
            private static readonly string[] DeltaDoorHeads = new[] { "dshow:", "dfix:", "dfix2:", "dopen:", "duse:", "dfixdata:", "dname:", "dfixall:", "dunit:", "dunitall", "dcodes", "dopenall:", "drelay:", "ditems:", "dbringin:", "dovr:", "dcodetake:", "dcodekeep:", "dprefix:", "dclearlook:", "dopenthen:", "dgroupall:" };
            // Drawings whose render is waiting on a decision that can only be made once the file is open.
            private static readonly System.Collections.Generic.HashSet<string> _snapDeferred = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // The attributes a schedule block's listed part is dimensioned and finished by.
        private static readonly string[] SchedAttrKeys = new[] { "dimensions", "application", "laying_pattern", "finish" };
        private static readonly System.Windows.Media.Brush MarkInk = FreezeInk(System.Windows.Media.Color.FromRgb(0xB0, 0xB0, 0xB0)); // one mark, named once — the schedule row's left-edge stripe and the tag rows' accent bar are the same thing said twice, so they are this brush said once
            // the two senses an index stripe carries
            private static readonly System.Windows.Media.Brush StripeAdded = MarkInk;
            private static readonly System.Windows.Media.Brush StripeChanged = MarkInk;
            private static readonly System.Windows.Media.Brush StripeNone = System.Windows.Media.Brushes.Transparent;
            private static readonly System.Windows.Media.Brush Leaf = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7F, 0xB0, 0x69));
            private static readonly System.Windows.Media.Brush Red = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC7, 0x54, 0x50));
            private static readonly System.Windows.Media.Brush RailDim = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9B, 0x98, 0x91));
            private static readonly System.Windows.Media.Brush Amber = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD8, 0xA5, 0x4B));
            private sealed class PickPartIds { public LandscapeSuite.Core.AssignRules.PickPart Part; public System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId> Ids; }
            // One request for an item in a drawing: the item, its variant, when it was asked and the handles it named.
            private sealed class EveryAsk {
                public string ItemId; public string Vk; public string Name; public string Doc; public System.DateTime At;
                public System.Collections.Generic.List<string> Handles = new System.Collections.Generic.List<string>();
            }
            // The AutoCAD main window as the owner of a Windows Forms dialog.
            private class AcadOwner : System.Windows.Forms.IWin32Window { public System.IntPtr Handle { get { try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { return System.IntPtr.Zero; } } } }
            // Everything the check reads about the project's code rules, taken once.
            internal sealed class CodeRuleFacts {
                public LandscapeSuite.Core.CodeRuleSet Rules; public System.Collections.Generic.List<LandscapeSuite.Data.Db.CodeAssignment> Rows = new System.Collections.Generic.List<LandscapeSuite.Data.Db.CodeAssignment>();
                public System.Collections.Generic.Dictionary<string, LandscapeSuite.Data.BlockDef> Defs = new System.Collections.Generic.Dictionary<string, LandscapeSuite.Data.BlockDef>(System.StringComparer.Ordinal); // the definitions the rules can name
                public System.Collections.Generic.List<LandscapeSuite.Data.Category> Cats = new System.Collections.Generic.List<LandscapeSuite.Data.Category>();
                public System.Collections.Generic.List<LandscapeSuite.Core.CodeRules.OffRuleCode> Off = new System.Collections.Generic.List<LandscapeSuite.Core.CodeRules.OffRuleCode>(); // the off-rule codes the check found
                public System.Collections.Generic.Dictionary<string, string> Targets = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            }
            // One block definition whose placed content carries different values in different places.
            private class StyleConflict { public string DefId; public string DefName; public string VariantKey; public string Kind; public string Observed; public string Current; public int N; public readonly System.Collections.Generic.Dictionary<string, int> PerFile = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase); public readonly System.Collections.Generic.Dictionary<string, int> PerPath = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase); public bool Notice;
            }
        internal sealed class Bed { public string Handle; public double M2; }
        internal sealed class JobRow {
            public LandscapeSuite.Data.Project P; public bool Current; public bool Hidden; public bool Missing;
            public string Stage = "", File = ""; public string Touched = ""; public string TouchedBy = ""; public string HeldBy = ""; public string HeldSeen = "";
            public string Rev = ""; public int Recent;
            public bool Held;
            public int Sheets, Drawings, Items;
            public string Health = "", HealthWords = "";
            }
        // One muted entry — its key, its label and when it was muted.
        private class MuteEntry { public string Key, Label, When;
            // The line a muted entry says — its own label when one was written down, else enough of the key to recognise the row.
            public string Display { get { if (!string.IsNullOrEmpty(Label)) return Label; string s = Key ?? ""; int i = s.LastIndexOf('\\');
                    return i > 0 && i < s.Length - 1 ? (s.IndexOf(':') > 0 ? s.Substring(0, s.IndexOf(':')) : s) + " — " + s.Substring(i + 1) : s; } }
        }
        // One need line as shown, with the key and label it is muted by.
        private class NeedVm {
                    public string Icon { get; set; }
                    public string Text { get; set; }
                    public string Go { get; set; }
                    public string Door { get; set; }
                    public string MuteKey { get; set; }
                    public string MuteLabel { get; set; }
                    public string MuteTag { get { return MuteKey + "\x1F" + MuteLabel; } }
                    public System.Windows.Visibility MuteVis { get { return string.IsNullOrEmpty(MuteKey) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; } }
                }
        // Two problems are the same row only when they are the same object.
        private sealed class SameRow : System.Collections.Generic.IEqualityComparer<LandscapeSuite.Core.Problem> {
                public static readonly SameRow Instance = new SameRow();
                public bool Equals(LandscapeSuite.Core.Problem a, LandscapeSuite.Core.Problem b) { return ReferenceEquals(a, b); }
                public int GetHashCode(LandscapeSuite.Core.Problem r) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(r); }
            }
        private sealed class TagGroup {
            public string Kind, Item, Says, Truth, Family, Consequence, Why;
            public bool Fixable; public int N;
                    public readonly System.Collections.Generic.List<string> Handles = new System.Collections.Generic.List<string>();
                    // The group as one short line.
                    public string Short() { string t = N + " tag" + (N == 1 ? "" : "s");
                        if (Kind == "unit") return t + " print " + (Says ?? "a quantity") + " — the project counts in " + (Truth ?? "its unit");
                        if (Kind == "miscount") return t + (N == 1 ? " says " : " say ") + (Says ?? "one count") + " — " + (Truth ?? "another is there");
                        if (Kind == "mismatch") return t + (N == 1 ? " says " : " say ") + (Says ?? "one item") + " — " + (Truth ?? "sits on another item");
                        if (Kind == "replaced") return t + (N == 1 ? " says " : " say ") + (Says ?? "the old item") + " — the plant under " + (N == 1 ? "it" : "them") + " is " + (Truth ?? "another item").Replace("sits on ", "") + " now";
                        if (Kind == "orphan") return t + (N == 1 ? " points" : " point") + " at nothing";
                        if (Kind == "relink") return t + (N == 1 ? " names a plant" : " name plants") + " that " + (N == 1 ? "was" : "were") + " rebuilt — " + (N == 1 ? "its leader ends" : "their leaders end") + " on the new one";
                        if (Kind == "canttell") return t + " could not be judged";
                        if (Kind == "wireorphan") return WireWords();
                        return t + " " + (Says ?? Kind) + (string.IsNullOrEmpty(Truth) ? "" : " — " + Truth);
                    }
                    private string WireWords() { return N + " group line" + (N == 1 ? "" : "s") + " with no tag of " + (N == 1 ? "its" : "their") + " own"; }
                    public string Sentence(string file) { string t = N + " tag" + (N == 1 ? "" : "s");
                        if (Kind == "unit") return t + " print " + (Says ?? "a quantity") + "; the project counts in " + (Truth ?? "its unit") + " (" + file + ").";
                        if (Kind == "miscount") return t + (N == 1 ? " says " : " say ") + (Says ?? "one count") + "; " + (Truth ?? "another is there") + " (" + file + ").";
                        if (Kind == "mismatch") return t + (N == 1 ? " says " : " say ") + (Says ?? "one item") + " and " + (N == 1 ? "sits" : "sit") + " on " + (Truth ?? "another") + " (" + file + ").";
                        if (Kind == "orphan") return t + (N == 1 ? " points" : " point") + " at nothing — " + (Says ?? "the tag") + " (" + file + ").";
                        if (Kind == "relink") return t + (N == 1 ? " names a plant" : " name plants") + " that " + (N == 1 ? "was" : "were") + " rebuilt; " + (N == 1 ? "its leader ends" : "their leaders end") + " on a plant of the same item (" + file + ").";
                        if (Kind == "canttell") return t + " could not be judged (" + file + ").";
                        if (Kind == "wireorphan") return WireWords() + " — each still runs through its plants, which are tagged one by one or not at all (" + file + ").";
                        if (Kind == "replaced") return t + (N == 1 ? " says " : " say ") + (Says ?? "the old item") + "; the plant under " + (N == 1 ? "it" : "them") + " was changed to " + (Truth ?? "another item").Replace("sits on ", "") + " (" + file + ").";
                        return t + " " + (Says ?? Kind) + (string.IsNullOrEmpty(Truth) ? "" : " — " + Truth) + " (" + file + ").";
                    }
                }
            // The schedule: one sync line, the filter, and an explicit refresh
            public class SchedOption { public string Text { get; set; } public System.Windows.Media.ImageSource Thumb { get; set; } }
            // One drawing's schedule of the current project, ordered and grouped as the saved setting.
            private class BuiltSchedule { public System.Collections.Generic.List<LandscapeSuite.Core.CountRow> CountRef; public string Order; public LandscapeSuite.Core.ScheduleBuilder.Casing Case; public LandscapeSuite.Core.ScheduleBuilder.Schedule Sched; }
            // One change since the last take: its head, value and quantity, whether it came, and its row.
            private sealed class SinceRaw { public string Head, Value, Qty; public bool Came; public SchedRowVM Row; }
        internal class PaneState { public string Q = ""; public string Chip = ""; public readonly System.Collections.Generic.HashSet<string> Folded = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase); }
        internal class PaneBand { public string Name; public string Tally; public bool Folded; }
        internal class ReaderSection { public string Text { get; set; } public string Tally { get; set; } public string Chevron { get; set; } }
        internal class ReaderChip { public string Label { get; set; } public string Value { get; set; } }
        internal class ReaderItem { public string Name { get; set; } public string Code { get; set; } public string Qty { get; set; } public string Delta { get; set; } public System.Windows.Visibility DeltaVis { get; set; } public System.Windows.Media.Brush DeltaBrush { get; set; } public System.Windows.Media.Brush Stripe { get; set; } public System.Windows.Media.ImageSource Photo { get; set; } public System.Windows.Media.ImageSource Symbol { get; set; } public System.Collections.Generic.List<ReaderChip> Chips { get; set; } public ReaderItem() { Chips = new System.Collections.Generic.List<ReaderChip>(); } }
        // The two row templates key off their content type; the selector picks one.
        internal class ReaderTemplates : System.Windows.Controls.DataTemplateSelector {
                public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container) { System.Windows.FrameworkElement fe = container as System.Windows.FrameworkElement; return fe == null ? null : fe.TryFindResource(item is ReaderSection ? "ReaderSectionTpl" : (object)"ReaderItemTpl") as System.Windows.DataTemplate; }
            }
        private sealed partial class StatusSink {
                private readonly SuitePalette _p;
                private string _last = "";
                public StatusSink(SuitePalette p) { _p = p; }
            }
    }
}
