/*
 * Builds parts of the project info window: moving the stage back with an undo, the front cards
 * (team, drawings, health, lately) and the "How" pane that edits unit, location, title block,
 * folder and notes. A stage move runs AskMoveBack → MoveStageBack → WriteStages; WriteStages
 * writes, reloads `_stages` from Db and tells the context and palette. Each How editor compares
 * its value with a remembered original (`_north0`, `_kpWay0`, `_unit0`, `_folder`, `notes0`),
 * turns its border amber and reports through Touched. SaveNorth and SaveKeyPlanWay write only a
 * changed value, then take it as the new original. Fields such as `_p`, `_stages`, `_ctx` and
 * `_rule` are shared with the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class ProjectInfoWindow : Window
    {
        /// <summary>
        /// Asks before moving back. It returns silently when there is no project or StageLine
        /// refuses the move. Only a confirmed answer reaches MoveStageBack.
        /// </summary>
        void AskMoveBack(int to)
        {
            if (_p == null || !StageLine.CanMoveBack(_stages, to)) return;
            string name = Db.StageNames[to];
            string clears = StageLine.BackClears(_stages, to);
            // The list of what the move clears goes on its own line, and only when BackClears
            // returns something.
            string ask = "Move " + _p.Code + " back to " + name + "?" + (clears.Length > 0 ? "\n" + clears : "");
            if (!AskWindow.Ask(this, "Move Back to " + name, ask, StageLine.BackNote(_stages, to), "Move Back")) return;
            MoveStageBack(to);
        }

        /// <summary>
        /// Moves `_stages` back to stage `to`, saves it, and offers an undo through `_rule`.
        /// </summary>
        void MoveStageBack(int to)
        {
            // The snapshot and the current index must be taken before MoveBack changes `_stages`,
            // because the undo needs them.
            List<ProjectStage> before = StageLine.Copy(_stages);
            int was = StageLine.Current(_stages);
            string name = Db.StageNames[to];
            StageLine.MoveBack(_stages, to);
            // On a failed write, WriteStages has already reloaded the stages and set `_said`, so
            // the front is only redrawn. No log entry or undo is offered.
            if (!WriteStages())
            {
                RefreshFront();
                Sync();
                return;
            }
            Db.LatelyAdd("stage", "Moved back to " + name);
            _datesOpen = -1;
            // The undo puts the snapshot back and writes it again. It logs only when that write
            // succeeds.
            _rule.Act("Moved back to " + name + " · saved", () =>
            {
                _stages = before;
                if (WriteStages())
                    Db.LatelyAdd("stage", was >= 0 ? "Moved to " + Db.StageNames[was] : "Stage move put back");
            });
            RefreshFront();
            Sync();
        }

        /// <summary>
        /// Writes `_stages` for the project and returns whether it was saved. With no project it
        /// returns false without setting `_said`.
        /// </summary>
        bool WriteStages()
        {
            if (_p == null) return false;
            string failed = null;
            try
            {
                StageLine.Write(_p.Id, _stages);
                // Reads back what the database holds, so `_stages` reflects the stored rows rather
                // than the edited list. The context's stage and the palette are updated from that.
                _stages = Db.GetStages(_p.Id);
                if (_ctx != null) _ctx.Stage = CurrentStage();
                SuitePalette view = PluginEntry.View;
                if (view != null) view.AfterProjectInfoChanged();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.WriteStages", ex);
                failed = ex.Message;
                // After a failed write, the stages are reloaded so the window does not keep
                // showing unsaved edits. If that read also fails, it is only noted, and `_stages`
                // keeps the edited list.
                try { _stages = Db.GetStages(_p.Id); }
                catch (Exception ex2) { Fault.Note("ProjectInfoWindow.WriteStages — the stages were not read back", ex2); }
            }
            if (failed != null)
            {
                // `_said` carries the error text for the window to show. The caller uses the false
                // return to skip logging and undo.
                _said = "The stage was not saved — " + failed;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the Team card: up to two people as full lines, the next ones as faces, then the
        /// parties on one trimmed line. If TeamPeople throws, the card shows the empty-team hint.
        /// </summary>
        FrameworkElement TeamCard()
        {
            var body = new StackPanel { Margin = new Thickness(8) };
            var people = new List<TbPerson>();
            try { people = TeamPeople(); } catch { }

            // those with a role first, then the named ones without
            var shown = new List<TbPerson>();
            foreach (TbPerson who in people)
                if (who != null && !string.IsNullOrWhiteSpace(who.Roles)) shown.Add(who);
            // A person with neither roles nor a name is never shown, though people.Count below
            // still counts them.
            foreach (TbPerson who in people)
                if (who != null && string.IsNullOrWhiteSpace(who.Roles) && !string.IsNullOrWhiteSpace(who.Name)) shown.Add(who);

            int lines = 0;
            foreach (TbPerson who in shown)
            {
                // The first two people get full lines. On the third pass, the counter passes 2 and
                // the loop stops. So `lines` is 0 only when no one is shown.
                if (lines++ >= 2) break;
                body.Children.Add(PersonLine(who.Name, who.Roles));
            }
            if (shown.Count > 2)
            {
                var faces = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                // Faces cover indices 2 to 8, so at most seven. With 12 people shown, the card has
                // 2 lines and 7 faces; with 3 shown, 2 lines and 1 face.
                for (int k = 2; k < shown.Count && k < 9; k++)
                {
                    Border face = Face(shown[k].Name);
                    face.Margin = new Thickness(0, 0, 4, 0);
                    face.ToolTip = shown[k].Name;
                    faces.Children.Add(face);
                }
                body.Children.Add(faces);
            }
            if (lines == 0)
                body.Children.Add(Hn.Value(this, "No one yet: add the people the title block names."));

            var parties = new List<string>();
            foreach (TbParty party in TeamParties())
                if (!string.IsNullOrWhiteSpace(party.Name))
                    parties.Add((party.Role ?? "Party") + " " + party.Name);
            if (parties.Count > 0)
            {
                TextBlock partyLine = Hn.Hint(this, string.Join(" · ", parties.ToArray()));
                partyLine.Margin = new Thickness(0, 2, 0, 0);
                partyLine.TextTrimming = TextTrimming.CharacterEllipsis;
                partyLine.TextWrapping = TextWrapping.NoWrap;
                body.Children.Add(partyLine);
            }
            // The header count uses every entry TeamPeople returned, not only those shown. Empty
            // when there are none.
            string count = people.Count > 0 ? people.Count.ToString() + (people.Count == 1 ? " person" : " people") : "";
            return Hn.Titled(this, "Team", count, null, body, Hn.BtnSmall(this, "Team ›", () => GoTab(2)));
        }

        FrameworkElement DrawingsCard()
        {
            // FrontCounts works from the drawing list, the context's sheets (null with no context)
            // and DrawingRole.IsSheet as the test for a sheet file.
            FrontCounts counts = FrontCounts.Of(_dwgs, _ctx == null ? null : _ctx.Sheets, new Func<string, bool>(DrawingRole.IsSheet));
            var body = new StackPanel { Margin = new Thickness(8) };
            body.Children.Add(CountLine(counts.Drawings, (counts.Drawings == 1 ? "drawing" : "drawings") + " · " + counts.Work.ToString() + " work · " + counts.SheetFiles.ToString() + (counts.SheetFiles == 1 ? " sheet file" : " sheet files")));
            body.Children.Add(CountLine(counts.Sheets, (counts.Sheets == 1 ? "sheet" : "sheets") + " · " + counts.Issued.ToString() + " issued · " + counts.NeverIssued.ToString() + " never issued"));
            // The amber warning appears only when at least one listed file is missing.
            if (counts.Missing > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = counts.Missing.ToString() + (counts.Missing == 1 ? " drawing file is" : " drawing files are") + " not where the list says",
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnAmber"),
                    Margin = new Thickness(0, 4, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            if (!string.IsNullOrEmpty(counts.LastIssue))
            {
                TextBlock last = Hn.Hint(this, "Last issue: " + Nice(counts.LastIssue) + " · " + counts.LastIssueSheets.ToString() + (counts.LastIssueSheets == 1 ? " sheet" : " sheets"));
                last.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(last);
            }
            // Failures while opening the palette's Drawings view are caught and noted, so a click
            // never throws out of the handler.
            Button open = Hn.BtnSmall(this, "Drawings ›", () =>
            {
                try
                {
                    SuitePalette view = PluginEntry.View;
                    if (view != null) view.ShowDrawings();
                }
                catch (Exception ex) { Fault.Note("ProjectInfoWindow — Drawings did not open", ex); }
            });
            return Hn.Titled(this, "Drawings and Sheets", "", null, body, open);
        }

        /// <summary>
        /// A count as a large semibold number, followed after two spaces by smaller words. The
        /// number is formatted in the invariant culture.
        /// </summary>
        FrameworkElement CountLine(int n, string words)
        {
            return new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 4),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Inlines =
                {
                    new Run(n.ToString(CultureInfo.InvariantCulture)) { FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk") },
                    new Run("  " + words) { FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2") }
                }
            };
        }

        /// <summary>
        /// Shows the count last stored in RibbonTab.HealthCount rather than recounting, which is
        /// why both hints say "as Health counted last".
        /// </summary>
        FrameworkElement HealthCard()
        {
            int count = RibbonTab.HealthCount;
            var body = new StackPanel { Margin = new Thickness(8) };
            // A positive count gets a 3-pixel amber bar down its left side; zero or below shows
            // "Nothing to look at".
            if (count > 0)
            {
                var said = new StackPanel();
                said.Children.Add(Hn.Value(this, count.ToString() + " to look at"));
                said.Children.Add(Hn.Hint(this, "as Health counted them last"));
                body.Children.Add(new Border
                {
                    Child = said,
                    BorderBrush = Hn.Br(this, "HnAmber"),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(8, 0, 0, 0)
                });
            }
            else
            {
                body.Children.Add(Hn.Value(this, "Nothing to look at"));
                body.Children.Add(Hn.Hint(this, "as Health counted last"));
            }
            Button open = Hn.BtnSmall(this, "Open Health ›", () =>
            {
                try
                {
                    SuitePalette view = PluginEntry.View;
                    if (view != null) view.ShowProjectHealth();
                }
                catch (Exception ex) { Fault.Note("ProjectInfoWindow — Health did not open", ex); }
            });
            return Hn.Titled(this, "Health", "", null, body, open);
        }

        /// <summary>
        /// Lists the five newest activity rows: a 70-pixel time column relative to now, then the
        /// words, which are trimmed with the full text in the tooltip.
        /// </summary>
        FrameworkElement LatelyCard()
        {
            var body = new StackPanel { Margin = new Thickness(8) };
            List<LatelyRow> rows = Db.LatelyList(5);
            foreach (LatelyRow row in rows)
            {
                var line = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.Children.Add(new TextBlock { Text = LatelyWords.When(row.At, DateTime.Now), FontSize = 11, Foreground = Hn.Br(this, "HnInk3") });
                var words = new TextBlock
                {
                    Text = row.Words,
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk2"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = row.Words + (string.IsNullOrEmpty(row.Who) ? "" : " · " + People.Say(row.Who))
                };
                Grid.SetColumn(words, 1);
                line.Children.Add(words);
                body.Children.Add(line);
            }
            if (rows.Count == 0)
                body.Children.Add(Hn.Hint(this, "Nothing yet: a stage moved, an issue sent, a drawing added comes here."));
            return Hn.Titled(this, "Lately", "", null, body, null);
        }

        // a 2.4 m bench, as typed in the unit
        static string BenchIn(string u)
        {
            // A null unit becomes "" and, like any unknown unit, yields "?". For example, 2.4 /
            // 0.0254 = 94.488 gives 94.49 in, and 2.4 / 0.3048 = 7.874 gives 7.874 ft.
            switch (u ?? "")
            {
                case "mm": return "2400";
                case "cm": return "240";
                case "m": return "2.4";
                case "in": return "94.49";
                case "ft": return "7.874";
                default: return "?";
            }
        }

        /// <summary>
        /// Clears and rebuilds the whole How pane: unit, site placement, title block, project
        /// folder and notes.
        /// </summary>
        void BuildHow()
        {
            PaneHow.Children.Clear();

            // `_unitRow` must be set before UnitSeg runs, because UnitSeg does nothing while it is
            // null.
            _unitRow = new StackPanel();
            UnitSeg();
            // The Unit title warns only while no unit is set.
            PaneHow.Children.Add(Pad(Hn.Titled(this, "Unit", string.IsNullOrEmpty(_unit) ? "first: nothing can be counted without it" : "", null, _unitRow, null)));

            var where = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
            where.Children.Add(KRow("Site Grid", CoordRow(), false));
            where.Children.Add(KRow("Named UCSs", UcsRow(), false));
            where.Children.Add(KRow("Project North", NorthRow(), true));
            PaneHow.Children.Add(Pad(Hn.Titled(this, "Where It Sits", _gridSays, null, where, null)));

            // The title block group sits in a ContentControl so SwitchWay can replace just that
            // group without rebuilding the pane.
            _tbHolder = new ContentControl { Content = KeyPlanGroup(), Focusable = false };
            PaneHow.Children.Add(Pad(_tbHolder));

            var folderRow = new DockPanel { LastChildFill = true, Margin = new Thickness(8, 6, 8, 6) };
            Button browse = Hn.BtnSmall(this, "Browse…", () => BrowseFolder());
            browse.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right);
            folderRow.Children.Add(browse);
            _folderBox = Cell(_folder, 0);
            _folderBox.FontFamily = new FontFamily("Consolas");
            AutomationProperties.SetName(_folderBox, "Project Folder");
            Hn.Placeholder(this, _folderBox, "where this project's files live — on the server, for every seat");
            _folderBox.ToolTip = "Where this project's files live — on the server, for every seat.";
            _folderBox.TextChanged += (s, e) =>
            {
                // Both sides are trimmed before comparing, so added leading or trailing spaces do
                // not count as a change.
                bool changed = !string.Equals(Hn.RealText(_folderBox).Trim(), (_folder ?? "").Trim(), StringComparison.Ordinal);
                _folderBox.BorderBrush = changed ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge");
                Touched("Project Folder", changed);
            };
            folderRow.Children.Add(_folderBox);
            PaneHow.Children.Add(Pad(Hn.Titled(this, "Project Folder", "", null, folderRow, null)));

            var notesPad = new Border { Padding = new Thickness(8, 6, 8, 8) };
            // `notes0` is captured once per build. The change handler compares against it until
            // the pane is built again.
            string notes0 = _p != null ? (_p.Notes ?? "") : "";
            _notes = Cell(notes0, 0);
            _notes.AcceptsReturn = true;
            _notes.TextWrapping = TextWrapping.Wrap;
            _notes.Height = NotesBoxH;
            _notes.VerticalContentAlignment = VerticalAlignment.Top;
            _notes.Padding = new Thickness(4, 3, 4, 3);
            _notes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            AutomationProperties.SetName(_notes, "Project Notes");
            Hn.Placeholder(this, _notes, "anything the next person opening this project should know");
            _notes.ToolTip = "For this project's people, never printed: anything the next person opening this project should know. The notes printed on the sheets are the General Notes, their own tab.";
            _notes.TextChanged += (s, e) =>
            {
                // Unlike the folder, notes are compared untrimmed, so a trailing space or newline
                // counts as a change.
                bool changed = !string.Equals(Hn.RealText(_notes), notes0, StringComparison.Ordinal);
                _notes.BorderBrush = changed ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge");
                Touched("Project Notes", changed);
            };
            notesPad.Child = _notes;
            PaneHow.Children.Add(Hn.Titled(this, "Project Notes", "for this project's people, never printed", null, notesPad, null));
        }

        /// <summary>
        /// The one-line description of the key plan way. For example, cuts = 1 gives "1 cut", 3
        /// gives "3 cuts", and 0 gives plain "cuts" with no number.
        /// </summary>
        internal static string KeyPlanLine(bool xrefs, string code, int cuts)
        {
            if (xrefs)
                return "Your site drawings, moved and scaled into the box by the suite; the cuts drawn over the top.";
            return "The suite draws the site and " + code + "'s " + (cuts > 0 ? cuts.ToString() + " cut" + (cuts == 1 ? "" : "s") : "cuts") + " in every key plan box, this sheet's cut filled.";
        }

        /// <summary>
        /// Builds the Title Block group: the frame way, the key plan way and a summary line.
        /// </summary>
        FrameworkElement KeyPlanGroup()
        {
            // `_kpWay0` is loaded only on the first build. Later rebuilds, such as after
            // SwitchWay, keep the user's pending choice in `_kpWay`.
            if (_kpWay0 == null)
            {
                _kpWay0 = TbProjectWords.KeyPlanWay();
                _kpWay = _kpWay0;
            }
            int cuts = 0;
            try
            {
                // Cuts are counted only with a context, a key plan and a non-empty pj_keyplan
                // setting. If counting throws, it is noted and the count stays 0.
                if (_ctx != null && _ctx.Kp != null && !string.IsNullOrEmpty(Db.GetSetting("pj_keyplan")))
                    cuts = SheetSet.Frames(_ctx.Kp).Count;
            }
            catch (Exception ex) { Fault.Note("ProjectInfoWindow.KeyPlanGroup — the cuts were not counted", ex); }
            string code = _p == null ? "the project" : _p.Code;
            bool shared = TbFrame.Shared();
            TbTeaching teach = Teaching();
            string frameFile = TitleFrame.Shown(_p, teach);
            var body = new StackPanel { Margin = new Thickness(8, 0, 8, 6) };

            _waySeg = Hn.Seg(this, new[] { "Each Sheet Its Own", "A Shared Frame" }, shared ? 1 : 0, i => SwitchWay(i == 1));
            _waySeg.Margin = new Thickness(0);
            AutomationProperties.SetName(_waySeg, "The Frame");
            _waySeg.ToolTip = "Each Sheet Its Own: every sheet carries your whole office block, all its words written on it. A Shared Frame: one frame file, " + frameFile + ", holds your block's lines, the logos and the words every sheet shares; each sheet attaches it as an overlay and writes only its own words on top. The revisions never live in the frame.";
            // The frame switch is disabled until a template has been taught with at least one box,
            // and its tooltip then explains why.
            if (teach == null || teach.Boxes.Count == 0)
            {
                _waySeg.IsEnabled = false;
                _waySeg.ToolTip = "Teach the Office Block first (Sheets ▸ The Title Block): the frame is made from it.";
            }
            body.Children.Add(KRow("The Frame", _waySeg, false));

            // Any way other than "xref" shows as the first choice. Picking a way updates the
            // tooltip and reports a change only when it differs from `_kpWay0`.
            _kpSeg = Hn.Seg(this, new[] { "Drawn From the Cuts", "Your Site Xrefs" }, _kpWay == "xref" ? 1 : 0, i =>
            {
                _kpWay = i == 1 ? "xref" : "suite";
                _kpSeg.ToolTip = KeyPlanLine(i == 1, code, cuts) + " Either way the cuts are drawn over the top.";
                Touched("Key Plan", !string.Equals(_kpWay, _kpWay0, StringComparison.Ordinal));
            });
            _kpSeg.Margin = new Thickness(0);
            AutomationProperties.SetName(_kpSeg, "Key Plan on the Title Block");
            _kpSeg.ToolTip = "Drawn: the suite draws the site and " + code + "'s " + (cuts > 0 ? cuts.ToString() + " cut" + (cuts == 1 ? "" : "s") : "cuts") + " in every sheet's key plan box, this sheet's cut filled. Your Site Xrefs: your site drawings moved and scaled into the box by the suite. Either way the cuts are drawn over the top.";
            body.Children.Add(KRow("Key Plan", _kpSeg, true));

            body.Children.Add(new TextBlock
            {
                Text = TbFrame.WayLine(shared, frameFile),
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(0, 3, 0, 0),
                ToolTip = TbFrame.WayLine(shared, frameFile) + " " + KeyPlanLine(_kpWay == "xref", code, cuts)
            });
            return Hn.Titled(this, "The Title Block", shared ? "a shared frame every sheet attaches" : "each sheet carries its own office block", null, body, null);
        }

        /// <summary>
        /// Returns the current template's teaching, or null when there is no template or reading it
        /// throws.
        /// </summary>
        static TbTeaching Teaching()
        {
            try
            {
                TbTemplate template = TbStore.Current();
                return template == null ? null : template.Teach;
            }
            catch { return null; }
        }

        /// <summary>
        /// Switches between per-sheet blocks and a shared frame. Asking for the way already in
        /// force does nothing.
        /// </summary>
        void SwitchWay(bool toShared)
        {
            if (toShared == TbFrame.Shared()) return;
            string done = FrameWay.Switch(this, _p, toShared);
            // A null result from FrameWay.Switch means nothing was done. The group is rebuilt so
            // the segment shows the way actually in force again.
            if (done == null)
            {
                _tbHolder.Content = KeyPlanGroup();
                return;
            }
            // On success the confirmation is shown, with no undo action, and then the group is
            // rebuilt and the window synced.
            _rule.Act(done + " · saved · " + (toShared ? "the frame is written now, " : "") + "the sheets follow", null);
            _tbHolder.Content = KeyPlanGroup();
            Sync();
        }

        /// <summary>
        /// Writes the key plan way only when one is chosen and it differs from the original, then
        /// adopts it as the new original.
        /// </summary>
        void SaveKeyPlanWay()
        {
            if (_kpWay == null || string.Equals(_kpWay, _kpWay0, StringComparison.Ordinal)) return;
            Db.SetSetting("pj_tb_keyplan", _kpWay);
            _kpWay0 = _kpWay;
        }

        /// <summary>
        /// Builds the Project North field and reloads its original from the pj_north_deg setting
        /// each time. If reading throws, the original is "".
        /// </summary>
        FrameworkElement NorthRow()
        {
            try { _north0 = (Db.GetSetting("pj_north_deg") ?? "").Trim(); }
            catch { _north0 = ""; }
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            _northBox = Cell(_north0, 0);
            _northBox.Width = 64;
            Hn.Number(_northBox);
            AutomationProperties.SetName(_northBox, "Project North");
            Hn.Placeholder(this, _northBox, "0.0");
            _northBox.TextChanged += (s, e) =>
            {
                string text = Hn.RealText(_northBox).Trim();
                double deg;
                // Empty text counts as valid. Otherwise the text must parse in the invariant
                // culture, so "12.5" passes and "12,5" fails.
                bool ok = text.Length == 0 || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out deg);
                bool changed = !string.Equals(text, _north0, StringComparison.Ordinal);
                // Invalid text gets the delta border and is never reported as a change. A valid
                // change turns amber.
                _northBox.BorderBrush = !ok ? Hn.Br(this, "HnDelta") : changed ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge");
                Touched("Project North", changed & ok);
            };
            row.Children.Add(_northBox);
            row.Children.Add(new TextBlock
            {
                Text = "° · every north arrow turns to it; a turned view adds its own twist",
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "Degrees, anticlockwise from the sheet's up: every title block's north arrow turns to it; a sheet whose view is turned adds its own twist."
            });
            return row;
        }

        /// <summary>
        /// Saves Project North under the same rules as the field: invalid text is silently skipped,
        /// and so is unchanged text. Clearing a non-empty value saves an empty setting.
        /// </summary>
        void SaveNorth()
        {
            if (_northBox == null) return;
            string text = Hn.RealText(_northBox).Trim();
            double deg;
            if (text.Length > 0 && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out deg)) return;
            if (string.Equals(text, _north0, StringComparison.Ordinal)) return;
            Db.SetSetting("pj_north_deg", text);
            _north0 = text;
        }

        /// <summary>
        /// A labelled row with a 108-pixel label column and the cell filling the rest. It sets the
        /// cell's alignment and margin itself. A 1-pixel divider goes under every row except one
        /// marked last.
        /// </summary>
        Border KRow(string key, FrameworkElement cell, bool last = false)
        {
            var grid = new Grid { MinHeight = 30 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = key, Style = (Style)FindResource("HnLabel"), VerticalAlignment = VerticalAlignment.Center });
            cell.VerticalAlignment = VerticalAlignment.Center;
            cell.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetColumn(cell, 1);
            grid.Children.Add(cell);
            return new Border
            {
                Child = grid,
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1)
            };
        }

        /// <summary>
        /// Rebuilds the unit row inside `_unitRow`: the 2.4 m bench sample docked right, the unit
        /// segment docked left, and the note filling the space between.
        /// </summary>
        void UnitSeg()
        {
            if (_unitRow == null) return;
            _unitRow.Children.Clear();
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(8, 6, 8, 6) };

            var bench = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            bench.Children.Add(new Rectangle { Width = 30, Height = 7, Stroke = Hn.Br(this, "HnInk2"), StrokeThickness = 1, VerticalAlignment = VerticalAlignment.Center });
            TextBlock benchNum = Hn.Number(new TextBlock
            {
                Text = BenchIn(_unit),
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 40
            });
            bench.Children.Add(benchNum);
            var benchBox = new Border
            {
                Child = bench,
                Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "A 2.4 m bench, as you would type it in " + (string.IsNullOrEmpty(_unit) ? "the project's unit" : _unit) + "."
            };
            DockPanel.SetDock(benchBox, Dock.Right);
            // Order matters in the DockPanel: the bench and segment are added first, so the note,
            // added last, takes the leftover width.
            row.Children.Add(benchBox);

            // The index is -1 when `_unit` is null or not one of Units.
            int at = Array.IndexOf(Units, _unit);
            // The handler updates this build's bench number and tooltip, reports a change against
            // `_unit0` and refreshes the note.
            Grid seg = Hn.Seg(this, Units, at, i =>
            {
                _unit = Units[i];
                Touched("Unit", !string.Equals(_unit, _unit0, StringComparison.Ordinal));
                UnitNote();
                benchNum.Text = BenchIn(_unit);
                benchBox.ToolTip = "A 2.4 m bench, as you would type it in " + _unit + ".";
            });
            seg.Width = 200;
            seg.HorizontalAlignment = HorizontalAlignment.Left;
            seg.Margin = new Thickness(0);
            seg.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(seg, Dock.Left);
            row.Children.Add(seg);

            _unitNote = new TextBlock
            {
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk2"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            row.Children.Add(_unitNote);
            _unitRow.Children.Add(row);
            // Fills the note for the unit in force when the row is built.
            UnitNote();
        }

        /// <summary>
        /// Describes the chosen unit, or warns in the delta colour while none is set. Does nothing
        /// before UnitSeg has made the note.
        /// </summary>
        void UnitNote()
        {
            if (_unitNote == null) return;
            if (string.IsNullOrEmpty(_unit))
            {
                _unitNote.Text = "Not set: nothing can be billed until you pick one";
                _unitNote.ToolTip = "Not set: pick the unit the project is drawn in. Quantities cannot be added up or billed until you do.";
                _unitNote.Foreground = Hn.Br(this, "HnDelta");
                return;
            }
            // The tooltip adds that lines stay in the chosen unit and that changing the unit
            // writes into every project drawing.
            _unitNote.Text = BillUnits.GovernsShort(_unit);
            _unitNote.ToolTip = BillUnits.GovernsWords(_unit) + "\nLines are always read in " + _unit + ", never rescaled. A change asks first and writes into every project drawing.";
            _unitNote.Foreground = Hn.Br(this, "HnInk2");
        }
    }
}
