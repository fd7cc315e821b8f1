using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The one code a plant is to wear instead of the one the rule gives it.
    /// Empty is the rule's word, which is a whole mode: set answers "is
    /// it chosen", not "does it agree with the rule".
    /// </summary>
    public partial class CodeOverrideWindow : Window
    {
        public Func<string, string> TakenBy;  // the code → the plant holding it

        private readonly string _name;
        private readonly string _auto;
        private bool _override;

        public string Override { get; private set; }   // "" is the rule's word

        // The tags of this plant in the open drawing, counted once by the
        // caller. -1 is not knowable; 0 is a count like any.
        public int TagCount = -1;

        // True until the window has loaded; Sync waits for it.
        private bool _loading = true;

        /// <summary>
        /// Empty or whitespace overrides, and null names or codes, are taken as following the rule,
        /// so Override, _name and _auto are never null.
        /// </summary>
        public CodeOverrideWindow(string plantName, string autoCode, string currentOverride)
        {
            InitializeComponent();
            _name = plantName ?? "";
            _auto = autoCode ?? "";

            HeaderText.Text = plantName;
            AutoText.Text = "The rule gives " + autoCode;
            // Owned by the AutoCAD main window, so it cannot fall behind the drawing.
            try
            {
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }

            // Whitespace alone counts as no override, so a blank stored code opens in Follow the
            // Rule.
            bool ov = !string.IsNullOrWhiteSpace(currentOverride);
            _override = ov;
            Override = ov ? currentOverride : "";
            // While following the rule the box shows the rule's code, so picking Override starts
            // editing from it.
            CodeBox.Text = ov ? currentOverride : autoCode;

            SegHost.Child = Hn.Seg(this, new[] { "Follow the Rule", "Override" },
                ov ? 1 : 0, (int i) => Mode_Picked(i));

            // Sync waits for Loaded because setting CodeBox.Text above has already fired
            // Code_Changed.
            Loaded += (s, e) =>
            {
                _loading = false;
                Sync();
                if (_override) { CodeBox.Focus(); CodeBox.SelectAll(); }
            };
            // Sizes TakenText to two lines of the longest message form, so the window keeps its
            // height as messages change.
            NeverGrow.Hold(this, () => NeverGrow.Text(TakenText, 2,
                "GR-000 is taken by " + plantName + ". Type another code, or Follow the Rule."));
            GuardTheClose();
        }

        // ---- the mode --------------------------------------------------------

        private void Mode_Picked(int i)
        {
            // Segment index 1 is Override, matching the order passed to Hn.Seg.
            _override = i == 1;
            if (_override) { CodeBox.Focus(); CodeBox.SelectAll(); }
            Sync();
        }

        // Setting the text in the constructor fires this before the window
        // has loaded; the loaded handler syncs then.
        private void Code_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_loading) Sync();
        }

        // ---- everything the two choices decide -------------------------------

        private void Sync()
        {
            CodeBox.IsEnabled = _override;
            CodeBox.Opacity = _override ? 1.0 : 0.5;

            string code = "";
            bool ok = true;
            string msg;
            string brushKey;

            if (_override)
            {
                // The code is trimmed, so "  GR-12 " is checked and saved as "GR-12".
                code = (CodeBox.Text ?? "").Trim();
                if (code.Length == 0)
                {
                    ok = false;
                    msg = "Type a code, or choose Follow the Rule.";
                    brushKey = "HnAmber";
                }
                else
                {
                    string holder = null;
                    // A missing lookup or one that throws leaves the code counted as free; it
                    // never blocks Save.
                    try { holder = TakenBy?.Invoke(code); } catch { holder = null; }
                    if (!string.IsNullOrEmpty(holder))
                    {
                        ok = false;
                        msg = code + " is taken by " + holder + ". Type another code, or Follow the Rule.";
                        brushKey = "HnAmber";
                    }
                    else if (string.Equals(code, _auto, System.StringComparison.OrdinalIgnoreCase))
                    {
                        msg = code + " is the rule's own code — Follow the Rule says the same.";
                        brushKey = "HnInk3";
                    }
                    else
                    {
                        msg = "✓ " + code + " is free.";
                        brushKey = "HnInk3";
                    }
                }
            }
            else
            {
                // Following the rule is always valid, whatever the box holds.
                code = _auto;
                msg = "The code follows the rule: " + _auto + ".";
                brushKey = "HnInk3";
            }

            TakenText.Text = msg;
            TakenText.Foreground = Hn.Br(this, brushKey);
            // Save is disabled only for an empty or taken override; SaveCode checks the same flag.
            SaveBtn.IsEnabled = ok;
            FootDot.Fill = Hn.Br(this, ok ? "HnOk" : "HnAmber");

            var t = Hn.Table(this, 90d);
            // Positive counts are given with the plural, 0 says nothing will change, and -1 gives
            // no number.
            string count = TagCount > 0
                ? "Re-codes the " + TagCount + " tag" + (TagCount == 1 ? "" : "s")
                    + " of " + _name + " in this drawing"
                : TagCount == 0
                    ? "No tag of " + _name + " in this drawing to re-code"
                    : "Re-codes the tags of " + _name + " in this drawing";
            Hn.Row(this, t, "Save Also",
                count + "; the schedule follows.");
            AlsoHost.Child = t;
        }

        // ---- save / close ----------------------------------------------------

        private void Save_Click(object sender, RoutedEventArgs e) => SaveCode();

        /// <summary>Used with the mouse and, guarded, the close button.</summary>
        private bool SaveCode()
        {
            // A close-guard save of an empty or taken code is refused here, and the close stays
            // pending.
            if (!SaveBtn.IsEnabled) return false;
            // Override changes only on save, so the close guard sees no change after a save.
            Override = Chosen();
            Hn.EndDialog(this, true);
            return true;
        }

        private string Chosen()
        {
            // Following the rule saves "", whatever is typed in the box.
            if (!_override) return "";           // Follow the Rule
            return (CodeBox.Text ?? "").Trim();
        }

        /// <summary>
        /// Closing with an unsaved change asks first.
        /// One mode and one code, so it is one change.
        /// </summary>
        private void GuardTheClose()
        {
            Hn.GuardClose(this,
                string.IsNullOrWhiteSpace(_name) ? "The Schedule Code" : _name.Trim(),
                () => !string.Equals(Chosen(), (Override ?? "").Trim(), StringComparison.Ordinal)
                    ? (IList<string>)new[] { "Code" }
                    : new string[0],
                () => SaveCode(), null).Glow(() => new FrameworkElement[] { CodeBox, SegHost });
        }

        // ---- the tags of this plant ------------------------------------------

        /// <summary>
        /// The callouts in the drawing's layouts whose first XData string is
        /// this item's id. -1 is not knowable (no id, a refused read, or a
        /// fault); 0 is a count like any.
        /// </summary>
        public static int CountTagsOf(string itemId)
        {
            // With no id, nothing can match, so the count is not knowable rather than 0.
            if (string.IsNullOrEmpty(itemId)) return -1;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no open drawing there are no tags, so the count is 0 rather than -1.
                if (doc == null) return 0;
                // When CursorRead.Free is false the drawing is not read and the count is -1.
                if (!CursorRead.Free(doc)) return -1;
                int n = 0;
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        var rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Layout records cover model space and every paper space; block
                        // definitions are skipped, so tags nested inside blocks are not counted.
                        if (!rec.IsLayout) continue;   // model space and paper space both
                        foreach (ObjectId oid in rec)
                        {
                            // The class is checked from the ObjectId before opening, so other
                            // entities are never opened.
                            if (!oid.ObjectClass.DxfName.Equals(
                                "MULTILEADER",
                                StringComparison.OrdinalIgnoreCase)) continue;
                            var ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            var rb = ent.GetXDataForApplication("LS_CALLOUT");
                            if (rb == null) continue;
                            bool id_ok = false;
                            // The first string of the tag's own XData is the item id.
                            foreach (TypedValue tv in rb)
                            {
                                // Only the first ASCII string in the XData is compared; later
                                // strings never match.
                                if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
                                id_ok = string.Equals(tv.Value as string, itemId, StringComparison.Ordinal);
                                break;
                            }
                            if (id_ok) n++;
                        }
                    }
                    // The transaction only reads; committing ends it normally instead of aborting.
                    tr.Commit();
                }
                return n;
            }
            catch (Exception ex) { Fault.Note("CodeOverrideWindow.CountTagsOf", ex); return -1; }
        }
    }
}
