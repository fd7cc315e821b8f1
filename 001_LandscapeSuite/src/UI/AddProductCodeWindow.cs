using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // Add a Product Code — the window where one more code is written onto a fitting's card:
    // its code, the light it makes, its body and its own files, with a picture of its beam.
    //
    // It writes nothing to the drawing or to the database. Add hands the code to the
    // store it was given, and closing with an edit on screen is held.
    public partial class AddProductCodeWindow : Window
    {
        // The code as it was opened. Hn.GuardClose compares the edit against this, so
        // closing it with an edit on screen is held.
        private readonly LandscapeSuite.Data.LightVariant _live;
        private readonly LandscapeSuite.Data.LightVariant _edit;
        private readonly List<LandscapeSuite.Data.LightVariant> _siblings;
        private readonly Action<LandscapeSuite.Data.LightVariant> _store;
        private readonly string _shelf, _type, _familySheet;
        private bool _dirty;

        // The beam angle the .ldt named, there for a code with none of its own.
        private double _ldtDeg;

        // True once Add has stored the code.
        public bool Stored { get; private set; }

        public AddProductCodeWindow(LandscapeSuite.Data.LightVariant article,
            string fittingName, string shelf, string type,
            List<LandscapeSuite.Data.LightVariant> siblings,
            Action<LandscapeSuite.Data.LightVariant> store, string familySheet = null)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            _live = article ?? new LandscapeSuite.Data.LightVariant();
            // Every edit goes to the copy. The live card only changes in AddCode, after the code
            // is stored.
            _edit = Copy(_live);
            _siblings = siblings ?? new List<LandscapeSuite.Data.LightVariant>();
            _store = store;
            _shelf = shelf ?? ""; _type = type ?? ""; _familySheet = familySheet ?? "";
            Title = "Add a Product Code" +
                (string.IsNullOrWhiteSpace(fittingName) ? "" : "  ·  " + fittingName.Trim());
            try
            {
                // The AutoCAD main window becomes the owner, so the dialog centres on it and stays
                // above it. Outside AutoCAD this throws, and the window opens without an owner.
                new WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }

            // The form is built on Loaded, not here, so the resources B looks up can be found once
            // the window is in its tree.
            Loaded += delegate { Build(); };
            // Closing with unsaved fields is held. The save path given to the guard is AddCode, so
            // saving on close goes through the same checks as Add.
            Hn.GuardClose(this, "This Code",
                delegate { return Unsaved(); }, delegate { return AddCode(); }, null);
        }

        // A code's value as a fresh card. The id, block and sort are carried over.
        internal static LandscapeSuite.Data.LightVariant Copy(LandscapeSuite.Data.LightVariant a)
        {
            return new LandscapeSuite.Data.LightVariant
            {
                Id = a.Id, BlockId = a.BlockId, Code = a.Code, Label = a.Label,
                Wattage = a.Wattage, Lumen = a.Lumen, Cct = a.Cct, Cri = a.Cri,
                Beam = a.Beam, Ip = a.Ip, Ik = a.Ik, Dims = a.Dims,
                Materials = a.Materials, Finish = a.Finish, Mounting = a.Mounting,
                Notes = a.Notes, CadUrl = a.CadUrl, DatasheetUrl = a.DatasheetUrl,
                IesUrl = a.IesUrl, SourceUrl = a.SourceUrl, PageUrl = a.PageUrl, Sort = a.Sort
            };
        }

        private Brush B(string key) { return (Brush)FindResource(key); }

        private void Say(string s, bool bad)
        {
            if (FootLine != null) FootLine.Text = s ?? "";
            // The dot turns amber on a refusal or an error, and shows the ok colour otherwise.
            if (StateDot != null) StateDot.Fill = B(bad ? "HnAmber" : "HnOk");
        }

        private void SayFoot() { Say(LightCardLaw.AddFoot(_edit.Code), false); }

        // --- the beam picture, redrawn from what is in the boxes now -----------------
        private void Picture()
        {
            PicHost.Children.Clear();
            PicHost.Children.Add(new TextBlock
            {
                Text = "Its beam, from what you type", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk")
            });
            PicHost.Children.Add(new TextBlock
            {
                Text = "Beam and Colour Temperature redraw it", FontSize = 11,
                Foreground = B("HnInk3"), Margin = new Thickness(0, 0, 0, 6)
            });
            LightCardLaw.Scene scene = LightCardLaw.SceneOf(_shelf, _type);
            // Linear fittings are drawn as a line and read their wattage and lumen in the units
            // LightCardLaw gives for linear.
            bool linear = scene == LightCardLaw.Scene.Linear;
            double deg = LightCardLaw.BeamToDraw(_edit.Beam, scene);
            PicHost.Children.Add(LightBeamPic.Canvas(this, scene, deg, _edit.Cct, _edit.Lumen,
                linear, 298, 300));

            // When the typed beam and the .ldt angle differ, the note turns amber and shows both
            // values.
            bool differs = LightCardLaw.BeamDiffers(_edit.Beam, _ldtDeg);
            PicHost.Children.Add(new TextBlock
            {
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                Foreground = B(differs ? "HnAmber" : "HnInk3"),
                Text = differs
                    ? "The .ldt gives " + _ldtDeg.ToString("0.#", CultureInfo.InvariantCulture)
                      + "°; the typed " + LightCardLaw.First(_edit.Beam) + "° differs."
                    : "The .ldt, when you add it, gives the beam angle; a typed angle that differs is marked amber."
            });
        }

        // --- the form -----------------------------------------------------------------
        private void Build()
        {
            Host.Children.Clear();
            Picture();

            // The code.
            Grid id = Hn.Table(this, 130);
            TextBox code = Field(delegate(string v) { _edit.Code = v; }, _edit.Code, false);
            code.FontFamily = new FontFamily("Consolas"); code.Width = 150;
            code.HorizontalAlignment = HorizontalAlignment.Left;
            Hn.RowCell(this, id, "Product Code", code);
            Hn.RowCell(this, id, "Description", Field(delegate(string v) { _edit.Label = v; }, _edit.Label, false));
            Host.Children.Add(Hn.Group(this, "The Product Code", "one row in Products", null, id, false));

            // The light it makes
            bool linear = LightCardLaw.SceneOf(_shelf, _type) == LightCardLaw.Scene.Linear;
            Grid light = Hn.Table(this, 130);
            Hn.RowCell(this, light, "Wattage", WithUnit(Field(delegate(string v) { _edit.Wattage = v; }, _edit.Wattage, true),
                LightCardLaw.WattUnit(linear)));
            Hn.RowCell(this, light, "Lumen", WithUnit(Field(delegate(string v) { _edit.Lumen = v; }, _edit.Lumen, true),
                LightCardLaw.LumenUnit(linear)));
            Hn.RowCell(this, light, "Colour Temperature", WithUnit(Field(delegate(string v) { _edit.Cct = v; Picture(); }, _edit.Cct, true), "K"));
            Hn.RowCell(this, light, "Beam", WithUnit(Field(delegate(string v) { _edit.Beam = v; Picture(); }, _edit.Beam, true), "°"));
            Host.Children.Add(Hn.Group(this, "The Light It Makes", null, null, light, false));

            // The body it comes in
            Grid body = Hn.Table(this, 130);
            ComboBox ip = new ComboBox { IsEditable = true, Height = 22, FontSize = 11.5 };
            foreach (string v in new[] { "IP20", "IP44", "IP54", "IP65", "IP66", "IP67", "IP68" }) ip.Items.Add(v);
            ip.Text = _edit.Ip ?? "";
            // A pick from the list is taken at once. Typed text is only taken when focus leaves,
            // and only when it differs from the stored value, so an unchanged box does not mark
            // the form dirty.
            ip.SelectionChanged += delegate { if (ip.SelectedItem != null) { _edit.Ip = ip.SelectedItem as string; _dirty = true; Picture(); } };
            ip.LostKeyboardFocus += delegate { if ((ip.Text ?? "") != (_edit.Ip ?? "")) { _edit.Ip = ip.Text; _dirty = true; Picture(); } };
            Hn.RowCell(this, body, "IP", ip);
            Hn.RowCell(this, body, "Finish", Field(delegate(string v) { _edit.Finish = v; }, _edit.Finish, false));
            Host.Children.Add(Hn.Group(this, "The Body", null, null, body, false));

            // This code's own files
            Grid files = Hn.Table(this, 130);
            FileRow(files, "Data Sheet", delegate { return _edit.DatasheetUrl; },
                delegate(string v) { _edit.DatasheetUrl = v; }, "Data sheets (*.pdf)|*.pdf|Every file|*.*",
                _familySheet);
            // Picking a photometric file also re-reads its beam angle, which Picture compares with
            // the typed beam.
            FileRow(files, "Photometric (.ldt)", delegate { return _edit.IesUrl; },
                delegate(string v) { _edit.IesUrl = v; _ldtDeg = LdtBeam.FromFile(v); }, "Photometric files (*.ldt;*.ies)|*.ldt;*.ies|Every file|*.*",
                null);
            Host.Children.Add(Hn.Group(this, "This Code's Files", "its own, not the family's", null, files, false));

            // Once an edit exists, a rebuild keeps the message already in the foot instead of
            // resetting it.
            if (!_dirty) SayFoot();
        }

        // A number box, or a word box. The edit is kept at once and the foot follows it.
        private TextBox Field(Action<string> set, string value, bool number)
        {
            TextBox box = Hn.Box(this, value, delegate(string t) { set(t); _dirty = true; SayFoot(); });
            if (number) { Hn.Number(box); box.Width = 56; }
            return box;
        }

        // A box with the unit it is read in beside it.
        private UIElement WithUnit(TextBox box, string unit)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { box, new TextBlock { Text = unit, FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center } }
            };
        }

        // A file path, its Open and its Browse. The path shows its file name, and the
        // family's sheet where this code has none of its own. The family's sheet is
        // never written from here.
        private void FileRow(Grid g, string label, Func<string> get, Action<string> set,
            string filter, string family)
        {
            DockPanel f = new DockPanel();

            // The Open and Browse buttons dock to the right; the path takes the width
            // that is left and is cut with an ellipsis when the window is narrow.
            Button open = Hn.RowAct(this, "↗", "Open it.", (get() ?? "").Trim().Length == 0
                ? "Nothing of its own here yet." : null,
                delegate {
                    string p = (get() ?? "").Trim();
                    // Open falls back to the family's sheet when this code has none of its own.
                    // The family path is only read, never set.
                    if (p.Length == 0) p = (family ?? "").Trim();
                    if (p.Length == 0) { Say("There is no " + label.ToLowerInvariant() + " on this code yet.", true); return; }
                    try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); }
                    catch (Exception ex) { Fault.Note("AddProductCodeWindow — a file did not open", ex); Say("Could not open it: " + ex.Message, true); }
                });
            Button browse = Hn.BtnSmall(this, "Browse…", delegate
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { Filter = filter, Title = label };
                if (dlg.ShowDialog(this) != true) return;
                set(dlg.FileName); _dirty = true;
                // The form is rebuilt because each row's name is drawn once, when the row is made.
                // The rebuild clears the foot, so it is written again after.
                Build();  // the row shows the file's name, so the form is redone
                SayFoot();
            });
            browse.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(open, Dock.Right);
            DockPanel.SetDock(browse, Dock.Right);
            f.Children.Add(open); f.Children.Add(browse);

            string typed = (get() ?? "").Trim();
            string shown;
            // Path.GetFileName throws on a path with bad characters. In that case the raw text is
            // shown instead.
            try { shown = typed.Length > 0 ? Path.GetFileName(typed) : (string.IsNullOrEmpty(family) ? "—" : Path.GetFileName(family)); }
            catch { shown = typed.Length > 0 ? typed : (family ?? "—"); }

            TextBlock path = new TextBlock
            {
                Text = shown, FontSize = 11.5,
                Foreground = typed.Length > 0 ? B("HnInk") : B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = typed.Length > 0 ? typed : family
            };
            StackPanel strip = new StackPanel { Orientation = Orientation.Horizontal };
            strip.Children.Add(path);
            if (typed.Length == 0 && !string.IsNullOrEmpty(family))
                strip.Children.Add(new TextBlock
                {
                    Text = "the family's", FontSize = 10.5, Foreground = B("HnInk3"),
                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                });
            f.Children.Add(strip);
            Hn.RowCell(this, g, label, f);
        }

        private void Add_Click(object sender, RoutedEventArgs e) { AddCode(); }

        // True once the code is stored. An empty code, a code the fitting already has,
        // or a field that still reads as a menu is refused. The stored copy keeps the
        // card's block, and gets an id and a place at the end where it has none.
        internal bool AddCode()
        {
            string code = (_edit.Code ?? "").Trim();
            if (code.Length == 0) { Say("Give it its Product Code — that is what a tag and a schedule point at.", true); return false; }
            // A duplicate is a sibling whose trimmed code matches this one, ignoring case, so
            // "ab-1" and "AB-1 " count as the same code. Null siblings are skipped.
            if (_siblings.Exists(delegate(LandscapeSuite.Data.LightVariant s)
                {
                    return s != null && string.Equals((s.Code ?? "").Trim(), code, StringComparison.OrdinalIgnoreCase);
                }))
            { Say("This fitting already has code " + code + " — a code has to be one thing.", true); return false; }
            string slotName, menuText;
            if (LibraryCardWindow.FindMenuCell(_edit, out slotName, out menuText))
            { Say(slotName + " reads \"" + menuText + "\" — that is a menu, not a value. Leave one value; each choice is its own code.", true); return false; }

            // The trimmed code is written back so the stored copy and the live card never keep
            // stray spaces around it.
            _edit.Code = code;
            LandscapeSuite.Data.LightVariant stored = Copy(_edit);
            // The block is taken from the card as it was opened, not from the edit, so the stored
            // code stays on the fitting it came from.
            stored.BlockId = _live.BlockId;
            if (string.IsNullOrEmpty(stored.Id)) stored.Id = Guid.NewGuid().ToString();
            // A code with no place goes after every sibling: with three siblings it gets Sort 4. A
            // Sort already above zero is kept as it is.
            if (stored.Sort <= 0) stored.Sort = _siblings.Count + 1;

            // With no store given, the code is still checked, copied back and the dialog ends with
            // true, but Stored stays false.
            if (_store != null)
            {
                // Stored is set only after the store returns. A throw leaves the window open with
                // the reason in the foot, and AddCode returns false.
                try { _store(stored); Stored = true; }
                catch (Exception ex) { Fault.Note("AddProductCodeWindow — the code was not stored", ex); Say("Not added — " + ex.Message, true); return false; }
            }

            // Only the fields this form edits are copied back onto the live card, together with
            // id, block and sort. Once the edit and the live card match, GuardClose sees nothing
            // unsaved.
            _live.Id = stored.Id; _live.BlockId = stored.BlockId; _live.Sort = stored.Sort;
            _live.Code = stored.Code; _live.Label = stored.Label; _live.Wattage = stored.Wattage;
            _live.Lumen = stored.Lumen; _live.Cct = stored.Cct; _live.Beam = stored.Beam;
            _live.Ip = stored.Ip; _live.Finish = stored.Finish;
            _live.DatasheetUrl = stored.DatasheetUrl; _live.IesUrl = stored.IesUrl;
            // The flag is cleared before the dialog ends, so the close guard does not ask about an
            // edit that is already stored.
            _dirty = false;
            Hn.EndDialog(this, true);
            return true;
        }

        // Fills the boxes as if typed and redraws the form.
        internal void Type(string code, string watt, string lumen, string cct, string beam, string ip)
        {
            // Sets the fields directly, without going through the boxes, then rebuilds so the
            // boxes show them.
            _edit.Code = code; _edit.Wattage = watt; _edit.Lumen = lumen; _edit.Cct = cct;
            _edit.Beam = beam; _edit.Ip = ip; _dirty = true;
            Build();
            SayFoot();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }

        // --- Hn.GuardClose ------------------------------------------------------------
        private List<string> Unsaved()
        {
            List<string> u = new List<string>();
            // With no edit made, nothing is reported, even if the copy and the live card differ in
            // ways the form cannot reach.
            if (!_dirty) return u;
            Action<string, string, string> c = new Action<string, string, string>(delegate(string label, string a, string b)
            {
                // Fields are compared trimmed and case-sensitive, with null read as empty, so
                // changing only the case of a value still counts as an edit.
                if (!string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal)) u.Add(label);
            });
            c("Product Code", _live.Code, _edit.Code);
            c("Description", _live.Label, _edit.Label);
            c("Wattage", _live.Wattage, _edit.Wattage);
            c("Lumen", _live.Lumen, _edit.Lumen);
            c("Colour Temperature", _live.Cct, _edit.Cct);
            c("Beam", _live.Beam, _edit.Beam);
            c("IP", _live.Ip, _edit.Ip);
            c("Finish", _live.Finish, _edit.Finish);
            c("Data Sheet", _live.DatasheetUrl, _edit.DatasheetUrl);
            c("Photometric (.ldt)", _live.IesUrl, _edit.IesUrl);
            return u;
        }
    }
}
