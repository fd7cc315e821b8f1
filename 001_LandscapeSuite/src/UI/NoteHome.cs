/*
 * Puts notes and questions on a single SeatNoteCard, one at a time. Each public entry point wraps
 * a change to the shared NoteRules in Change, which applies it and then calls Draw. Draw matches
 * the card on screen to _rules.Showing: it closes a stale card quietly, opens a card for the new
 * notice, and if a card cannot be made it tells the rules that notice closed and tries the next.
 * The first notice shown wires AutoCAD's command-start event on every open and later drawing, so
 * starting a command is reported to the rules.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // Notes and questions are shown one at a time on a card. Which notice is
    // showing, which waits and which is withdrawn is NoteRules' business; this
    // class only puts the one it chose on screen.
    internal static class NoteHome
    {
        /// <summary>
        /// The card on screen or null; only Draw and a card's own Closed handler change it.
        /// </summary>
        private static SeatNoteCard _card;
        /// <summary>
        /// Stops Draw from running inside itself when a change happens while it is drawing.
        /// </summary>
        private static bool _busy;
        internal const string CommentsSubject = "comments";
        private static bool _wiredCommands;

        internal static string DrawingSubject(string path)
        {
            // The path goes through DrawingPath.Key, so different spellings of one drawing's path
            // can share a subject; a null path becomes the key of "".
            return "dwg:" + DrawingPath.Key(path ?? "");
        }

        internal static string ProjectSubject(string code)
        {
            return "project:" + code;
        }

        internal static void Say(string subject, string title, string text, string text2, string link, Action onLink, Func<bool> stillTrue)
        {
            var a = new List<KeyValuePair<string, Action>>();
            // A link is added only when it has text; without one the card has no links.
            if (!string.IsNullOrEmpty(link)) { a.Add(new KeyValuePair<string, Action>(link, onLink)); }
            Show(new Notice { Subject = subject ?? "", Answers = false, StillTrue = stillTrue,
                View = new Face { Title = title, Text = text, Text2 = text2, Links = a } });
        }

        internal static void Say(string subject, string title, string text, string text2, string link, Action onLink)
        {
            // Without a stillTrue check.
            Say(subject, title, text, text2, link, onLink, null);
        }

        internal static void Ask(ResourceDictionary kit, string subject, string tag, string title, string text, string text2,
                                 IList<KeyValuePair<string, Action>> answers, Func<bool> stillTrue)
        {
            // Marked Answers, so Draw never shortens it; its tag lets CloseTagged withdraw it
            // later.
            Show(new Notice { Subject = subject ?? "", Answers = true, Tag = tag ?? "", StillTrue = stillTrue,
                View = new Face { Title = title, Text = text, Text2 = text2, Links = answers, Kit = kit } });
        }

        // A question that goes away when what it was about went too.
        // CloseTagged takes them off.
        internal static void CloseTagged(string tag)
        {
            if (string.IsNullOrEmpty(tag)) { return; }
            // An empty tag returns early, so untagged notices are never withdrawn here.
            Change(() => _rules.Withdraw((Notice m) => m.Tag == tag));
        }

        internal static List<string> Tags()
        {
            return _rules.Tags();
        }

        internal static void Sweep()
        {
            Change(() =>
            {
                _rules.Sweep();
                _rules.Expire();
            });
        }

        internal static void CommandStarted()
        {
            // Skips Change and its redraw when nothing is showing or waiting.
            if (_rules.Showing != null || _rules.SomethingWaits) { Change(() => _rules.CommandStarted()); }
        }

        private static readonly NoteRules _rules = new NoteRules();

        private static void Show(Notice n)
        {
            // The commands are wired lazily, on the first notice.
            WireCommands();
            Change(() => _rules.Offer(n));
        }

        private static void WireCommands()
        {
            // The command is watched over the drawings AutoCAD has open now and
            // the ones it opens later; the wiring fails quietly if a surface has
            // no AutoCAD document.
            if (_wiredCommands) { return; }
            // Set before trying, so a failed wiring is not retried on later notices.
            _wiredCommands = true;
            try { WireCommandsInAutoCad(); }
            catch (Exception ex) { Fault.Note("NoteHome — the next command does not close an event note (its 10 s still do)", ex); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WireCommandsInAutoCad()
        {
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            foreach (var doc in dm) { WireDoc((Autodesk.AutoCAD.ApplicationServices.Document)doc); }
            dm.DocumentCreated += (s, e) => { try { WireDoc(e.Document); } catch (Exception ex) { Fault.Note("NoteHome — a new drawing's commands", ex); } };
        }

        private static void WireDoc(Autodesk.AutoCAD.ApplicationServices.Document d)
        {
            if (d == null) { return; }
            d.CommandWillStart += (s, e) => { try { CommandStarted(); } catch (Exception ex) { Fault.Note("NoteHome — a command started", ex); } };
        }

        // Every path into the desk goes through here.
        private static void Change(Action change)
        {
            try
            {
                change();
                Draw();
            }
            catch (Exception ex) { Fault.Note("NoteHome — a note", ex); }
        }

        private static void Draw()
        {
            // A change made while Draw runs still applies to the rules; the outer Draw's loop
            // picks it up by reading Showing again each pass.
            if (_busy) { return; }
            _busy = true;
            try
            {
            // At most 16 passes; each pass either settles on a card or tells the rules one notice
            // closed.
            for (int guard = 0; guard < 16; guard++)
            {
                Notice show = _rules.Showing;
                // A card whose notice is no longer the one showing is closed quietly, and its
                // Closed handler ignores it.
                if (_card != null && !ReferenceEquals(_card.Notice, show))
                { SeatNoteCard felled = _card; _card = null; felled.CloseQuiet(); }
                if (show == null || _card != null) { break; }
                SeatNoteCard card = MakeCard(show);
                if (card != null) { _card = card; break; }
                // Not shown, so the desk is not held for a screen that is not
                // there.
                _rules.Closed(show);
            }
            // A note is cut short while something else waits behind it; a
            // question is not.
            if (_card != null && !_card.Notice.Answers && _rules.SomethingWaits)
            { _card.Shorten(SeatNoteCard.WhileOthersWait); }
            }
            finally { _busy = false; }
        }

        private static SeatNoteCard MakeCard(Notice n)
        {
            try
            {
                var face = n.View as Face;
                if (face == null) { return null; }
                ResourceDictionary kit = face.Kit;
                // Without a kit of its own the card borrows the plugin view's resources; if none
                // can be had it gets null.
                if (kit == null) { try { var view = PluginEntry.View; if (view != null) { kit = view.Resources; } } catch { kit = null; } }
                SeatNoteCard card = new SeatNoteCard(kit, n, face.Title, face.Text, face.Text2, face.Links);
                card.Closed += delegate
                {
                    // Quiet closes come from Draw, which has already moved on; only a close by the
                    // user or a timeout reaches the rules.
                    if (card.Quiet) { return; }
                    if (ReferenceEquals(_card, card)) { _card = null; }
                    Change(() => _rules.Closed(n));
                };
                card.ShowNow();
                return card;
            }
            catch (Exception ex)
            {
                Fault.Note("NoteHome — the note was not shown", ex);
                return null;
            }
        }

        /// <summary>
        /// What a card shows: title, two texts, link or answer actions, and resources.
        /// </summary>
        private sealed class Face
        {
            public string Title;
            public string Text;
            public string Text2;
            public IList<KeyValuePair<string, Action>> Links;
            public ResourceDictionary Kit;
        }
    }
}
