/*
 * Shows a kerb type's section, a plan of a short run and the Family of its members, and saves
 * edits to that Family. SectionPicture and PlanPicture draw fixed-size canvases from a KerbSpec.
 * FamilyStrip lets the user switch to another member by closing this window and opening a new one,
 * but only while the draft is clean. RunsDrawn and ClosedDrawings count the Family's runs in the
 * open drawing and in saved drawings, and cache the results in _runs and _closed; the foot line,
 * the Save label and Save_Click all read these counts. Save_Click writes the draft to every
 * member's variant, leaves Health notes for closed drawings, then redraws the open drawing's runs,
 * either at once or after the running command ends.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Kerbs;
using Win = System.Windows;

namespace LandscapeSuite.UI
{
    /// <summary>A kerb type's numbers in one window, with the Family of its members above them;
    /// a saved edit is written to the Family and the runs drawn with it follow.</summary>
    public partial class TypePropertiesWindow : Window
    {
        /// <summary>
        /// Used when the run length is written, so it is always shown with a point as the decimal
        /// mark, whatever the user's locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>One window per type.</summary>
        static readonly Dictionary<string, TypePropertiesWindow> Open_ = new Dictionary<string, TypePropertiesWindow>(StringComparer.Ordinal);

        /// <summary>
        /// A block definition held with its value rows, plus its key, card and code; the strings
        /// start empty rather than null.
        /// </summary>
        sealed class Wearer
        {
            public BlockDef Def;
            public Dictionary<string, string> Vals;
            public string Key = "";
            public string Card = "";
            public string Code = "";
        }

        /// <summary>
        /// What a window opened from the library starts from: the definition, its category, its
        /// rows, and a callback that receives the saved definition.
        /// </summary>
        internal sealed class LibraryStart
        {
            public BlockDef Def;
            public string CategoryId;
            public IDictionary<string, string> Rows;
            public Action<BlockDef> Saved;
        }

        /// <summary>
        /// ToString returns Words, so a list control that shows this item displays its Words text;
        /// the three flags mark how the row is treated.
        /// </summary>
        sealed class ListItem
        {
            public bool Pick;
            public bool Head;
            public bool None;
            public override string ToString() => Words;
            public string Words = "";
            public string Finish = "";
            public string ItemId = "";
            public string Key = "";
        }

        /// <summary>
        /// A type offered in a strip: its definition with key, code and name, each starting empty.
        /// </summary>
        sealed class StripType
        {
            public BlockDef Def;
            public string Key = "";
            public string Code = "";
            public string Name = "";
        }

        /// <summary>The section of a piece, drawn to fit, with its measures written above it.</summary>
        UIElement SectionPicture(KerbSpec s, string code)
        {
            // The canvas is fixed at 360 by 300, and the outline is fitted into a 330 by 230 area
            // inside it; ClipToBounds stops any overflow from drawing outside.
            var cv = new Canvas { Width = 360, Height = 300, Background = B("HnShot"), ClipToBounds = true };
            var sec = KerbSection.Of(s, code, null);
            // A section with no closed outline is left as an empty canvas; the measures below need
            // Closed[0] to exist.
            if (sec.Closed.Count == 0 || !sec.Closed[0].Any()) return cv;
            var main = sec.Closed[0];
            // Width and height of the main outline, each clamped to at least 1, so a flat or
            // point-like outline still gives non-zero padding and a finite scale.
            double dw = Math.Max(1, main.Max(p => p.X) - main.Min(p => p.X)), dh = Math.Max(1, main.Max(p => p.Y) - main.Min(p => p.Y));
            // The view is padded by 1.6 outline widths on each side and 0.25 heights above and
            // below; for example, a 125 wide, 255 tall outline gives a 525 by 382.5 view.
            double dminX = main.Min(p => p.X) - dw * 1.6, dmaxX = main.Max(p => p.X) + dw * 1.6;
            double dminY = main.Min(p => p.Y) - dh * 0.25, dmaxY = main.Max(p => p.Y) + dh * 0.25;
            // The tighter axis sets the scale: 330/525 ≈ 0.629 against 230/382.5 ≈ 0.601 gives
            // 0.601, so the whole view fits both ways.
            double ds = Math.Min(330 / Math.Max(1, dmaxX - dminX), 230 / Math.Max(1, dmaxY - dminY));
            // Only the horizontal axis is centred: 15 + (330 − 525 × 0.601)/2 ≈ 22. The bottom of
            // the view is pinned at y 285.
            double doffX = 15 + (330 - (dmaxX - dminX) * ds) / 2;
            // Y is flipped because drawing Y grows upward while canvas Y grows downward.
            Point Dpt(LayPt p) => new Point(doffX + (p.X - dminX) * ds, 285 - (p.Y - dminY) * ds);
            for (int i = 0; i < sec.Closed.Count; i++)
            {
                // The first closed outline is treated as the piece itself and gets the selection
                // fill and the dark ink; any further outlines are drawn sunken.
                var poly = new Win.Shapes.Polygon { Fill = i == 0 ? B("HnSel") : B("HnSunken"), Stroke = i == 0 ? B("HnInk") : B("HnInk3"), StrokeThickness = 1 };
                foreach (var p in sec.Closed[i]) poly.Points.Add(Dpt(p));
                cv.Children.Add(poly);
            }
            // Open polylines are added after the polygons, so they are drawn on top of them.
            foreach (var o in sec.Open)
            {
                var line = new Win.Shapes.Polyline { Stroke = B("HnInk2"), StrokeThickness = 1.4 };
                foreach (var p in o) line.Points.Add(Dpt(p));
                cv.Children.Add(line);
            }
            // Places one caption at absolute canvas coordinates, in the brush it is given.
            Action<double, double, string, Win.Media.Brush> cap = (x, y, w, br) => { var t = new TextBlock { Text = w, FontSize = 10.5, Foreground = br }; Canvas.SetLeft(t, x); Canvas.SetTop(t, y); cv.Children.Add(t); };
            var word = KerbProfile.SectionWord(s.Profile);
            // The first caption gives width and height, then the profile's section word or
            // "square" when that word is empty, then the laid length.
            cap(8, 6, MadeUnits.Set(new[] { s.W.Value, s.H.Value }) + (word.Length > 0 ? " · " + word : " · square") + " · laid " + MadeUnits.Words(s.L.Value) + " long", B("HnInk2"));
            // A kerb gets its upstand and which side is road and which footway; an edging gets its
            // stake count instead.
            if (!s.IsEdging) cap(8, 22, "upstand " + MadeUnits.Words(s.Upstand.Value) + " · road left, footway right", B("HnInk3"));
            else cap(8, 22, s.Stakes + " stakes a length", B("HnInk3"));
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        UIElement PlanPicture(KerbSpec s)
        {
            // a schematic run: four pieces along their long faces, legible at a glance
            var cv = new Canvas { Width = 360, Height = 300, Background = B("HnShot"), ClipToBounds = true };
            // full is the pitch, one piece plus one joint, and four pitches are scaled to fill 330
            // px. For example, 914 plus 10 gives 924, a scale of 330/3696 ≈ 0.089, pieces about 82
            // px long and joints under 1 px.
            double full = Math.Max(1, s.L.Value + s.Joint.Value), scale = 330 / (full * 4), y = 140;
            // The drawn thickness is at least 4 px, so a narrow piece still shows at this scale.
            double th = Math.Max(4, s.W.Value * scale);
            for (int i = 0; i < 4; i++)
            {
                var r = new Win.Shapes.Rectangle { Width = Math.Max(1, s.L.Value * scale), Height = th, Fill = B("HnSel"), Stroke = B("HnInk"), StrokeThickness = 1 };
                // Each piece starts one scaled pitch after the last, so the gap between pieces is
                // the scaled joint.
                Canvas.SetLeft(r, 15 + i * full * scale); Canvas.SetTop(r, y); cv.Children.Add(r);
            }
            Action<double, double, string> cap = (x, yy, w) => { var t = new TextBlock { Text = w, FontSize = 10.5, Foreground = B("HnInk2") }; Canvas.SetLeft(t, x); Canvas.SetTop(t, yy); cv.Children.Add(t); };
            cap(8, 6, "A run of it: straights " + MadeUnits.Words(s.L.Value) + " with " + MadeUnits.Words(s.Joint.Value) + " joints");
            cap(8, 22, KerbProps.PerMetreWords(s) + " pieces a metre · straights whole to " + KerbProps.StraightsWords(s));
            // The "face" caption sits 8 px below the pieces.
            cap(15, y + th + 8, "face");
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        /// <summary>The family strip: this variant's members as cells, the open one marked;
        /// another member opens in its place once the changes are saved or given back.</summary>
        UIElement FamilyStrip()
        {
            // Members is read once; both the cells and the heading's count come from this list.
            var members = Members();
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(4) };
            foreach (var m in members)
            {
                var mm = m;
                // The cell whose variant key matches the open variant is marked and is not
                // clickable.
                bool picked = m.VariantKey == _vk;
                var label = new TextBlock
                {
                    Text = PieceName(m.Piece) + " · " + (string.IsNullOrEmpty(m.Code) ? "—" : m.Code),
                    FontSize = 10.5, HorizontalAlignment = Win.HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = picked ? B("HnSelInk") : B("HnInk2"),
                };
                var cell = new Border
                {
                    Child = label, Margin = new Thickness(2), Padding = new Thickness(3, 5, 3, 5),
                    BorderThickness = new Thickness(1), BorderBrush = picked ? B("HnSelEdge") : B("HnEdge"),
                    Background = picked ? B("HnSel") : B("HnSunken"),
                    ToolTip = m.Spec == null ? (object)null : m.Spec.PieceWords(),
                };
                if (!picked)
                {
                    cell.Cursor = Cursors.Hand;
                    cell.MouseLeftButtonUp += (s, e) =>
                    {
                        // Switching members with unsaved edits would lose them, so the click is
                        // refused and an amber prompt is shown in the foot.
                        if (_draft.Changed)
                        {
                            Say("Save or give back the changes first: then " + (mm.Code ?? "that piece") + " opens.", true);
                            return;
                        }
                        // Owner is read before Close, so the new window gets the same owner; it
                        // opens on the member's variant with the same save callback.
                        var owner = Owner; Close();
                        TypePropertiesWindow.Open(owner, _def, mm.VariantKey, _onSaved);
                    };
                }
                grid.Children.Add(cell);
            }
            // The count is clamped to 1, so the heading never reads "0 pieces".
            int count = Math.Max(1, members.Count);
            return Hn.Group(this, "Its Family",
                count + (count == 1 ? " piece" : " pieces") + " · all one section",
                null, grid);
        }

        /// <summary>Every member's variant key, with this variant's added when missing — the scope of the Family operations.</summary>
        List<string> FamilyKeys()
        {
            var keys = Members().Select(m => m.VariantKey).ToList();
            // The open variant is always in scope, even when Members does not list it.
            if (!keys.Contains(_vk)) keys.Add(_vk);
            return keys;
        }

        /// <summary>The runs drawn in the open document with this Family, counted once: the foot
        /// line's "used by" phrase and the offer to redraw on Save.
        /// Tolerant of a document that cannot be read.</summary>
        int RunsDrawn()
        {
            // A library window has no drawing behind it, so no runs are counted.
            if (_lib) return 0;
            if (IsPlanter) return PlantersDrawn();   // a planter type's runs: its boxes, counted
            // A negative _runs means not yet counted; after the first call the same number is
            // returned without reading the drawing again.
            if (_runs >= 0) return _runs;
            // Set before the read, so a missing document or a failed read leaves 0 cached rather
            // than triggering a recount.
            _runs = 0;
            try
            {
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) return 0;
                var keys = FamilyKeys();
                int n = 0;
                LandscapeSuite.Core.CommandBridge.ReadInDocument((d, tr) =>
                {
                    // The runs for each Family key are added together inside one document read.
                    foreach (var k in keys) n += KerbRun.RunsOf(d.Database, tr, _def.Id, k).Count;
                });
                _runs = n;
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the runs drawn with the family were not counted", ex); }
            return _runs;
        }

        /// <summary>Saved drawings other than this open one whose runs carry this family, keyed by
        /// file key with the run count — counted once.</summary>
        Dictionary<string, int> ClosedDrawings()
        {
            // Null means not yet read; an empty dictionary is a real result and is cached like any
            // other.
            if (_closed != null) return _closed;
            // File keys are compared ignoring case, the way Windows compares paths.
            _closed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string own = "";
                // If the open drawing's key cannot be found it stays empty; an empty key matches
                // no real file key, so no file is skipped as the open drawing.
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (doc != null) own = DrawingPath.Key(DrawingPath.Saved(doc.Name) ?? doc.Name); }
                catch { own = ""; }
                foreach (var k in FamilyKeys())
                    foreach (var kv in VariantRename.StrandedClosedFiles(_def.Id, _def.Name, k))
                    {
                        string fk = DrawingPath.Key(kv.Key);
                        // The open drawing is left out, because RunsDrawn already counts its runs.
                        if (string.IsNullOrEmpty(fk) || string.Equals(fk, own, StringComparison.OrdinalIgnoreCase)) continue;
                        // A file that holds runs under several Family keys gets one entry, with
                        // the counts added together.
                        _closed.TryGetValue(fk, out int have); _closed[fk] = have + kv.Value;
                    }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the closed drawings were not read", ex); }
            return _closed;
        }

        /// <summary>The foot line's "used by" count, open and closed together, one place.</summary>
        string UsedByWords()
        {
            int n = RunsDrawn();
            // the metres of the family's runs, summed from what the drawing counted
            double run = 0;
            // Adds up LengthM over live count rows that belong to this definition and whose
            // variant key is in the Family; null rows are skipped and a null row list is treated
            // as empty.
            try { var fs = FamilyKeys(); foreach (var rw in LiveCount.Rows() ?? new List<CountRow>()) if (rw != null && CountEngine.RowIs(rw, _def) && fs.Contains(CountEngine.VariantKey(rw.Variant) ?? "")) run += rw.LengthM; }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the run metres were not read", ex); }
            var file = "";
            // The drawing's name is used without its folder or extension; any failure leaves it
            // empty.
            try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (doc != null) file = Path.GetFileNameWithoutExtension(doc.Name); } catch { file = ""; }
            var closed = ClosedDrawings();
            // The metres appear only when above zero, with one decimal place. The file name is
            // added only when the open drawing has runs.
            var words = n + (n == 1 ? " run" : " runs") + (run > 0 ? " · " + BillUnits.Len(run).ToString("0.0", Inv) + " " + BillUnits.LenWord() : "")
                + (file.Length > 0 && n > 0 ? " · " + file : "");
            if (closed.Count > 0) words += " · " + closed.Count + (closed.Count == 1 ? " closed drawing" : " closed drawings");
            return words;
        }

        /// <summary>"1 run in 1 drawing": the runs and the drawings that hold them.</summary>
        string UsedByCount()
        {
            // Every closed drawing counts once, and the open drawing counts once if it has runs.
            // Three runs here plus two closed files reads "3 runs in 3 drawings"; the run count
            // covers the open drawing only.
            int here = ClosedDrawings().Count + (RunsDrawn() > 0 ? 1 : 0);
            return RunsDrawn() + (RunsDrawn() == 1 ? " run" : " runs") + " in " + here + (here == 1 ? " drawing" : " drawings");
        }

        void Say(string words, bool amber)
        {
            // The dot is amber when something is waiting or refused, and the ok colour otherwise.
            FootLine.Text = words;
            StateDot.Fill = amber ? B("HnAmber") : B("HnOk");
        }

        void Foot()
        {
            // Site, flight and look windows each build their own foot line.
            if (IsSite) { FootSite(); return; }
            if (IsFlight) { FootFlight(); return; }
            if (IsLook) { FootLook(); return; }
            // Save is labelled from the open drawing's run count and can be clicked only while the
            // draft has changes.
            SaveBtn.Content = KerbProps.SaveWords(RunsDrawn());
            SaveBtn.IsEnabled = _draft.Changed;
            // a past section that Save would discard is named in the foot, on a clean draft too
            string past = PastProfileFoot(Now());
            if (_draft.Changed)
            {
                // Changed draft: the pending edits are listed, followed by any past section that
                // would be lost.
                Say(KerbProps.FootWords(_draft, LabelOf) + (past.Length > 0 ? " · " + past : ""), true);
            }
            else if (past.Length > 0)
            {
                Say(past, true);
            }
            else
            {
                // the clean foot: the Family members share their rows, so a save covers the whole family
                var codes = Members().Where(m => !string.IsNullOrEmpty(m.Code)).Select(m => m.Code).ToList();
                // Clean draft: with two or more coded members the foot names the first code to the
                // last; otherwise it says "Every piece" alone.
                Say("Every piece" + (codes.Count > 1
                        ? " of " + codes.First() + " to " + codes.Last()
                        : "") + " shares the Family rows. Nothing is written until Save.", false);
            }
        }

        /// <summary>
        /// Cancel closes without saving, whatever the draft holds.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) => Hn.CloseQuietly(this);

        /// <summary>The command still running in AutoCAD, or empty when none is.</summary>
        static string CommandWaiting()
        {
            // Any failure reading the document is treated as no command running.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? "" : doc.CommandInProgress ?? "";
            }
            catch { return ""; }
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            // A library window saves through SaveLibrary and does none of the drawing work below.
            if (_lib)
            {
                if (_draft.Changed) SaveLibrary();
                return;
            }
            // With a clean draft, a delegate that owns Save in the foot gets the click instead.
            if (_thisOne != null && _thisOne.SaveInFoot && !_draft.Changed) { _thisOne.SaveNow(); return; }
            if (!_draft.Changed)
            {
                // Save with nothing changed writes nothing; a new gate may still be kept
                if (IsSite && LandscapeSuite.Core.SiteElements.GateDoor.TakesBack(_newGate, _savedOnce)) KeepNewGate();
                // Otherwise a clean Save writes nothing; a site window may still keep a new gate.
                return;
            }
            // Site and flight types have their own save paths, and neither asks about the Family.
            if (IsSite) { SaveSite(); return; }
            if (IsFlight) { SaveFlight(); return; }
            // whose number to give back to the Family is asked here
            if (!AskFamily(out var propagate))
            {
                // If the Family question is declined, the draft stays changed and the foot says so
                // in amber.
                Say("Not saved: the changes wait. " + KerbProps.FootWords(_draft, LabelOf), true); return;
            }
            // The Family's members are the whole write scope
            var keys = FamilyKeys();
            try
            {
                // The variant id is looked up once and remembered; without one the save stops
                // inside the try.
                if (string.IsNullOrEmpty(_vid)) _vid = Db.VariantIdFor(_def.Id, _vk) ?? "";
                if (string.IsNullOrEmpty(_vid)) throw new InvalidOperationException("the variant has no id — its numbers cannot be kept");
                // A member without a stored id gets one looked up, or an empty string when none is
                // found.
                var ids = Members().Select(m => string.IsNullOrEmpty(m.VariantId) ? (Db.VariantIdFor(_def.Id, m.VariantKey) ?? "") : m.VariantId).ToList();
                // For a coping with propagate set, the writes target only the open variant's id;
                // otherwise all members' ids are given. Kerb writes get the ids together with the
                // flag.
                var writes = IsCoping
                    ? CopingProps.Writes(_draft, _vid, propagate ? new List<string> { _vid } : ids)
                    : KerbProps.Writes(_draft, _vid, ids, propagate);
                // The first write that fails stops the loop and throws, so Saved below is not
                // reached and the draft stays changed.
                foreach (var w in writes) if (!Db.SetVariantVal(w.VariantId, w.Field, w.Value)) throw new InvalidOperationException("no project is open — a type's numbers are the project's");
                // The draft is marked saved only after every write succeeds.
                _draft.Saved();
            }
            catch (System.Exception ex) { Fault.Note("TypePropertiesWindow.Save", ex); Say("Not saved — " + (ex.Message ?? "").TrimEnd('.') + ".", true); return; }
            // Closed drawings that carry runs of this family: their Health notes go in now;
            // each shows "Drawn With Old <Name>" when it opens.
            var closedRuns = ClosedDrawings();
            // Closed drawings cannot be redrawn now, so each one gets a Health note it will show
            // when it opens.
            if (closedRuns.Count > 0)
            {
                try
                {
                    var codes = Members().Where(m => !string.IsNullOrEmpty(m.Code)).Select(m => m.Code).ToList();
                    // The label is the type name when no member has a code, the code when exactly
                    // one does, or "first to last".
                    string made = codes.Count == 0 ? _def.Name : codes.Count == 1 ? codes[0] : codes.First() + " to " + codes.Last();
                    // The notes are read, added to and written back as a whole.
                    TypePropsHealth.Write(TypePropsHealth.Add(TypePropsHealth.Read(), closedRuns.Keys, _def.Id, Title, made, keys));
                }
                catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — the closed drawings' Health notes were not written", ex); }
            }
            // A failing callback is only noted; it does not stop the redraw that follows.
            if (_onSaved != null) { try { _onSaved(); } catch (System.Exception ex) { Fault.Note("TypePropertiesWindow — its opener did not follow the save", ex); } }
            // The runs drawn with the Family follow it: now, or once the command in front returns.
            int rd = RunsDrawn();
            string mid = CommandWaiting();
            // the closed drawings are named with the report
            string also = closedRuns.Count == 0 ? "" : " " + closedRuns.Count + (closedRuns.Count == 1 ? " closed drawing has" : " closed drawings have") + " runs of it: Health asks when each opens (Drawn With Old " + Title + ").";
            // A coping redraws its wearers; when that returns true, the window closes and the kerb
            // redraw below is skipped.
            if (IsCoping)
            {
                // coping members wearing this family: noted for their closed drawings
                NoteWearersClosed(Wearing(), null, null, null);
                // the wearers in the open drawing are redrawn now
                if (RedrawWithWearers(_def.Id, keys, Wearing(), null, also)) { Hn.CloseQuietly(this); return; }
            }
            // While a command runs, each key's redraw is held until that command ends.
            if (rd > 0 && mid.Length > 0)
            {
                // a command is running in AutoCAD: hold the redraw until it returns
                foreach (var k in keys) KerbRun.HoldRedraw(_def.Id, k);
                WriteLine(Title + " saved; the " + rd + (rd == 1 ? " run" : " runs") + " drawn with it follow when " + mid + " ends." + also);
            }
            else if (rd > 0)
            {
                // No command is running, so the runs are redrawn now and any closed drawings are
                // reported on their own line.
                KerbRun.RedrawRunsOfFamily(_def.Id, keys, Title);
                if (also.Length > 0) WriteLine(also.Trim());
            }
            else WriteLine(Title + " saved." + also);
            // Save always ends by closing the window quietly, unless the save returned early
            // above.
            Hn.CloseQuietly(this);
        }

        static void WriteLine(string words)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The leading newline starts the message on a fresh command-line line; any failure
                // writing it is ignored.
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + words + "\n");
            }
            catch { }
        }

        /// <summary>The window's frame: the look head, the toolbar, the foot with Cancel and Save,
        /// and the body with its left half and its scrolling right half.</summary>
        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;

            LookHeadHost = new DockPanel();
            LookHead = new Border { Child = LookHeadHost };

            KindText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            KindChip = new Border { Child = KindText, Margin = new Thickness(0, 0, 8, 0) };
            NameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            ToolHost = new StackPanel { Orientation = Orientation.Horizontal };
            UnitText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            var tools = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(KindChip, Dock.Left); tools.Children.Add(KindChip);
            DockPanel.SetDock(NameText, Dock.Left); tools.Children.Add(NameText);
            DockPanel.SetDock(UnitText, Dock.Right); tools.Children.Add(UnitText);
            DockPanel.SetDock(ToolHost, Dock.Right); tools.Children.Add(ToolHost);
            ToolBar = new Border { Child = tools, Padding = new Thickness(6) };

            CancelBtn = new Button { Content = "Cancel", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
            CancelBtn.Click += Cancel_Click;
            SaveBtn = new Button { Content = "Save", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
            SaveBtn.Click += Save_Click;
            StateDot = new Win.Shapes.Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            FootLine = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var foot = new DockPanel { Margin = new Thickness(6) };
            DockPanel.SetDock(SaveBtn, Dock.Right); foot.Children.Add(SaveBtn);
            DockPanel.SetDock(CancelBtn, Dock.Right); foot.Children.Add(CancelBtn);
            DockPanel.SetDock(StateDot, Dock.Left); foot.Children.Add(StateDot);
            foot.Children.Add(FootLine);

            LeftHost = new StackPanel();
            RightHost = new StackPanel();
            RightScroll = new ScrollViewer { Content = RightHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            BodyGrid = new Grid();
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(LeftHost, 0);
            Grid.SetColumn(RightScroll, 1);
            BodyGrid.Children.Add(LeftHost);
            BodyGrid.Children.Add(RightScroll);

            var root = new DockPanel();
            DockPanel.SetDock(LookHead, Dock.Top); root.Children.Add(LookHead);
            DockPanel.SetDock(ToolBar, Dock.Top); root.Children.Add(ToolBar);
            DockPanel.SetDock(foot, Dock.Bottom); root.Children.Add(foot);
            root.Children.Add(BodyGrid);
            Content = root;
        }
    }
}
