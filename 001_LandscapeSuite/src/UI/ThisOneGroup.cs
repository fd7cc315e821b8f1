/*
 * Two pieces of the Studio's side panel live here. ThisOneGroup takes a picked set of copies,
 * builds their panel group, ledger view and ledger doors, and keeps what the user has typed in its
 * text boxes, the Let Go flag and the comments typed behind a door. Each act goes through
 * ActCommands.Run under its command name. AfterAct then reads the same handles back from the
 * active drawing, swaps in the fresh pick and view, and posts the rebuild and status line to the
 * dispatcher. ThumbPeek keeps one shared popup and a dwell timer, and shows a planting's picture
 * beside any row or tile the mouse has rested on for 400 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing.SiteUse;
using LandscapeSuite.Drawing.Types;

namespace LandscapeSuite.UI
{
    // What the mouse is on, on the Studio's right edge: its fixed values, the ones that
    // can be edited and the ways to change it. After every act the copy is read again.
    internal sealed class ThisOneGroup
    {
        /// <summary>
        /// Private, so For is the only way in. A null say or rebuild becomes a no-op, so later
        /// calls need no null checks. _v is worked out once here from the pieces, and AfterAct
        /// replaces it after every act.
        /// </summary>
        ThisOneGroup(FrameworkElement w, ThisOnePick.Picked p, Action<string, bool> say, Action rebuild)
        {
            _w = w;
            _p = p;
            _say = say ?? ((s, a) => { });
            _rebuild = rebuild ?? (() => { });
            _v = PieceProps.View(p.Pieces);
        }

        internal ThisOnePick.Picked Picked { get { return _p; } }

        internal void SaveNow() { Save(); }

        internal static ThisOneGroup For(FrameworkElement w, ThisOnePick.Picked p, Action<string, bool> say, Action rebuild)
        {
            // Returns null when there is no element, no pick or no pieces, so callers must check
            // for null. Because at least one piece is guaranteed, Domain can read Pieces[0]
            // without a guard.
            return w == null || p == null || p.Pieces == null || p.Pieces.Count == 0
                ? null : new ThisOneGroup(w, p, say, rebuild);
        }

        // The names whose boxes are filled in, for the confirm before a copy is replaced.
        internal List<string> Unsaved()
        {
            var names = new List<string>();
            // Uses the same Edit() that Save writes, so the names listed are exactly what a save
            // would change. Offset and Comments count when their edit values are non-null, and
            // Host counts while Let Go is pending.
            var e = Edit();
            if (e.Offset != null) names.Add("Offset");
            if (e.Comments != null) names.Add("Comments");
            if (e.LetGoHost) names.Add("Host");
            return names;
        }

        string Domain
        {
            get
            {
                var first = _p.Pieces[0];
                // When the pieces share one domain, that domain is returned, else "". For example,
                // one "soft" piece and one "hard" piece give "", so a mixed pick is never treated
                // as soft.
                return _p.Pieces.All(x => x.Domain == first.Domain) ? first.Domain : "";
            }
        }
        /// <summary>
        /// True as soon as one piece is a run. It gates the run's own act and goes to ThisOne.Rows
        /// and ThisOne.Acts.
        /// </summary>
        bool AnyRun { get { return _p.Pieces.Any(x => x.IsRun); } }

        internal System.Windows.Controls.Border Build()
        {
            var stack = new StackPanel();
            var table = Hn.Table(_w, 110);
            // Of these rows, only "Host" is checked here. It decides whether the host buttons and
            // the Offset box exist at all. Without that row, _offset stays null and Edit sends an
            // empty offset.
            var rows = ThisOne.Rows(Domain, AnyRun);
            Hn.RowCell(_w, table, "Set-Out No.", Hn.Value(_w, _v.SetOutWords));
            var usage = new DockPanel { LastChildFill = true };
            var alloc = Hn.BtnSmall(_w, "Usage Allocation…", Allocate);
            alloc.ToolTip = "Usage Allocation on this copy (LSUSAGE)";
            DockPanel.SetDock(alloc, Dock.Right);
            usage.Children.Add(alloc);
            usage.Children.Add(Hn.Value(_w, ThisOne.UsageWords(_p.Usages)));
            Hn.RowCell(_w, table, "Usage", usage);
            if (rows.Contains("Host"))
            {
                var host = new DockPanel { LastChildFill = true };
                var hostButtons = new StackPanel { Orientation = Orientation.Horizontal };
                var pick = Hn.BtnSmall(_w, "Pick Host…", PickHost);
                pick.ToolTip = "Pick its host in the drawing: a tree, a run, a line (LSTHISONEHOST, one Ctrl+Z)";
                pick.Margin = new Thickness(0, 0, 4, 0);
                hostButtons.Children.Add(pick);
                // Let Go only sets a flag and writes nothing. The host is dropped on the next
                // Save, which clears the flag, and until then Unsaved reports "Host".
                var letGo = Hn.BtnSmall(_w, "Let Go", () => { _letGo = true;
                    _say("Let Go: Save This One forgets the host.", true); });
                // Only enabled when there is a host to let go: one host, or hosts that differ
                // across the pieces.
                letGo.IsEnabled = !string.IsNullOrEmpty(_v.Host) || _v.HostVaries;
                hostButtons.Children.Add(letGo);
                DockPanel.SetDock(hostButtons, Dock.Right);
                host.Children.Add(hostButtons);
                host.Children.Add(Hn.Value(_w, ThisOne.HostWords(_v)));
                Hn.RowCell(_w, table, "Host", host);
                string ow = ThisOne.OffsetWords(_v);
                // A "Fill" offset shows as an empty box, matching the tooltip's rule that empty
                // means Fill. The change callback does nothing, because the text is read only when
                // Edit runs.
                _offset = Hn.Box(_w, ow == "Fill" ? "" : ow, _ => { });
                _offset.ToolTip = "From its host, in mm: the piece moves along the line from its host. Empty says Fill.";
                Hn.RowCell(_w, table, "Offset (mm)", _offset);
            }
            // When the pieces' comments differ, the box shows "Varies". The same word is the
            // second argument Edit passes to PieceProps.EditOf.
            _comments = Hn.Box(_w, _v.CommentsVaries ? "Varies" : (_v.Comments ?? ""), _ => { });
            _comments.ToolTip = "Kept on this copy, read on the hover card (250 characters)";
            Hn.RowCell(_w, table, "Comments", _comments);
            if (!string.IsNullOrEmpty(_p.Footing))
                Hn.RowCell(_w, table, "Footing", Hn.Value(_w, _p.Footing));
            // the run's own facts
            if (_v.Run != null)
                foreach (var row in PieceProps.RunRows(_v.Run, _v.Runs))
                    Hn.RowCell(_w, table, row.Key, Hn.Value(_w, row.Value));
            stack.Children.Add(table);
            // what may touch the copy: the run's own act, the typed acts, the hint
            // and the one save of the writeable values
            var actsHere = ThisOne.Acts(Domain, AnyRun, _v.AnyPath,
                !string.IsNullOrEmpty(_v.Host) || _v.HostVaries,
                _v.Run == null ? "" : _v.Run.Kind, _v.Runs);
            UIElement act = null;
            // RunTypeAct is called on every Build. If it throws, the fault is noted and the group
            // is still built without that act.
            if (AnyRun && RunTypeAct != null)
            {
                try { act = RunTypeAct(); }
                catch (Exception ex)
                {
                    Fault.Note("ThisOneGroup — the run's Properties door was not built", ex);
                }
            }
            // The act row is added only when there is at least one button to put in it.
            if (actsHere.Count > 0 || act != null)
            {
                var actWrap = new WrapPanel { Margin = new Thickness(8, 6, 8, 0) };
                if (act != null) actWrap.Children.Add(act);
                foreach (var a in actsHere)
                {
                    var name = a;
                    // Each button hands its own name to Act, which picks the command by that name.
                    var btn = Hn.BtnSmall(_w, a, () => Act(name));
                    btn.Margin = new Thickness(0, 0, 4, 4);
                    // The tooltip is chosen by the act's name. Any name not listed gets the
                    // face-its-path text.
                    btn.ToolTip = a == "Flip Side" ? "Its back goes to the other side of its face, its pieces laid again (LSRUNFLIP, one Ctrl+Z)"
                        : a == "Re-Lay" ? "Its pieces laid again by its rule on its line as it is now (LSRELAYRUN, one Ctrl+Z)"
                          : a == "Aim at Its Tree" ? "Turn it to face its tree (LSTHISONESAVE, one Ctrl+Z)"
                            : "Turn it to face its path: its host, else the line it was laid along (LSTHISONESAVE, one Ctrl+Z)";
                    actWrap.Children.Add(btn);
                }
                stack.Children.Add(actWrap);
            }
                // The comparison ignores case. A mixed pick has an empty Domain, so it gets the
                // Turn and Flip hint.
                bool soft = string.Equals(Domain, "soft", StringComparison.OrdinalIgnoreCase);
            var hint = Hn.Hint(_w, soft ? "No Facing, Flip or Host: a plant has none" : "Turn and Flip: AutoCAD's Rotation and Scale in Properties");
            hint.Margin = new Thickness(8, 4, 8, 0);
            stack.Children.Add(hint);
            var btns = new WrapPanel { Margin = new Thickness(8, 6, 8, 8) };
            // When SaveInFoot is set, no save button is built here. SaveNow runs the same Save
            // from outside.
            if (!SaveInFoot)
            {
                var save = Hn.BtnSmall(_w, ThisOne.SaveWord(_p.Pieces.Count), Save);
                save.ToolTip = "LSTHISONESAVE: these values on the copy, one Ctrl+Z";
                save.Margin = new Thickness(0, 0, 4, 4);
                btns.Children.Add(save);
            }
            var sel = Hn.BtnSmall(_w, "Select in Drawing", Select);
            sel.Margin = new Thickness(0, 0, 4, 4);
            btns.Children.Add(sel);
            stack.Children.Add(btns);
            return Hn.Group(_w, "This One", ThisOne.CountWords(_p.Pieces.Count, _p.Drawing), "ok", stack, true);
        }

        PieceEdit Edit()
        {
            // The offset sent is "" when there is no Offset box. It is also "" when the box is
            // blank, the copy had no offset and the offsets did not vary. Otherwise the box text
            // is sent as typed, so blanking a box that held 300 sends blank text. Comments come
            // from the side box if it was built, else from the ledger door's typed text, else from
            // the stored comments.
            return PieceProps.EditOf(_v, "Varies", null,
                _offset == null ? "" : (_offset.Text.Trim().Length == 0 && _v.Offset == null && !_v.OffsetVaries ? "" : _offset.Text),
                _comments != null ? _comments.Text : (_commentsTyped ?? _v.Comments ?? ""), _letGo);
        }

        internal void SelectNow() { Select(); }

        // The ledger view of the copy: the set-out number, its usage, its comments,
        // its footing and the rotation note.
        internal System.Windows.Controls.Border BuildLedger(CardFrame f, Action<string> open)
        {
            var body = new StackPanel();
            // The set-out number is shown as read only. It has no door, unlike usage and comments.
            f.LedgerRow(body, "setout", "Set-Out No.",
                f.Words(_v.SetOutWords + "   read only", false, "HnInk2"));
            string us = ThisOne.UsageWords(_p.Usages);
            f.LedgerRow(body, "usage", "Usage",
                f.Words(string.IsNullOrEmpty(us) ? "none yet" : us, false,
                    string.IsNullOrEmpty(us) ? "HnInk3" : "HnInk"), () => open("usage"));
            // Typed-but-unsaved comments from the door come first, so the ledger shows them before
            // Save.
            string cs = _commentsTyped ?? (_v.CommentsVaries ? "Varies" : (_v.Comments ?? ""));
            f.LedgerRow(body, "comments", "Comments",
                f.Words(cs.Length == 0 ? "none" : cs, false, cs.Length == 0 ? "HnInk3" : "HnInk"),
                () => open("comments"));
            if (!string.IsNullOrEmpty(_p.Footing))
                f.LedgerRow(body, "footing", "Footing", f.Words(_p.Footing, false, "HnInk"));
            bool soft = string.Equals(Domain, "soft", StringComparison.OrdinalIgnoreCase);
            f.LedgerNote(body, null,
                (soft ? "No Facing, Flip or Host: a plant has none" : "Turn and Flip: AutoCAD's Rotation and Scale in Properties") + ".", false);
            // The subtitle is the set-out words plus the drawing's file name without folder or
            // extension. For example, "Site Plan.dwg" gives " in Site Plan". With no drawing,
            // nothing is added.
            return f.LedgerGroup("This One", _v.SetOutWords
                + (string.IsNullOrEmpty(_p.Drawing) ? "" : " in " + System.IO.Path.GetFileNameWithoutExtension(_p.Drawing)), body, false);
        }

        // Usage and Comments behind their own doors. Usage is picked on the drawing
        // (LSUSAGE), Comments typed into a real field.
        internal bool LedgerDoor(Panel host, CardFrame f, string door, Action back)
        {
            // Returns true when it built the door asked for. It returns false for any other door
            // name, leaving host untouched.
            if (door == "usage")
            {
                host.Children.Add(f.CrumbBar("This One", "Usage", "what " + _v.SetOutWords + " is for on the plan", back));
                var body = new StackPanel();
                // A null usage list is read as empty. Blank entries are dropped and duplicates
                // shown once.
                var had = (_p.Usages ?? new List<string>()).Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
                foreach (var u in had)
                    f.PickRow(body, f.Words(u, false, "HnInk"), f.Words(_v.SetOutWords, false, "HnInk2"), true, null, 170);
                if (had.Count == 0) f.LedgerText(body, "No use on this copy yet.");
                f.LedgerRow(body, null, "New Use…", f.Words("Usage Allocation: picks it in the drawing (LSUSAGE)", false, "HnInk3"), Allocate);
                host.Children.Add(f.LedgerBar("This Project's Planting Uses", "the schedule groups by these", body));
                f.LedgerText(host, "Usage Allocation keeps it on this copy, one Ctrl+Z.");
                return true;
            }
            if (door == "comments")
            {
                host.Children.Add(f.CrumbBar("This One", "Comments", "kept on this copy, read on the hover card", back));
                // Starts from typed text, else "Varies" or the stored comments. Every keystroke
                // lands in _commentsTyped. Edit reads it only when the side panel's _comments box
                // was never built; when both exist, the side box text wins.
                var box = Hn.Box(_w, _commentsTyped ?? (_v.CommentsVaries ? "Varies" : (_v.Comments ?? "")), _ => { });
                box.MaxLength = 250;
                box.Margin = new Thickness(12, 6, 12, 8);
                box.Height = 24;
                AutomationProperties.SetName(box, "Comments");
                box.TextChanged += (s, e) => { _commentsTyped = box.Text; };
                host.Children.Add(f.LedgerBar("Comments", "250 characters", box));
                f.LedgerText(host, "Save This One keeps it on " + _v.SetOutWords + " only.");
                return true;
            }
            return false;
        }

        List<string> Handles()
        {
            // The handles are read afresh on each act. They are the key AfterAct uses to find the
            // same copies again.
            return _p.Pieces.Select(x => x.Handle).ToList();
        }

        void Act(string name)
        {
            var hs = Handles();
            if (name == "Flip Side")
            {
                // Flip and Re-Lay need the run's id. Without one they return silently, with no
                // command and no message.
                string id = _v.Run == null ? "" : _v.Run.RunId;
                if (string.IsNullOrEmpty(id)) return;
                ActCommands.Run("LSRUNFLIP", () =>
                {
                    PieceAct.FlipRun(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, id);
                    AfterAct(hs, "Flipped — one Ctrl+Z takes it back.");
                });
                return;
            }
            if (name == "Re-Lay")
            {
                string id = _v.Run == null ? "" : _v.Run.RunId;
                if (string.IsNullOrEmpty(id)) return;
                ActCommands.Run("LSRELAYRUN", () =>
                {
                    PieceAct.RelayRun(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, id);
                    AfterAct(hs, "Laid again — one Ctrl+Z takes it back.");
                });
                return;
            }
            // Every act name besides the two run acts runs the same edit with Way set to
            // TowardPath. The name only changes the status line.
            var e = new PieceEdit { Way = FacingWay.TowardPath };
            ActCommands.Run("LSTHISONESAVE", () =>
            {
                PieceAct.Save(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, hs, e);
                AfterAct(hs, (name == "Aim at Its Tree" ? "Aimed at its tree" : "Turned toward its path") + " — one Ctrl+Z takes it back.");
            });
        }

        void Save()
        {
            var e = Edit();
            // When the edit holds nothing, nothing is run; the user only gets a message.
            if (!e.Any) { _say("Nothing to save on this copy.", false); return; }
            var hs = Handles();
            // The flag is cleared before the command is queued, so a second Save does not repeat
            // the let-go. The edit e already carries it.
            _letGo = false;
            ActCommands.Run("LSTHISONESAVE", () =>
            {
                PieceAct.Save(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, hs, e);
                AfterAct(hs, "Saved — one Ctrl+Z takes it back.");
            });
        }

        void PickHost()
        {
            var hs = Handles();
            ActCommands.Run("LSTHISONEHOST", () =>
            {
                PieceAct.PickHost(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, hs);
                AfterAct(hs, "Host picked — one Ctrl+Z takes it back.");
            });
        }

        void AfterAct(List<string> hs, string line)
        {
            try
            {
                // The same handles are read back with the pick's ItemId. The fresh pick replaces
                // the old one only if it still has pieces; otherwise the old pick and view stay.
                var p = ThisOnePick.Read(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, hs, _p.ItemId, true);
                if (p != null && p.Pieces.Count > 0) { _p = p; _v = PieceProps.View(p.Pieces); }
            }
            catch (Exception ex) { Fault.Note("ThisOneGroup — the copy was not read again", ex); }
            // The rebuild and the status line are posted to the element's dispatcher, so they run
            // on the UI thread after the command's callback returns. A failed read still rebuilds
            // and reports.
            _w.Dispatcher.BeginInvoke(new Action(() => { _rebuild(); _say(line, false); }));
        }

        void Allocate()
        {
            try
            {
                var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null) return;
                // Handles are turned into object ids in the active document's database. An empty
                // result means none of them are found in the drawing in front.
                var ids = SizeFollow.ByHandles(document.Database, Handles()).ToArray();
                if (ids.Length == 0) { _say("This copy is not in the drawing in front.", true); return; }
                UsageMenu.Hand(document, ids, "LSUSAGE");
            }
            catch (Exception ex) { Fault.Note("ThisOneGroup — Usage Allocation was not started", ex); }
        }

        void Select()
        {
            try
            {
                var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null) return;
                var ids = SizeFollow.ByHandles(document.Database, Handles()).ToArray();
                if (ids.Length == 0) { _say("This copy is not in the drawing in front.", true); return; }
                // The selection is set under UndoGroup.ReadLock. Focusing the drawing view is
                // tried, and any failure there is ignored.
                using (UndoGroup.ReadLock(document)) document.Editor.SetImpliedSelection(ids);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                // For example, three ids give "3 copies are selected in the drawing."
                _say(ids.Length == 1 ? "This copy is selected in the drawing."
                    : ids.Length + " copies are selected in the drawing.", false);
            }
            catch (Exception ex) { Fault.Note("ThisOneGroup — the copy was not selected", ex); }
        }

        readonly FrameworkElement _w;
        readonly Action<string, bool> _say;
        readonly Action _rebuild;
        /// <summary>
        /// Replaced by AfterAct after each act, together with _v, so both always describe the same
        /// pieces.
        /// </summary>
        ThisOnePick.Picked _p;
        PieceView _v;
        TextBox _comments, _offset;
        /// <summary>
        /// Set by Let Go and cleared by Save. It is passed into every Edit, so Unsaved shows Host
        /// while it is set.
        /// </summary>
        bool _letGo;
        internal bool SaveInFoot;
        // the run's own act, handed in from outside. Built again on every rebuild.
        internal System.Func<UIElement> RunTypeAct;
        /// <summary>
        /// Null until something is typed in the comments door. After that it wins over the stored
        /// comments in the ledger and, when there is no side box, in Edit.
        /// </summary>
        string _commentsTyped;
    }

    // ThumbPeek — the picture a plant is planned from, shown beside the cursor while it
    // rests on a palette row. The row last settled on is the one drawn, so moving on hides
    // the last and a plant with no picture shows nothing.
    internal static class ThumbPeek
    {
        // One popup shared by every row. All of this runs on the dispatcher.
        static System.Windows.Controls.Primitives.Popup _pop;
        /// <summary>
        /// The image, caption and note fields are created once by Build and refilled on each Show.
        /// </summary>
        static System.Windows.Controls.Image _img;
        static System.Windows.Controls.TextBlock _cap, _sub;
        static System.Windows.Threading.DispatcherTimer _dwell;
        /// <summary>
        /// The row the mouse last entered. Show does nothing once it is null or hidden.
        /// </summary>
        static System.Windows.FrameworkElement _over;
        static string _path, _caption, _note;
        /// <summary>
        /// PeekHeight is used only to keep the card inside the window. PeekWidth caps the image and
        /// both text lines.
        /// </summary>
        const double PeekWidth = 220, Gap = 8, PeekHeight = 222;

        // The picture for a planting's peek: a photo put on the planting, else one of
        // its stored photos, else a picture taken of it from the drawing (HdSnapshot),
        // else the small thumb taken when it was gathered. None says there is nothing
        // to show, and the row stays as it was.
        internal static string BestPicture(LandscapeSuite.Data.BlockDef def)
        {
            // Each source is tried in its own try, so a failure is noted and the next source is
            // tried. The order is the planting's photo, then its stored photos, then the HD
            // snapshot's cache path, then the thumb. A path counts only if the file exists now;
            // null means no source had one.
            if (def == null) return null;
            LandscapeSuite.Core.Perf.CountPictureAsk();
            try
            {
                if (!string.IsNullOrEmpty(def.PhotoPath) && System.IO.File.Exists(def.PhotoPath)) return def.PhotoPath;
            }
            catch (System.Exception ex) { Fault.Note("ThumbPeek — the photo was not read", ex); }
            try
            {
                foreach (var photo in LandscapeSuite.Data.Db.GetBlockPhotos(def.Id))
                    if (!string.IsNullOrEmpty(photo) && System.IO.File.Exists(photo)) return photo;
            }
            catch (System.Exception ex) { Fault.Note("ThumbPeek — the photos were not read", ex); }
            try
            {
                string snap = LandscapeSuite.Core.HdSnapshot.CachePath(def.Id);
                if (!string.IsNullOrEmpty(snap) && System.IO.File.Exists(snap)) return snap;
            }
            catch (System.Exception ex) { Fault.Note("ThumbPeek — the HD snapshot was not found", ex); }
            try
            {
                if (!string.IsNullOrEmpty(def.ThumbPath) && System.IO.File.Exists(def.ThumbPath)) return def.ThumbPath;
            }
            catch (System.Exception ex) { Fault.Note("ThumbPeek — the thumbnail was not found", ex); }
            return null;
        }

        internal static void Attach(System.Windows.FrameworkElement row, LandscapeSuite.Data.BlockDef def, string note)
        {
            if (row == null || def == null) return;
            // The picture is chosen once, when the row is attached. A row with no picture gets no
            // mouse handlers at all, so hovering it never opens or closes the card.
            string path = BestPicture(def);
            if (string.IsNullOrEmpty(path)) return;       // nothing to show, so nothing to wire
            string name = def.Name;
            row.MouseEnter += (s, e) => Arm(row, path, name, note);
            row.MouseLeave += (s, e) => Disarm(row);
        }

        // Any element can carry the peek — the planting grids' species tiles use this; it
        // needs the picture to hand and a caption and a note to carry beside it.
        internal static void Attach(System.Windows.FrameworkElement tile, string picturePath, string caption, string note)
        {
            if (tile == null || string.IsNullOrEmpty(picturePath)) return;
            // The file is checked once at attach time. If the check throws, the tile gets no peek.
            try { if (!System.IO.File.Exists(picturePath)) return; } catch { return; }
            tile.MouseEnter += (s, e) => Arm(tile, picturePath, caption, note);
            tile.MouseLeave += (s, e) => Disarm(tile);
        }

        static void Arm(System.Windows.FrameworkElement row, string path, string caption, string note)
        {
            // The latest row and its texts overwrite the last ones. Only what was armed last can
            // be shown.
            _over = row; _path = path; _caption = caption; _note = note;
            if (_dwell == null)
            {
                _dwell = new System.Windows.Threading.DispatcherTimer
                { Interval = System.TimeSpan.FromMilliseconds(400) };
                _dwell.Tick += (s, e) => { _dwell.Stop(); Show(); };
            }
            // Stopping and restarting resets the 400 ms wait. A row crossed in under 400 ms is
            // replaced by the next before the timer ticks.
            _dwell.Stop();
            _dwell.Start();   // the dwell: rows passed through while the mouse travels are not wanted
        }

        static void Disarm(System.Windows.FrameworkElement row)
        {
            if (_dwell != null) _dwell.Stop();
            // _over is cleared only when the row leaving is the one armed. If a new row was
            // entered before the old one's leave, the new row stays armed, though the card is
            // hidden and the timer stopped.
            if (_over == row) _over = null;
            Hide();
        }

        static void Show()
        {
            try
            {
                // The row may have been hidden during the dwell, and then nothing opens.
                if (_over == null || !_over.IsVisible) return;
                Build(_over);
                // When the image cache gives nothing back, the card stays closed and the texts are
                // left as they were.
                var src = LandscapeSuite.Core.ImageCache.Get(_path, 900);
                if (src == null) return;
                _img.Source = src;
                _cap.Text = _caption ?? "";
                _sub.Text = _note ?? "";
                // An empty note collapses its line, so the card is no taller than the caption
                // needs.
                _sub.Visibility = string.IsNullOrEmpty(_note)
                    ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                Place();
                _pop.IsOpen = true;
            }
            catch (System.Exception ex) { Fault.Note("ThumbPeek — the peek did not open", ex); }
        }

        static void Hide() { try { if (_pop != null) _pop.IsOpen = false; } catch (System.Exception ex) { Fault.Note("ThumbPeek — the peek did not close", ex); } }

        // To the window's left, level with the row, kept within the window's height.
        // With no window it opens to the row's right.
        static void Place()
        {
            // The card's top sits level with the row's top, measured in window coordinates. For
            // example, in a 600-tall window, maxY is 600 − 222 = 378: a row at 500 puts the card
            // at 378, and a row at −20 puts it at 0.
            var win = System.Windows.Window.GetWindow(_over);
            // With no window, the card opens 6 to the row's right, and no clamping is done.
            if (win == null) { _pop.PlacementTarget = _over;
                _pop.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                _pop.HorizontalOffset = 6; _pop.VerticalOffset = 0; return; }
            _pop.PlacementTarget = win;
            _pop.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
            _pop.HorizontalOffset = -Gap;
            double y = 0;
            // If the transform fails, y stays 0 and the card opens at the window's top.
            try { y = _over.TransformToAncestor(win).Transform(new System.Windows.Point(0, 0)).Y; }
            catch (System.Exception ex) { Fault.Note("ThumbPeek — the row's place in the window", ex); }
            double maxY = win.ActualHeight - PeekHeight;
            // In a window shorter than the card, maxY is 0, so the card is pinned to the top.
            if (maxY < 0) maxY = 0;
            if (y > maxY) y = maxY;
            if (y < 0) y = 0;
            _pop.VerticalOffset = y;
        }

        static void Build(System.Windows.FrameworkElement near)
        {
            // The popup is built only once, from the first element shown. Its brushes are read
            // from that element's resources and kept for every later row.
            if (_pop != null) return;
            // Read Hn's palette off the element it lives in, so the card matches the
            // window instead of carrying its own colours.
            System.Func<string, System.Windows.Media.Brush> b = key =>
            {
                // A key that cannot be found, or is not a Brush, gives gray instead of throwing.
                try { return (System.Windows.Media.Brush)near.FindResource(key); }
                catch { return System.Windows.Media.Brushes.Gray; }
            };
            _img = new System.Windows.Controls.Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                MaxWidth = PeekWidth, MaxHeight = 160,
                SnapsToDevicePixels = true
            };
            // High-quality scaling is set because the picture is shrunk to at most 220 by 160.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(_img,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            _cap = new System.Windows.Controls.TextBlock
            {
                FontSize = 11.5, Foreground = b("HnInk"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Margin = new System.Windows.Thickness(0, 5, 0, 0)
            };
            _sub = new System.Windows.Controls.TextBlock
            {
                FontSize = 10.5, Foreground = b("HnInk3"), Margin = new System.Windows.Thickness(0, 1, 0, 0)
            };
            _cap.MaxWidth = PeekWidth; _sub.MaxWidth = PeekWidth;
            _sub.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
            var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(7), MaxWidth = PeekWidth };
            stack.Children.Add(new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1B, 0x1E, 0x1C)),
                BorderBrush = b("HnEdge"), BorderThickness = new System.Windows.Thickness(1),
                Child = _img
            });
            stack.Children.Add(_cap);
            stack.Children.Add(_sub);
            // IsHitTestVisible off: the cursor sits on the row while the card is up, and a
            // card that took the click would steal it from the row.
            _pop = new System.Windows.Controls.Primitives.Popup
            {
                AllowsTransparency = true,
                PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
                IsHitTestVisible = false, StaysOpen = true,
                Child = new System.Windows.Controls.Border
                {
                    Background = b("HnPanel"), BorderBrush = b("HnEdge2"), BorderThickness = new System.Windows.Thickness(1),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.5, Color = System.Windows.Media.Colors.Black },
                    Child = stack
                }
            };
        }
    }
}
