/*
 * Builds the Numbers page: doors to the number, title and issue-name rule windows, the per-drawing
 * [area] codes, the category code table, and the state behind the pattern part boxes. Code edits
 * write straight into _ctx.Nm and _ctx.Cats and call Soft, which updates the painted texts in
 * place through _ui without a full render. Sig and SigParts reduce the convention to strings; the
 * constructor and SaveNumbers keep them as baselines, and Dirty and ChangedParts compare against
 * them. SaveNumbers re-reads the stored convention, adds this page's drawing codes, saves, then
 * renames the tabs that still lack their numbers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // Page 3 — The Numbers: the doors to the number, title and issue-name rules, the drawing
    // codes and the category codes. Save writes the convention into the project and renames
    // the tabs that do not carry their number yet.
    public partial class SetUpTheSetWindow
    {
        /// <summary>
        /// The most parts one pattern may hold. WhyNotAdd refuses past this, and the + box says
        /// why.
        /// </summary>
        internal const int MaxParts = 20;

        /// <summary>
        /// Set in Load when the project has not saved a convention yet: true when an office
        /// standard exists. It picks the footer's wording and the name MarkCopied records on the
        /// first save.
        /// </summary>
        private bool _fromOffice;
        /// <summary>
        /// Sig as it was at open or at the last save. Dirty compares against it and reports clean
        /// while it is null.
        /// </summary>
        private string _sigSaved;
        /// <summary>
        /// SigParts taken at the same moment as _sigSaved, so ChangedParts can name which part
        /// differs.
        /// </summary>
        private Dictionary<string, string> _partsSaved;
        /// <summary>
        /// The pattern list whose menu is open, compared by reference; null when no menu is open.
        /// </summary>
        private List<SheetSet.Seg> _selL;
        /// <summary>
        /// Index of the open part within _selL; -1 means the menu was opened from the + box.
        /// </summary>
        private int _selI = -1;
        /// <summary>
        /// The latest full revision letter read in Load, or empty. Soft uses it for the revision
        /// sample when Letters is "set".
        /// </summary>
        private string _lastRev = "";

        /// <summary>
        /// Both properties read through _ctx each time, so when SaveNumbers replaces _ctx.Nm the
        /// page sees the new naming at once.
        /// </summary>
        private SheetSet.Naming _nm { get { return _ctx.Nm; } }
        private SheetSet.Cats _sc { get { return _ctx.Cats; } }

        /// <summary>
        /// Each painted segment's text and box, filled by PartBox and SepBox, so Soft and BoxOf can
        /// reach them without rebuilding the page.
        /// </summary>
        private readonly Dictionary<SheetSet.Seg, PartUi> _ui = new Dictionary<SheetSet.Seg, PartUi>();
        /// <summary>
        /// The + box of each pattern list, so PressAdd can open its menu after a render.
        /// </summary>
        private readonly Dictionary<List<SheetSet.Seg>, FrameworkElement> _adds = new Dictionary<List<SheetSet.Seg>, FrameworkElement>();
        /// <summary>
        /// The project's drawings, loaded by Load and ReloadSheets and read by several pages.
        /// </summary>
        private List<ProjectDrawing> _dwgs = new List<ProjectDrawing>();

        private void RenderNumbers()
        {
            // The maps are cleared first so no entry points at a box from an earlier render.
            _ui.Clear(); _adds.Clear();
            LeftHost.Children.Add(NumbersDoors());
            LeftHost.Children.Add(DrawingCodes());
            RenderCodes();
        }

        // The three doors on one band: number, title, issue name. Each opens its own window, and
        // this page renders again when it reports a change.
        private UIElement NumbersDoors()
        {
            WrapPanel doors = new WrapPanel { Margin = new Thickness(2, 2, 2, 10) };
            // Called by a rule window when it reports a change. It re-renders only while this
            // window is loaded, and any error from that is swallowed.
            Action after = () => { try { if (IsLoaded) Render(); } catch { } };
            var items = new[] {
                Tuple.Create("The Number ▸", (Action)(() => NumbersRulesWindow.Open(_p, "number", after))),
                Tuple.Create("The Title ▸",  (Action)(() => NumbersRulesWindow.Open(_p, "title", after))),
                Tuple.Create("The Issue's Name ▸", (Action)(() => NumbersRulesWindow.Open(_p, "name", after)))
            };
            for (int i = 0; i < items.Length; i++)
            {
                // A dot separator goes between the doors, not before the first one.
                if (i > 0) doors.Children.Add(new TextBlock { Text = "  ·  ", VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk3") });
                var it = items[i];
                var b = Hn.BtnSmall(this, it.Item1, it.Item2);
                doors.Children.Add(b);
            }
            return doors;
        }

        // What each drawing prints for [area], one row per drawing. Empty prints the file name.
        private UIElement DrawingCodes()
        {
            StackPanel body = new StackPanel();
            if (_dwgs.Count == 0)
                body.Children.Add(new TextBlock { Text = "No drawings in the project yet · add them in Drawings", FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8, 6, 8, 6) });
            foreach (ProjectDrawing d in _dwgs)
            {
                ProjectDrawing dd = d;
                DockPanel row = new DockPanel { Height = 26, LastChildFill = true, Margin = new Thickness(6, 0, 6, 0) };
                string cur;
                // A drawing with no code gets an empty cell with a KM1 hint. A null path is stored
                // under the empty key.
                _nm.DwgCodes.TryGetValue(dd.Path ?? "", out cur);
                TextBox code = Cell(cur ?? "", 70);
                code.HorizontalContentAlignment = HorizontalAlignment.Left;
                if (string.IsNullOrEmpty(cur)) Hn.Placeholder(this, code, "KM1");
                // Every keystroke stores the trimmed text under the drawing's path and refreshes
                // the previews; nothing is saved until Save.
                code.TextChanged += (o, e) => { _nm.DwgCodes[dd.Path ?? ""] = Hn.RealText(code).Trim(); Soft(); };
                DockPanel.SetDock(code, Dock.Right);
                row.Children.Add(code);
                TextBlock file = Mono(dd.FileName, "HnInk2");
                file.Margin = new Thickness(0, 0, 8, 0);
                file.ToolTip = dd.Path;
                file.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(file);
                body.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            return Hn.Group(this, "Drawing Codes", "what [area] prints · empty prints the file name", null, body);
        }

        // Take an office's convention: its patterns, its stage codes when it has any, and its
        // category codes and plan names.
        private void TakeOffice(SheetSet.OfficeStd o)
        {
            // The office's naming is turned into JSON and parsed back into a Naming n, then fields
            // are taken from n one by one. Drawing codes and the saved state are not taken from
            // it.
            SheetSet.Naming n = SheetSet.NamingFrom(Json.Parse(SheetSet.NamingJson(o.Nm, false)));
            _nm.Title = n.Title; _nm.Words = n.Words; _nm.Match = n.Match;
            _nm.MatchMm = n.MatchMm; _nm.MineOut = n.MineOut; _nm.RevStyle = n.RevStyle;
            // Stage codes are taken only when the office has some; an office without them leaves
            // the project's codes in place.
            if (n.StageCodes.Count > 0) _nm.StageCodes = n.StageCodes;
            _nm.IssuePattern = n.IssuePattern; _nm.IssueFirstCon = n.IssueFirstCon; _nm.IssueStatus = n.IssueStatus;
            // An empty title pattern falls back to SheetSet.DefaultWords().
            if (_nm.Words.Count == 0) _nm.Words = SheetSet.DefaultWords();
            foreach (string[] cc in o.Cats)
            {
                // Each row holds a category, its code and, when present, a plan name. An empty
                // code or plan leaves the project's value as it was.
                if (!string.IsNullOrEmpty(cc[1])) _sc.Codes[cc[0]] = cc[1];
                if (cc.Length > 2 && !string.IsNullOrEmpty(cc[2])) _sc.Plans[cc[0]] = cc[2];
            }
        }

        // The project's category codes and plan names; the project's own rows are what print.
        private void RenderCodes()
        {
            StackPanel body = new StackPanel();
            Grid head = new Grid { Height = 22, Background = Hn.Br(this, "HnHeader") };
            // Column widths are 112, 46 and star, and the header and the rows share them.
            foreach (double w in new[] { 112.0, 46, 0 }) head.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
            string[] hd = new[] { "Category", "Code", "Plan Name" };
            for (int i = 0; i < 3; i++)
            {
                TextBlock h = Dim(hd[i], 0); h.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(h, i); head.Children.Add(h);
            }
            body.Children.Add(head);
            foreach (string cc in _sc.All())
            {
                string c = cc;                               // the closures' own copy
                Grid row = new Grid { MinHeight = 24 };
                foreach (double w in new[] { 112.0, 46, 0 }) row.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
                // Office categories print in the brighter ink; the project's own categories get
                // the dimmer ink and a tooltip.
                TextBlock name = new TextBlock { Text = cc, FontSize = 11,
                    Foreground = Hn.Br(this, SheetSet.IsOffice(cc) ? "HnInk" : "HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                // Office categories and the project's own sit in one list.
                if (!SheetSet.IsOffice(c)) name.ToolTip = "This project's own category, beside the office list";
                Grid.SetColumn(name, 0); row.Children.Add(name);
                // Code returns "??" when a category has no code. The cell then starts empty with
                // an amber border.
                TextBox code = Cell(_sc.Code(c) == "??" ? "" : _sc.Code(c), 40);
                code.Margin = new Thickness(2, 1, 2, 1);
                code.HorizontalContentAlignment = HorizontalAlignment.Left;
                if (_sc.Code(c) == "??") { code.BorderBrush = Hn.Br(this, "HnAmber"); code.ToolTip = "No code yet: [CATEGORY] prints ??"; }
                // Typing stores the trimmed text at once and refreshes the previews; Save writes
                // it.
                code.TextChanged += (o, e) => { _sc.Codes[c] = code.Text.Trim(); Soft(); };
                Grid.SetColumn(code, 1); row.Children.Add(code);
                // A missing plan name leaves the cell empty with a hint built from the category;
                // for example, "Walls" gives "WALLS PLAN".
                string p; _sc.Plans.TryGetValue(cc, out p);
                TextBox plan = Cell(p ?? "", 120);
                plan.Width = double.NaN;
                plan.Margin = new Thickness(2, 1, 4, 1);
                plan.HorizontalContentAlignment = HorizontalAlignment.Left;
                Hn.Placeholder(this, plan, cc.ToUpperInvariant() + " PLAN");
                plan.TextChanged += (o, e) => { _sc.Plans[c] = Hn.RealText(plan).Trim(); Soft(); };
                Grid.SetColumn(plan, 2); row.Children.Add(plan);
                body.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            // The header counts every category in the table.
            RightHost.Children.Add(Hn.Group(this, "Category Codes",
                "the office list · " + _sc.All().Count, null, body));
        }

        // The tabs that do not carry their number yet, at most twelve listed; Save renames them
        // through the write gates.
        private UIElement TabsToRename()
        {
            StackPanel c = new StackPanel();
            // SheetSet.TabRenames gives the sheets whose tab does not carry its number yet.
            List<ProjectSheet> all = SheetSet.TabRenames(_ctx.Sheets, _ctx);
            int show = 0;
            foreach (ProjectSheet s in all)
            {
                // Rows stop after twelve; the rest are reported below as a count.
                if (show++ >= 12) break;
                Grid row = new Grid { MinHeight = 20 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TextBlock from = Mono(s.Layout ?? "", "HnInk2"); from.Margin = new Thickness(8, 0, 4, 0);
                TextBlock arrow = Dim("→", 0);
                // Each row shows the tab's current name and the name TabFor would give it.
                TextBlock to = Mono(SheetSet.TabFor(s, _ctx), "HnInk"); to.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetColumn(from, 0); Grid.SetColumn(arrow, 1); Grid.SetColumn(to, 2);
                row.Children.Add(from); row.Children.Add(arrow); row.Children.Add(to);
                c.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            if (all.Count > show)
                c.Children.Add(new TextBlock { Text = "and " + (all.Count - show) + " more", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8, 2, 8, 2) });
            c.Children.Add(new TextBlock
            {
                Text = all.Count == 0 ? "Every tab already carries its number."
                    : "Save renames these tabs to their numbers in their drawings, through the write gates; a drawing held by another seat waits. Ctrl+Z does not take a rename back. Titles are words and stay in the register.",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 6, 8, 6)
            });
            // The group header turns amber while any tab waits to be renamed.
            return Hn.Group(this, "The Tabs", all.Count + " to rename", all.Count > 0 ? "amber" : null, c);
        }

        // A change of the parts is soft: the page shows what the sample sheet would print, nothing
        // is written until Save.
        private void Soft()
        {
            // Every part is printed for the sample sheet, or for SheetSet.StandIn() when the set
            // has no numbered sheet.
            ProjectSheet sample = SampleOrFirst();
            foreach (KeyValuePair<SheetSet.Seg, PartUi> kv in _ui)
            {
                string v = SheetSet.SegText(kv.Key, sample, _ctx);
                // Separators show "·" when empty. Other parts show "?" and turn amber when Bad
                // finds nothing to print.
                if (kv.Value.Sep) kv.Value.Val.Text = v.Length == 0 ? "·" : v;
                else
                {
                    bool bad = Bad(kv.Key, v);
                    kv.Value.Val.Text = v.Length == 0 ? "?" : v;
                    kv.Value.Val.Foreground = bad ? Hn.Br(this, "HnAmber") : Brushes.White;
                    // Only boxes that are not selected get their border recoloured, so the
                    // selected box keeps its highlight.
                    if (!kv.Value.On) kv.Value.Pv.BorderBrush = bad ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge2");
                }
            }
            // Each line is refreshed only if its page built it. Preview also writes into these
            // same text blocks.
            if (_noteTitle != null) FillTitleNote(_noteTitle, Sample(), sample);
            if (_printsMatch != null) _printsMatch.Text = "^ " + SheetSet.MatchTextFor(sample, _ctx);
            if (_printsWords != null) _printsWords.Text = SheetSet.Words(_nm.Words, sample, _ctx);
            // The revision sample is "A" unless Letters is "set" and a latest revision was read;
            // in that case it is that revision's letter.
            if (_printsRev != null) _printsRev.Text = SheetSet.RevText(_nm.Letters != "set" || string.IsNullOrEmpty(_lastRev) ? "A" : _lastRev, _ctx);
            // The footer and the primary button are refreshed only while the Numbers page is
            // showing.
            if (_page == PageNumbers) IdleNumbers();
        }

        // What is on the page, reduced to one string: what Save writes. The dirty check reads it.
        private string Sig()
        {
            // Joins the patterns, revision style, match offset and flag, each category's code and
            // plan, and the drawing and stage codes, separated by '|'. A change to any of these
            // changes the string. An exception leaves whatever was built so far.
            var b = new System.Text.StringBuilder();
            try {
            // Without a context or a naming, the signature is empty.
            if (_ctx == null || _nm == null) return "";
            b.Append(SheetSet.PatternText(_nm.Title)).Append('|').Append(SheetSet.PatternText(_nm.Words)).Append('|')
             .Append(SheetSet.PatternText(_nm.Match)).Append('|').Append(_nm.RevStyle ?? "").Append('|')
             .Append(_nm.MatchMm.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|').Append(_nm.MineOut);
            foreach (string c in _sc.All()) { string p; _sc.Plans.TryGetValue(c, out p); b.Append('|').Append(c).Append('=').Append(_sc.Code(c)).Append('/').Append(p ?? ""); }
            foreach (KeyValuePair<string, string> kv in _nm.DwgCodes) b.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
            foreach (KeyValuePair<string, string> kv in _nm.StageCodes) b.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
            } catch {}
            return b.ToString();
        }
        /// <summary>
        /// Dirty is false until a baseline exists, then true whenever the current signature differs
        /// from it, compared ordinally.
        /// </summary>
        private bool Dirty() { return _sigSaved != null && !string.Equals(Sig(), _sigSaved, StringComparison.Ordinal); }

        // One signature per part, so the close guard can name which parts changed.
        private Dictionary<string, string> SigParts()
        {
            // Uses the same inputs as Sig, split under the names the close guard shows, such as
            // "Drawing Codes". On any failure, the parts built so far are returned.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (_ctx == null || _nm == null) return d;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                d["The Sheet Number"] = SheetSet.PatternText(_nm.Title);
                d["The Title"] = SheetSet.PatternText(_nm.Words);
                d["The Match Line"] = SheetSet.PatternText(_nm.Match) + "|" + _nm.MatchMm.ToString(ci) + "|" + _nm.MineOut.ToString();
                d["The Revision"] = _nm.RevStyle ?? "";
                var sb = new System.Text.StringBuilder();
                foreach (string c in _sc.All()) { string p; _sc.Plans.TryGetValue(c, out p); sb.Append('|').Append(c).Append('=').Append(_sc.Code(c)).Append('/').Append(p ?? ""); }
                // sb is emptied between parts so each part holds only its own codes.
                d["Category Codes"] = sb.ToString(); sb.Length = 0;
                foreach (KeyValuePair<string, string> kv in _nm.DwgCodes) sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
                d["Drawing Codes"] = sb.ToString(); sb.Length = 0;
                foreach (KeyValuePair<string, string> kv in _nm.StageCodes) sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
                d["Stage Codes"] = sb.ToString();
            }
            catch { }
            return d;
        }

        // Which parts changed against the last save or open.
        internal List<string> ChangedParts()
        {
            // Empty when the page is clean. When dirty, it names each part whose signature is new
            // or differs from the saved one.
            List<string> list = new List<string>();
            if (Dirty())
            {
                Dictionary<string, string> now = SigParts();
                if (_partsSaved != null)
                    foreach (KeyValuePair<string, string> kv in now)
                    {
                        string was; if (!_partsSaved.TryGetValue(kv.Key, out was) || !string.Equals(was, kv.Value, StringComparison.Ordinal)) list.Add(kv.Key);
                    }
                if (list.Count == 0) list.Add("The Numbers");          // dirty but no part read changed: never empty
            }
            return list;
        }

        private void IdleNumbers()
        {
            // echo counts sheets whose non-empty number repeats an earlier one; three sheets that
            // all print the same number give 2.
            int echo = 0;
            var got = new HashSet<string>(StringComparer.Ordinal);
            foreach (ProjectSheet s in _ctx.Sheets)
            {
                string n = SheetSet.NumberFor(s, _ctx);
                if (n.Length > 0 && !got.Add(n)) echo++;
            }
            int stale = SheetSet.TabRenames(_ctx.Sheets, _ctx).Count;
            var refused = SheetSet.RenameRefusals(_ctx.Sheets, _ctx);
            // A convention not yet saved in the project counts as a change, so Save is offered on
            // first open.
            bool dirty = Dirty() || !_nm.Saved;
            PrimaryBtn.Content = stale > 0 ? "Save · Rename " + stale + " Tab" + (stale == 1 ? "" : "s") : "Save";
            // Save is blocked while any number repeats, and otherwise needs either a change or a
            // tab to rename.
            PrimaryBtn.IsEnabled = echo == 0 && (dirty || stale > 0);
            PrimaryBtn.ToolTip = "Saves the convention into the project, then renames the tabs that do not carry their number yet (through the write gates). Issued numbers are never rewritten.";
            // The footer shows the first of these that applies: repeated numbers, refused renames
            // with the first reason, unsaved changes, a convention that was only read, then the
            // tab count.
            if (echo > 0)
                Foot("bad", echo + " sheet" + (echo == 1 ? " would" : "s would") + " share a number — the pattern cannot tell them apart");
            else if (refused.Count > 0)
                Foot("bad", refused.Count + " tab" + (refused.Count == 1 ? " is" : "s are") + " not renamed · " + refused[0].Value);
            else if (Dirty())
                Foot("amber", "not saved" + (stale > 0 ? " · Save renames the " + stale + " tab" + (stale == 1 ? "" : "s") + " The Tabs shows" : "") + " · Close asks first");
            else if (!_nm.Saved)
                Foot("amber", (_fromOffice ? "the Office Standard, read" : "the office's own procedure, read") + " · Save copies it into " + _p.Code);
            else Foot("ok", stale > 0 ? stale + " tab" + (stale == 1 ? " does" : "s do") + " not carry " + (stale == 1 ? "its number" : "their numbers") + " · Save renames " + (stale == 1 ? "it" : "them") : "every tab carries its number · issued sheets always keep theirs");
        }

        // Save: the convention as stored, with this page's drawing codes, and the category
        // codes; then the stale tabs are renamed in their drawings through the write gates.
        private void SaveNumbers()
        {
            // Writes only when the window's project is still current. The open part menu is closed
            // first.
            if (!JobStillHere()) return;
            CloseMenu();
            // True when the convention had not been saved into the project before this press.
            bool wasSaved = !_nm.Saved;                   // first Save: the office's convention is copied in
            SheetSet.Naming naming;
            // The stored convention is read back rather than taken from the page. If that read
            // fails, nothing at all is written.
            try { naming = SheetSet.LoadNaming(); }
            catch (Exception ex)
            {
                // The convention could not be read, so nothing is overwritten.
                Fault.Note("SetUpTheSet.SaveNumbers — the convention was not read; nothing written", ex);
                Foot("bad", "not saved: the convention could not be read"); return;
            }
            // Only the drawing codes come from this page, copied into a dictionary whose keys
            // ignore case.
            naming.DwgCodes = new Dictionary<string, string>(_nm.DwgCodes, StringComparer.OrdinalIgnoreCase);
            SheetSet.SaveNaming(naming);
            SheetSet.SaveCats(_sc);
            // The context takes the re-read naming, and it is marked saved so IdleNumbers stops
            // treating it as unsaved.
            _ctx.Nm = naming;
            _nm.Saved = true;
            if (wasSaved) SheetSet.MarkCopied(_fromOffice ? "Office Standard" : "the office's own procedure");
            // The baselines are reset before the renames and the render, so Dirty reads clean
            // afterwards.
            _sigSaved = Sig();
            _partsSaved = SigParts();
            List<ProjectSheet> reTabbed = SheetSet.TabRenames(_ctx.Sheets, _ctx);
            int done = 0;
            var stuck = new List<string>();
            foreach (ProjectSheet s in reTabbed)
            {
                bool can;
                // RenameTab returns a reason and sets can. A refused rename is listed by its file
                // name with the reason.
                string why = SheetOps.RenameTab(s, _ctx, out can);
                if (can) done++;
                else stuck.Add(System.IO.Path.GetFileName(s.Path ?? "") + " · " + why);            // a refused write waits for the next Save
            }
            Render();                                    // every page needs the re-read convention
            Raise();
            Foot(stuck.Count > 0 ? "amber" : "ok", "saved"
                + (wasSaved ? " · copied into " + _p.Code : "")
                + (reTabbed.Count > 0
                    ? " · " + done + " tab" + (done == 1 ? "" : "s") + " renamed to " + (done == 1 ? "its number" : "their numbers")
                    : " · every tab carries its number")
                + (stuck.Count > 0 ? " · " + stuck.Count + " waiting: " + string.Join("; ", stuck.ToArray()) : ""));
        }

        private void MakeOffice()
        {
            // Asks first, and cancelling changes nothing. On yes, the naming and the category
            // codes are saved as the library's "Office Standard" and the page renders again.
            AskWindow ask = new AskWindow(this, "Make This the Office Standard?",
                "Every new project starts from it. Projects that saved their own keep theirs; this project's drawing codes and fields stay in it.",
                "Make It the Office Standard");
            ask.Para("The number *" + SheetSet.PatternText(_nm.Title) + "*, the title *" + SheetSet.PatternText(_nm.Words) + "*, the match line, the revision and the category codes go into the library.");
            if (!ask.ShowDialog().GetValueOrDefault()) return;
            SheetSet.SaveOffice("Office Standard", _nm, _sc);
            Render();
            Foot("ok", "The library's Office Standard is this project's convention now · new projects start from it");
        }

        // A numbered sheet to print the sample with, one on a cut first; none when the set has no
        // numbered sheet.
        private ProjectSheet Sample()
        {
            if (_ctx.Sheets != null)
            {
                // A numbered sheet on a cut is preferred, then any numbered sheet. NumberOf above
                // 0 counts as numbered.
                foreach (ProjectSheet s in _ctx.Sheets) if (s.Cut > 0 && SheetSet.NumberOf(s) > 0) return s;
                foreach (ProjectSheet s in _ctx.Sheets) if (SheetSet.NumberOf(s) > 0) return s;
            }
            return null;
        }

        /// <summary>
        /// Gives the previews a sheet even when none in the set is numbered.
        /// </summary>
        private ProjectSheet SampleOrFirst() { return Sample() ?? SheetSet.StandIn(); }

        // ---- the parts ----------------------------------------------------------------------
        // A separator is typed text of one character or none.
        private static bool IsSep(SheetSet.Seg sg) { return sg.K == "text" && (sg.V ?? "").Length <= 1; }

        /// <summary>
        /// The label under a part box, chosen by K; an unknown K shows as itself.
        /// </summary>
        private string PartName(SheetSet.Seg sg)
        {
            switch (sg.K)
            {
                case "text": return "typed";
                case "project": return SheetSet.ProjectFieldName(sg.F);
                case "category": return "category";
                case "drawing": return "area";
                case "level": return "level";
                case "sequence": return "serial";
                case "stage": return "stage";
                case "cut": return "cut";
                case "zone": return "zone";
                case "date": return "date";
                case "plan": return "plan name";
                case "number": return "its number";
                default: return sg.K;
            }
        }

        /// <summary>
        /// Where a part's value comes from, shown under its name. For a serial it names the
        /// counting scope; for a cut, whether it counts per zone.
        /// </summary>
        private string PartSrc(SheetSet.Seg sg)
        {
            switch (sg.K)
            {
                // A project part with no F reads as the code field.
                case "project": return (sg.F ?? "code") == "code" ? "the project's" : "Project info";
                case "category": return "the sheet's · code table";
                case "drawing": return "the file's code";
                case "level": return "per sheet · " + _nm.LevelDefault;
                case "sequence":
                    string scope = sg.Scope ?? "set";
                    return scope == "category" ? "counted per category" : scope == "catlevel" ? "per category + level" : scope == "drawing" ? "counted per drawing" : "counted over the set";
                case "stage": return "the project's · code table";
                case "cut": return sg.Per == "zone" ? "in its zone" : "key plan";
                case "zone": return "key plan";
                case "plan": return "the category's";
                case "date": return "issue date";
                case "number": return "the neighbour sheet";
                default: return "";
            }
        }

        // A part that can print nothing right now (a ?-code, a blank field, no stage).
        private bool Bad(SheetSet.Seg sg, string v)
        {
            // Typed text is never flagged. A category is flagged when it prints "??", and any
            // other part when it prints nothing.
            if (sg.K == "text") return false;
            if (sg.K == "category") return v == "??";
            return v.Length == 0;
        }

        // A pattern's parts in a row, then the box that adds one.
        private UIElement Parts(List<SheetSet.Seg> L, ProjectSheet sample)
        {
            WrapPanel wrap = new WrapPanel { Margin = new Thickness(8, 8, 8, 4) };
            for (int i = 0; i < L.Count; i++)
            {
                SheetSet.Seg sg = L[i];
                int k = i;
                // Each part is printed for the sample passed in. A part counts as selected when
                // this list is _selL by reference and its index is _selI.
                string text = SheetSet.SegText(sg, sample, _ctx);
                bool on = ReferenceEquals(_selL, L) && _selI == i;
                bool bad = Bad(sg, text);
                // Typed text of one character or none is drawn as a separator; anything else gets
                // a full part box.
                FrameworkElement box = IsSep(sg) ? (FrameworkElement)SepBox(sg, on) : PartBox(sg, text, on, bad);
                // The segment stored in Tag is how dragging finds the part under the pointer and
                // where to drop.
                box.Tag = sg;
                // Hook wires the press, move and release that remove, select or reorder this part
                // at index k.
                Hook(box, L, k);
                wrap.Children.Add(box);
            }
            // The + box always comes last. It has no Tag, so it is never a drop target.
            wrap.Children.Add(AddBox(L));
            return wrap;
        }

        // A part's box: what it prints, its name and its source, with an ✕ on the corner.
        private FrameworkElement PartBox(SheetSet.Seg sg, string v, bool on, bool bad)
        {
            Grid outer = new Grid();
            // The border thickness is normally 0; during a drag, Hook gives the target box a 3 px
            // left edge as the drop mark.
            Border box = new Border
            {
                Child = outer,
                Margin = new Thickness(0, 0, 2, 4), Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent, BorderBrush = Hn.Br(this, "HnSelEdge"), BorderThickness = new Thickness(0)
            };
            StackPanel fill_ = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 4, 0) };
            TextBlock val = new TextBlock
            {
                Text = v.Length == 0 ? "?" : v, FontFamily = new FontFamily("Consolas"), FontSize = 13,
                TextAlignment = TextAlignment.Center, Foreground = bad ? Hn.Br(this, "HnAmber") : Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            Border field = new Border
            {
                Height = 28, MinWidth = 40,
                Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
                Background = on ? Hn.Br(this, "HnSel") : new SolidColorBrush(Color.FromRgb(42, 42, 42)),
                BorderBrush = on ? Hn.Br(this, "HnSelEdge") : bad ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge2"),
                Child = val
            };
            // Registered here so Soft can update the text and border without a render.
            _ui[sg] = new PartUi { Val = val, Pv = field, On = on };
            fill_.Children.Add(field);
            fill_.Children.Add(new TextBlock
            {
                Text = Guides.Title(PartName(sg)), FontSize = 9.5, Foreground = Hn.Br(this, "HnInk2"),
                Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
            });
            fill_.Children.Add(new TextBlock
            {
                Text = PartSrc(sg), FontSize = 9, Foreground = Hn.Br(this, "HnInk3"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            outer.Children.Add(fill_);
            // The ✕ sits in the same grid cell as the content, aligned to the top right corner.
            outer.Children.Add(XBadge(box));
            box.ToolTip = PartName(sg) + (bad ? " · nothing to print yet" : "") + " · click to change · press and move to reorder";
            return box;
        }

        // A separator: its glyph alone, no border; "·" when it is empty.
        private FrameworkElement SepBox(SheetSet.Seg sg, bool on)
        {
            Grid outer = new Grid();
            Border box = new Border
            {
                Child = outer,
                Margin = new Thickness(0, 6, 2, 4), Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Top,
                BorderBrush = Hn.Br(this, "HnSelEdge"), BorderThickness = new Thickness(0)
            };
            // An empty separator shows "·" in the off ink, and a selected one is white.
            TextBlock val = new TextBlock
            {
                Text = (sg.V ?? "").Length == 0 ? "·" : sg.V, FontFamily = new FontFamily("Consolas"), FontSize = 13,
                Foreground = on ? Brushes.White : (sg.V ?? "").Length == 0 ? Hn.Br(this, "HnInkOff") : Hn.Br(this, "HnInk2"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Separators have no Pv, so BoxOf anchors their menu on the text itself.
            _ui[sg] = new PartUi { Val = val, Sep = true, On = on };
            Border field = new Border
            {
                Height = 28, Padding = new Thickness(3, 0, 3, 0), CornerRadius = new CornerRadius(3),
                Background = on ? Hn.Br(this, "HnSel") : Brushes.Transparent, Child = val,
                Margin = new Thickness(0, 0, 3, 0)
            };
            outer.Children.Add(field);
            outer.Children.Add(XBadge(box));
            box.ToolTip = "Separator · click to change";
            return box;
        }

        // The ✕ that shows while the box is hovered; its Tag marks it so a press on it removes the part.
        private FrameworkElement XBadge(FrameworkElement host)
        {
            Border x = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                Background = Hn.Br(this, "HnWindow"), BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Hidden,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "✕", FontSize = 8, Foreground = Hn.Br(this, "HnInk3"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Hook walks up from the pressed element looking for this "x" tag, to tell a removal
            // apart from a select or a drag.
            x.Tag = "x";
            // The ✕ is hidden rather than collapsed, so it keeps its place and the box does not
            // change size on hover.
            host.MouseEnter += (o, e) => { x.Visibility = Visibility.Visible; };
            host.MouseLeave += (o, e) => { x.Visibility = Visibility.Hidden; };
            x.MouseEnter += (o, e) => { x.BorderBrush = Hn.Br(this, "HnDelta"); ((TextBlock)x.Child).Foreground = Hn.Br(this, "HnDelta"); };
            x.MouseLeave += (o, e) => { x.BorderBrush = Hn.Br(this, "HnEdge2"); ((TextBlock)x.Child).Foreground = Hn.Br(this, "HnInk3"); };
            return x;
        }

        private FrameworkElement AddBox(List<SheetSet.Seg> L)
        {
            StackPanel box = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(2, 6, 4, 4),
                Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent
            };
            // The + is highlighted while its own menu is open, that is, while this list is
            // selected with index -1.
            bool on = ReferenceEquals(_selL, L) && _selI == -1;
            Grid field = new Grid { Height = 28, MinWidth = 40 };
            field.Children.Add(new Rectangle
            {
                Stroke = on ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge2"), StrokeDashArray = new DoubleCollection { 3, 2 },
                RadiusX = 3, RadiusY = 3, Fill = on ? Hn.Br(this, "HnSel") : Brushes.Transparent
            });
            field.Children.Add(new TextBlock
            {
                Text = "＋", FontSize = 13, Foreground = on ? Brushes.White : Hn.Br(this, "HnInk3"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            box.Children.Add(field);
            box.Children.Add(new TextBlock
            {
                Text = "Part", FontSize = 9.5, Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // A blank line takes the place of a part box's source line.
            box.Children.Add(new TextBlock { Text = " ", FontSize = 9 });
            box.MouseLeftButtonUp += (o, e) => { e.Handled = true; PressAdd(L); };
            // A full pattern's tooltip gives the reason straight away, rather than after a press.
            box.ToolTip = L.Count >= MaxParts ? WhyNotAdd(L, null) : "Another part";
            _adds[L] = box;
            return box;
        }

        // The + press: a second press closes the open menu; a full pattern says why it takes no more.
        private void PressAdd(List<SheetSet.Seg> L)
        {
            // A second press on the same + closes its menu.
            if (ReferenceEquals(_selL, L) && _selI == -1) { CloseMenu(); Render(); return; }
            // A full pattern gets the reason in the footer instead of a menu.
            if (L.Count >= MaxParts) { CloseMenu(); Render(); Foot("amber", WhyNotAdd(L, null)); return; }
            CloseMenu();
            _selL = L; _selI = -1;
            Render();
            // Render replaces the + box, so the menu opens after layout, at Loaded priority, on
            // the new box from _adds. It opens only if the selection is unchanged and the box is
            // attached to a presentation source.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FrameworkElement add;
                if (ReferenceEquals(_selL, L) && _selI == -1 && _adds.TryGetValue(L, out add)
                    && PresentationSource.FromVisual(add) != null) OpenMenu(add, L, -1);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// What Soft and BoxOf need of a painted part: Val is its printed text, Pv its field border
        /// (null for separators), Sep marks a separator, and On marks a selected part.
        /// </summary>
        private class PartUi
        {
            public TextBlock Val;
            public Border Pv;
            public bool Sep;
            public bool On;
        }
    }
}
