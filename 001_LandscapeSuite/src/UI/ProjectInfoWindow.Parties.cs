/*
 * Builds the parties part of the project info window and the window's opening, loading and date
 * helpers. PaintParties redraws the whole card grid from _parties on every change, and the
 * _partyEdit set decides which cards show edit boxes and which show read-only text. Each edit goes
 * through PeopleTouched, which compares the current people and parties JSON and the title-block
 * image against the snapshots taken at the last save. SavePeople writes only what differs, but it
 * first calls SaveLogos, which copies new logos in and rewrites party.Logo, and it then asks the
 * title blocks to update. A static _open field keeps one window at a time; the constructor loads
 * codes, names, stages and the other projects before building the panes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class ProjectInfoWindow : Window
    {
        // ── the parties ─────────────────────────────────────────────
        // Two cards to a row, the add tile after the last card.
        private void PaintParties()
        {
            // The grid is rebuilt from nothing on each call, so every handler below that changes a
            // party ends by calling PaintParties again; the cards keep no state of their own
            // between paints.
            _partyHost.Children.Clear();
            _partyHost.RowDefinitions.Clear();
            // Rows for the cards plus the add tile, two to a row: 3 parties give (3 + 2) / 2 = 2
            // rows, holding two cards and then a card beside the tile; 4 parties give 3 rows, the
            // last holding only the tile.
            int rows = (_parties.Count + 2) / 2;
            for (int r = 0; r < rows; r++)
            {
                // Each card row after the first gets an 8-pixel spacer row before it, so card row
                // r lands at grid row r * 2, which the Grid.SetRow calls for cards and the tile
                // depend on.
                if (r > 0)
                    _partyHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
                _partyHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (int i = 0; i < _parties.Count; i++)
            {
                TbParty party = _parties[i];
                // _partyEdit holds the TbParty objects themselves, so a card's edit mode follows
                // that party object across repaints and removals of other parties.
                bool editing = _partyEdit.Contains(party);

                var face = new DockPanel { LastChildFill = true };
                var logoColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
                logoColumn.Children.Add(LogoSlot(party));
                // The Remove button appears only in edit mode and only while the party has a logo
                // set.
                if (editing && !string.IsNullOrEmpty(party.Logo))
                {
                    Button remove = Hn.BtnSmall(this, "Remove", () => RemoveLogo(party));
                    remove.Margin = new Thickness(0, 4, 0, 0);
                    remove.ToolTip = "Take the logo off: the party prints its words only";
                    logoColumn.Children.Add(remove);
                }
                DockPanel.SetDock(logoColumn, Dock.Left);
                face.Children.Add(logoColumn);

                var words = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
                if (editing)
                {
                    TextBox role = Hn.Box(this, party.Role, v => { party.Role = v; PeopleTouched(); });
                    Hn.Placeholder(this, role, "the role word — Owner, Structure Consultant");
                    AutomationProperties.SetName(role, "Party's Role");
                    words.Children.Add(role);

                    TextBox name = Hn.Box(this, party.Name, v => { party.Name = v; PeopleTouched(); });
                    name.Margin = new Thickness(0, 4, 0, 0);
                    Hn.Placeholder(this, name, "the name it prints");
                    AutomationProperties.SetName(name, "Party's Name");
                    words.Children.Add(name);

                    for (int w = 0; w < party.Lines.Count; w++)
                    {
                        // The index is copied so each lambda keeps its own line position instead
                        // of the loop variable's final value.
                        int at = w;
                        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 4, 0, 0) };
                        Button drop = Hn.BtnSmall(this, "✕", () =>
                        {
                            // The position is checked again at click time because the list may
                            // have shrunk since this row was drawn; an out-of-range index is
                            // skipped, yet the change is still reported and the grid repainted.
                            if (at < party.Lines.Count)
                                party.Lines.RemoveAt(at);
                            PeopleTouched();
                            PaintParties();
                        });
                        drop.ToolTip = "Take this line out";
                        drop.Margin = new Thickness(4, 0, 0, 0);
                        DockPanel.SetDock(drop, Dock.Right);
                        row.Children.Add(drop);

                        // Typing writes the value back at the captured position without
                        // repainting, so the box keeps focus; only adding or dropping a line
                        // redraws the cards.
                        TextBox line = Hn.Box(this, party.Lines[w], v =>
                        {
                            if (at < party.Lines.Count)
                                party.Lines[at] = v;
                            PeopleTouched();
                        });
                        Hn.Placeholder(this, line, at == 0 ? "the address" : "an address line or a phone — T +20 2 …");
                        AutomationProperties.SetName(line, "Party's Line " + (at + 1));
                        row.Children.Add(line);
                        words.Children.Add(row);
                    }

                    Button addLine = Hn.BtnSmall(this, "＋ Add a Line", () =>
                    {
                        // The new line starts empty, and the repaint gives it a box of its own.
                        party.Lines.Add("");
                        PeopleTouched();
                        PaintParties();
                    });
                    addLine.HorizontalAlignment = HorizontalAlignment.Left;
                    addLine.Margin = new Thickness(0, 4, 0, 0);
                    addLine.ToolTip = "Another plain line: the address, a phone, an email — printed as typed";
                    words.Children.Add(addLine);
                }
                else
                {
                    // A blank or whitespace-only name shows the dimmer "No name yet" text instead.
                    bool noName = string.IsNullOrWhiteSpace(party.Name);
                    words.Children.Add(new TextBlock
                    {
                        Text = noName ? "No name yet" : party.Name,
                        FontSize = 11.5,
                        Foreground = Hn.Br(this, noName ? "HnInk3" : "HnInk"),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    // at most three lines on the card; the rest in its tooltip
                    int shown = 0, filled = 0;
                    // Blank lines are skipped both for display and for the count: with five
                    // non-blank lines, three are shown, filled ends at 5 and shown at 3, so the
                    // tooltip below is set.
                    foreach (string text in party.Lines)
                    {
                        if (string.IsNullOrWhiteSpace(text))
                            continue;
                        filled++;
                        if (shown < 3)
                        {
                            shown++;
                            words.Children.Add(new TextBlock
                            {
                                Text = text,
                                FontSize = 11.5,
                                Foreground = Hn.Br(this, "HnInk2"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                ToolTip = text
                            });
                        }
                    }
                    if (filled > shown)
                        words.ToolTip = string.Join("\n", party.Lines.ToArray());

                    // The role is matched by its slug, and the name is compared to OfficeName()
                    // ignoring case and outer spaces; a card without a name never gets this note.
                    if (TbProjectWords.Slug(party.Role) == "mainconsultant" && !noName
                        && string.Equals(party.Name.Trim(), OfficeName(), StringComparison.OrdinalIgnoreCase))
                    {
                        words.Children.Add(new TextBlock
                        {
                            Text = "starts as your office",
                            FontSize = 10.5,
                            Foreground = Hn.Br(this, "HnInk3")
                        });
                    }
                }
                face.Children.Add(words);

                var body = new DockPanel { LastChildFill = true, Margin = new Thickness(8, 8, 8, 6) };
                // The logo note is docked to the bottom and added before the face, because with
                // LastChildFill the last child added, the face, takes the space that remains.
                TextBlock logoNote = Hn.Hint(this, LogoSays(party));
                logoNote.Margin = new Thickness(0, 6, 0, 0);
                logoNote.TextTrimming = TextTrimming.CharacterEllipsis;
                logoNote.TextWrapping = TextWrapping.NoWrap;
                logoNote.ToolTip = logoNote.Text;
                DockPanel.SetDock(logoNote, Dock.Bottom);
                body.Children.Add(logoNote);
                body.Children.Add(face);

                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                // The click reads _partyEdit at that moment rather than the captured editing flag,
                // so it always flips the party's current mode.
                Button edit = Hn.BtnSmall(this, editing ? "Done" : "Edit", () =>
                {
                    if (_partyEdit.Contains(party))
                        _partyEdit.Remove(party);
                    else
                        _partyEdit.Add(party);
                    PaintParties();
                });
                Button takeOff = Hn.BtnSmall(this, "✕", () =>
                {
                    // The party also leaves _partyEdit, so the set keeps no party that is no
                    // longer listed.
                    _parties.Remove(party);
                    _partyEdit.Remove(party);
                    PeopleTouched();
                    PaintParties();
                });
                takeOff.Margin = new Thickness(4, 0, 0, 0);
                takeOff.ToolTip = "Take this party off the project";
                buttons.Children.Add(edit);
                buttons.Children.Add(takeOff);

                // The card's title is the role as typed, or "Party" when the role is blank.
                Border card = Hn.Titled(this, string.IsNullOrWhiteSpace(party.Role) ? "Party" : party.Role, "", null, body, buttons);
                // A card in edit mode may grow past PartyCardH as lines are added; a read-only
                // card keeps that exact height, so the cards in a row line up.
                if (editing)
                    card.MinHeight = PartyCardH;
                else
                    card.Height = PartyCardH;
                card.VerticalAlignment = VerticalAlignment.Top;
                card.Margin = new Thickness(0);
                // Cards take even columns and even rows: index 3 goes to column (3 % 2) * 2 = 2
                // and row (3 / 2) * 2 = 2, the second card of the second card row.
                Grid.SetColumn(card, i % 2 * 2);
                Grid.SetRow(card, i / 2 * 2);
                _partyHost.Children.Add(card);
            }

            int count = _parties.Count;
            // With an odd count the tile shares a row with a card, so it takes the full card
            // height; with an even count it sits alone on a row as a 34-pixel strip.
            var add = new Border
            {
                Height = count % 2 == 1 ? PartyCardH : 34,
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = "Another party: Structure Consultant, Electromechanical Consultant, General Consultant, or any other",
                Child = new TextBlock
                {
                    Text = "＋ Add a Party",
                    FontSize = 11.5,
                    Foreground = Hn.Br(this, "HnInk2"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            AutomationProperties.SetName(add, "Add a Party");
            // The border only changes colour on hover; the click is handled by MouseLeftButtonUp
            // below.
            add.MouseEnter += (s, e) => add.BorderBrush = Hn.Br(this, "HnSelEdge");
            add.MouseLeave += (s, e) => add.BorderBrush = Hn.Br(this, "HnEdge");
            add.MouseLeftButtonUp += (s, e) =>
            {
                // A new party gets the first usual role not yet used and opens straight in edit
                // mode, so its boxes show on the repaint.
                var fresh = new TbParty { Role = NextPartyRole() };
                _parties.Add(fresh);
                _partyEdit.Add(fresh);
                PeopleTouched();
                PaintParties();
            };
            // The tile takes the slot after the last card: with 3 parties that is column 2, row 2,
            // beside the third card.
            Grid.SetColumn(add, count % 2 * 2);
            Grid.SetRow(add, count / 2 * 2);
            _partyHost.Children.Add(add);
        }

        // The first usual role the project has no party for yet.
        private string NextPartyRole()
        {
            // Roles are tried in this fixed order, and each is compared with every party by
            // TbProjectWords.Slug, so role texts that share a slug count as the same role.
            foreach (string role in new[] { "Owner", "Main Consultant", "Structure Consultant", "Electromechanical Consultant", "General Consultant" })
            {
                bool taken = false;
                foreach (TbParty party in _parties)
                {
                    if (TbProjectWords.Slug(party.Role) == TbProjectWords.Slug(role))
                    {
                        taken = true;
                        break;
                    }
                }
                if (!taken)
                    return role;
            }
            // Once all five usual roles are taken, each further party gets "Consultant", even if a
            // party already has it.
            return "Consultant";
        }

        private void PeopleTouched()
        {
            // Change is judged against the snapshots from the last save, not by counting edits, so
            // typing a value back to its saved form clears the flag; a null image and an empty one
            // count as the same.
            bool changed = TbPeople.PeopleJson(_people) != _people0
                || TbPeople.PartiesJson(_parties) != _parties0
                || (_image ?? "") != (_image0 ?? "");
            Touched("People and Parties", changed);
        }

        private void SavePeople()
        {
            // With no people list loaded nothing is written, not even the parties or logos.
            if (_people == null)
                return;
            string people = TbPeople.PeopleJson(_people);
            if (people != _people0)
            {
                Db.SetSetting("pj_people", people);
                _people0 = people;
            }
            // SaveLogos must run before the parties JSON is built, because it rewrites party.Logo
            // to the stored form or clears it, and the saved JSON has to carry those values.
            List<string> logoNotes = SaveLogos();
            string parties = TbPeople.PartiesJson(_parties);
            if (parties != _parties0)
            {
                Db.SetSetting("pj_parties", parties);
                _parties0 = parties;
            }
            if ((_image ?? "") != (_image0 ?? ""))
            {
                Db.SetSetting("pj_tb_image", _image ?? "");
                // Each snapshot is updated only after its setting is written, so a later
                // PeopleTouched compares against what was saved.
                _image0 = _image;
            }
            foreach (string note in logoNotes)
                Db.LatelyAdd("team", note);
            // After a save every card goes back to read-only and _rolesEdit is reset.
            _partyEdit.Clear();
            _rolesEdit = null;
            try
            {
                // The title blocks are updated only when a store is current and ActiveCarries is
                // true; a failure here is noted but does not undo the settings already written.
                if (TbStore.Current() != null && TitleBlockAct.ActiveCarries())
                    ActCommands.Run("LSTBUPDATE", () => TitleBlockAct.Update(false, false));
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.SavePeople — the title blocks were not sent", ex);
            }
        }

        // Copies new logos into the project and saves each role's logo; returns what the
        // team log should say about them.
        private List<string> SaveLogos()
        {
            var notes = new List<string>();
            // Without a project no logo is copied or written, and the returned list is empty.
            if (_p == null)
                return notes;
            // Case-insensitive keys, matching _savedLogos, so role slugs that differ only in case
            // share one entry.
            var now = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool copied = false;
            foreach (TbParty party in _parties)
            {
                if (party == null)
                    continue;
                string who = string.IsNullOrWhiteSpace(party.Role) ? "Party" : party.Role.Trim();
                // A logo not yet in stored form is copied into the project: a stored value
                // replaces the path, while a null result or an exception clears the logo and adds
                // a note saying why.
                if (!string.IsNullOrEmpty(party.Logo) && !TbProjectWords.IsStored(party.Logo))
                {
                    try
                    {
                        string stored = TbProjectWords.Store(_p.Id, party.Role, party.Logo);
                        if (stored == null)
                        {
                            notes.Add(who + "'s logo was not kept: this project keeps no files of its own");
                            party.Logo = "";
                        }
                        else
                        {
                            party.Logo = stored;
                            copied = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("ProjectInfoWindow.SaveLogos — " + who + "'s logo was not copied in", ex);
                        notes.Add(who + "'s logo was not kept: " + ex.Message);
                        party.Logo = "";
                    }
                }
                // Only the first party seen for each slug sets that slug's logo, so when two
                // parties share a role, a later party's logo is not saved.
                string slug = TbProjectWords.Slug(party.Role);
                if (!now.ContainsKey(slug))
                    now[slug] = party.Logo ?? "";
            }

            foreach (KeyValuePair<string, string> kv in now)
            {
                string before;
                _savedLogos.TryGetValue(kv.Key, out before);
                before = before ?? "";
                // Logos are compared ignoring case, so a value that differs from the saved one
                // only in case is neither written nor logged.
                if (string.Equals(before, kv.Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                Db.SetSetting("pj_party_logo_" + kv.Key, kv.Value);
                string who = WhoOf(kv.Key);
                // An empty new value logs "removed", an empty old value logs "added", and anything
                // else logs "changed".
                notes.Add(kv.Value.Length == 0 ? who + "'s logo removed"
                    : before.Length == 0 ? who + "'s logo added"
                    : who + "'s logo changed");
            }
            // Slugs that had a logo at the last save but belong to no party now get their setting
            // emptied, for example after a role is renamed or a party is taken off.
            foreach (KeyValuePair<string, string> kv in _savedLogos)
            {
                if (!now.ContainsKey(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                {
                    Db.SetSetting("pj_party_logo_" + kv.Key, "");
                    notes.Add(kv.Key + "'s logo removed");
                }
            }

            // The snapshot keeps only non-empty logos, so a removed logo has no entry and setting
            // one again later is logged as "added".
            _savedLogos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in now)
            {
                if (kv.Value.Length > 0)
                    _savedLogos[kv.Key] = kv.Value;
            }

            // Job files are packed when a logo was copied or any note was made, including notes
            // about failures; if packing fails, that is only noted.
            if (copied || notes.Count > 0)
            {
                try
                {
                    Db.PackJobFiles(_p.Id);
                }
                catch (Exception ex)
                {
                    Fault.Note("ProjectInfoWindow.SaveLogos — the logos go into the project file at its next write-back", ex);
                }
            }
            return notes;
        }

        // The role as typed for a role slug, or the slug when no party has it.
        private string WhoOf(string slug)
        {
            // The first party whose role slugs to this key and is not blank gives the role as
            // typed, trimmed.
            foreach (TbParty party in _parties)
            {
                if (party != null && TbProjectWords.Slug(party.Role) == slug && !string.IsNullOrWhiteSpace(party.Role))
                    return party.Role.Trim();
            }
            return slug;
        }

        private string _said
        {
            get { return _rule.Said; }
            // Setting the value passes it to _rule.Act with a null second argument; reading it
            // returns _rule.Said.
            set { _rule.Act(value, null); }
        }

        private List<string> Changed()
        {
            // A new list is returned, so callers cannot alter _rule's own list.
            return new List<string>(_rule.Changed);
        }

        private string _gridSays = "";
        private int _datesOpen = -1;
        private List<ProjectDrawing> _dwgs = new List<ProjectDrawing>();
        private string _north0 = "";
        private string _lit = "originator";
        private readonly Dictionary<string, Border> _partBoxes = new Dictionary<string, Border>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the parties whose cards are in edit mode; it is cleared when the people and
        /// parties are saved.
        /// </summary>
        private readonly HashSet<TbParty> _partyEdit = new HashSet<TbParty>();

        // Each role's logo as it was last saved, keyed by the role's slug — so the log says
        // a logo was added, removed or changed.
        private Dictionary<string, string> _savedLogos = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The display names of client, originator, discipline, site and volume, filled in the
        /// constructor; _names0 keeps a copy as it was loaded.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _names0 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _coord0 = "";
        private readonly InfoSaveRule _rule = new InfoSaveRule();
        private List<Project> _others = new List<Project>();

        public ProjectInfoWindow(Project p)
        {
            InitializeComponent();
            Hn.SheetSize(this);
            ResizeMode = ResizeMode.CanMinimize;
            Hn.FitScreen(this);
            _p = p;
            // The title carries the project code when a project is given.
            Title = "Project Info" + (p == null ? "" : " — " + p.Code);

            _codes = SheetSet.LoadProjectInfo();
            // a short client name stands in for a client code not yet given
            string client;
            // A missing or empty client code is filled from the project's client name when that
            // name is six characters or fewer; a four-letter name is used, a ten-letter one is
            // not.
            if ((!_codes.TryGetValue("client", out client) || string.IsNullOrEmpty(client))
                && p != null && !string.IsNullOrEmpty(p.Client) && p.Client.Length <= 6)
            {
                _codes["client"] = p.Client;
            }
            // _codes0 is a separate copy made after the client fill-in, so that value is also
            // treated as already saved.
            _codes0 = new Dictionary<string, string>(_codes, StringComparer.OrdinalIgnoreCase);

            // With no project, every name starts empty; the volume name comes from the pj_part
            // setting.
            _names["client"] = p?.Client ?? "";
            _names["originator"] = p?.Consultant ?? "";
            _names["discipline"] = p?.Type ?? "";
            _names["site"] = p?.Location ?? "";
            _names["volume"] = Db.GetSetting("pj_part") ?? "";
            foreach (KeyValuePair<string, string> kv in _names)
                _names0[kv.Key] = kv.Value;

            _unit0 = (Db.GetSetting("pj_unit") ?? "").Trim();
            _unit = _unit0;
            // The status defaults to "Active" when there is no project or its status is blank.
            _status = p == null || string.IsNullOrWhiteSpace(p.Status) ? "Active" : p.Status;
            _folder = Db.GetSetting("pj_folder") ?? "";
            _coord0 = (Db.GetSetting("pj_coord_system") ?? "").Trim();
            _stages = p == null ? new List<ProjectStage>() : Db.GetStages(p.Id);
            try
            {
                // The other projects exclude this one; if loading them fails, the list stays empty
                // and the window still opens.
                foreach (Project other in Db.GetProjects())
                {
                    if (p == null || other.Id != p.Id)
                        _others.Add(other);
                }
            }
            catch
            {
            }

            // BuildCtx runs before Build, so the panes have the sheet context when they are built.
            BuildCtx();
            Build();
            // Closing is treated as saved only when Save returns true and _rule.Count is zero.
            Hn.GuardClose(this, "Project Info", () => Changed(), () => Save() && _rule.Count == 0, null);
            // The static _open is cleared only if it still points to this window, so closing an
            // older window cannot clear a newer one.
            Closed += (s, e) =>
            {
                if (_open == this)
                    _open = null;
            };
        }

        public static bool Open(Window owner)
        {
            return Open(owner, 0);
        }

        public static bool Open(Window owner, int tab)
        {
            bool result = OpenWindow(owner);
            // The tab is chosen on whichever window _open holds after opening, which may be an
            // existing window brought forward.
            if (tab > 0 && _open != null)
            {
                try
                {
                    _open.GoTab(tab);
                }
                catch (Exception ex)
                {
                    Fault.Note("ProjectInfoWindow — the door's tab was not shown", ex);
                }
            }
            return result;
        }

        // One window per project: the same project is brought forward, another one replaces it.
        private static bool OpenWindow(Window owner)
        {
            Project current = Db.GetCurrentProject();
            // Without a current project the user is told so and no window opens.
            if (current == null)
            {
                MessageBox.Show("No project is selected. Pick or create one first.", "Project Info",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            if (_open != null)
            {
                // A window that is already open on the same project is restored from minimized and
                // activated instead of being opened again.
                if (_open._p != null && _open._p.Id == current.Id)
                {
                    try
                    {
                        if (_open.WindowState == WindowState.Minimized)
                            _open.WindowState = WindowState.Normal;
                        _open.Activate();
                    }
                    catch
                    {
                    }
                    return false;
                }
                try
                {
                    // A window on another project is closed first; exceptions from the close are
                    // ignored.
                    _open.Close();
                }
                catch
                {
                }
                // If _open is still set after Close, the close did not finish and its Closed
                // handler did not run, so the old window stays and no new one opens.
                if (_open != null)
                    return false;
            }

            ProjectInfoWindow window;
            try
            {
                window = new ProjectInfoWindow(current);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow did not open", ex);
                MessageBox.Show("Project Info did not open: " + ex.Message, "Project Info",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (owner != null)
            {
                try
                {
                    // If the owner cannot be set, the window is treated as having none, so the
                    // branch below still centres it.
                    window.Owner = owner;
                }
                catch
                {
                    owner = null;
                }
            }
            if (owner == null)
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                try
                {
                    // Without an owner window, the host application's main window handle is set as
                    // the native owner; a failure is ignored.
                    new WindowInteropHelper(window).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch
                {
                }
            }
            // _open is set before Show, so a second call during showing finds this window.
            _open = window;
            window.Show();
            return false;
        }

        private void BuildCtx()
        {
            try
            {
                List<ProjectSheet> sheets = _p == null ? new List<ProjectSheet>() : Db.GetSheets(_p.Id);
                List<ProjectDrawing> drawings = _p == null ? new List<ProjectDrawing>() : Db.GetProjectDrawings(_p.Id);
                _ctx = new SheetSet.Ctx
                {
                    P = _p,
                    Cats = SheetSet.LoadCats(),
                    Kp = SheetSet.LoadKeyPlan(),
                    Nm = SheetSet.LoadNaming(),
                    Sheets = sheets,
                    DwgCat = SheetSet.DrawingCats(drawings),
                    Stage = CurrentStage()
                };
            }
            catch (Exception ex)
            {
                // On failure the context falls back to empty naming, categories, key plan, sheets
                // and drawing categories, so the panes can still build; Stage is left unset here.
                Fault.Note("ProjectInfoWindow.BuildCtx", ex);
                _ctx = new SheetSet.Ctx
                {
                    P = _p,
                    Nm = new SheetSet.Naming(),
                    Cats = new SheetSet.Cats(),
                    Kp = new SheetSet.KeyPlan(),
                    Sheets = new List<ProjectSheet>(),
                    DwgCat = new Dictionary<string, string>()
                };
            }
        }

        // A numbered sheet to show examples with, a cut one first.
        private ProjectSheet Sample()
        {
            // A sheet that is cut and numbered is preferred, then any numbered sheet; null when
            // there is none or no sheet list.
            if (_ctx != null && _ctx.Sheets != null)
            {
                foreach (ProjectSheet sheet in _ctx.Sheets)
                {
                    if (sheet.Cut > 0 && SheetSet.NumberOf(sheet) > 0)
                        return sheet;
                }
                foreach (ProjectSheet sheet in _ctx.Sheets)
                {
                    if (SheetSet.NumberOf(sheet) > 0)
                        return sheet;
                }
            }
            return null;
        }

        private ProjectSheet SampleOrFirst()
        {
            ProjectSheet sample = Sample();
            if (sample != null)
                return sample;
            string discipline = _ctx != null && _ctx.Cats != null && _ctx.Cats.All().Count > 0 ? _ctx.Cats.All()[0] : "General";
            return new ProjectSheet { Number = "001", Layout = "Layout1", Path = "", Cut = 1, Discipline = discipline };
        }

        // The last stage that has started and not been completed.
        private string CurrentStage()
        {
            string stage = null;
            // The last such stage in list order wins: if B and C have both started and neither has
            // completed, C is returned.
            foreach (ProjectStage s in _stages)
            {
                if (!string.IsNullOrWhiteSpace(s.Started) && string.IsNullOrWhiteSpace(s.Completed))
                    stage = s.Stage;
            }
            return stage ?? "";
        }

        private ProjectStage StageOf(string name)
        {
            foreach (ProjectStage s in _stages)
            {
                if (string.Equals(s.Stage, name, StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            return null;
        }

        // ── dates ───────────────────────────────────────────────────
        private static DateTime? Day(string iso)
        {
            DateTime day;
            // The exact yyyy-MM-dd form is tried first, then a looser invariant-culture parse;
            // text that fits neither gives null.
            if (DateTime.TryParseExact((iso ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return day;
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return day;
            return null;
        }

        private static string Nice(string iso)
        {
            DateTime? day = Day(iso);
            // Text that cannot be read as a date is returned as given, and null becomes empty.
            return day.HasValue ? day.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : iso ?? "";
        }

        // How long from one day to another (or to today), in days, weeks or months.
        private static string Span(string fromIso, string toIso)
        {
            DateTime? from = Day(fromIso);
            if (!from.HasValue)
                return "";
            // An empty end means today, and an end that cannot be read also falls back to today.
            DateTime to = string.IsNullOrEmpty(toIso) ? DateTime.Today : Day(toIso) ?? DateTime.Today;
            // The difference is rounded to whole days; zero or less, an end before the start
            // included, gives "today". For example, 10 days gives "1 week", 62 days gives 8 weeks,
            // and 63 days gives 9 weeks, which is not under 9, so 63 / 30 = 2 and "2 months".
            int days = (int)Math.Round((to.Date - from.Value.Date).TotalDays);
            if (days <= 0)
                return "today";
            if (days < 7)
                return days + " day" + (days == 1 ? "" : "s");
            int weeks = days / 7;
            if (weeks < 9)
                return weeks + " week" + (weeks == 1 ? "" : "s");
            int months = days / 30;
            return months + " month" + (months == 1 ? "" : "s");
        }

        // ── the panes ───────────────────────────────────────────────
        private void Build()
        {
            // _loading stays true while the panes are built and is reset in finally even if a
            // build step throws; UnitNote and Sync run only after all six build steps finish.
            _loading = true;
            try
            {
                BuildLeft();
                BuildFront();
                BuildNumber();
                BuildTeam();
                BuildHow();
                BuildNotes();
            }
            finally
            {
                _loading = false;
            }
            UnitNote();
            Sync();
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, so only changes raised
            // by Tabs itself switch the pane.
            if (e.OriginalSource != Tabs)
                return;
            ShowTab(Tabs.SelectedIndex);
        }

        private void ShowTab(int i)
        {
            // Nothing is done while PaneFront is still unset.
            if (PaneFront == null)
                return;
            // Tab indexes 0 to 4 map to the front, number, team, how and notes panes; any other
            // index hides all five.
            PaneFront.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
            PaneNumber.Visibility = i == 1 ? Visibility.Visible : Visibility.Collapsed;
            PaneTeam.Visibility = i == 2 ? Visibility.Visible : Visibility.Collapsed;
            PaneHow.Visibility = i == 3 ? Visibility.Visible : Visibility.Collapsed;
            PaneNotes.Visibility = i == 4 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void GoTab(int i)
        {
            // Setting SelectedIndex raises Tabs_SelectionChanged, which shows the matching pane.
            if (Tabs != null)
                Tabs.SelectedIndex = i;
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            if (SendMenu == null)
                return;
            // The menu opens below the send button each time it is clicked.
            SendMenu.PlacementTarget = SendBtn;
            SendMenu.Placement = PlacementMode.Bottom;
            SendMenu.IsOpen = true;
        }
    }
}
