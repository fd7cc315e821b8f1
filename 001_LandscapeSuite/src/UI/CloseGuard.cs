using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LandscapeSuite.Core;
using Window = System.Windows.Window;

namespace LandscapeSuite.UI
{
    // Asks before a window with unsaved changes closes. The question is one
    // sentence ("... has 3 changes not saved") kept between asterisks, followed
    // by up to four names of what changed and a count of the rest, whose names
    // appear on hover. The sheet is owned by the window it asks about.
    //
    // AskInPlace asks without closing anything: the controls that changed get
    // an amber edge while the question is up.
    internal sealed class CloseGuard
    {
        // The words of the question, for windows that build their own.
        public const string Title = "Close Without Saving?";
        public const string KeepWord = "Keep Editing";
        public const string ThrowWord = "Throw Them Away";
        public const string SaveWord = "Save and Close";
        public const int NamesShown = 4;

        public readonly Window Window;
        readonly string _thing;
        readonly Func<IList<string>> _changes;
        readonly Func<bool> _save;
        readonly Action _thrown;
        bool _pass;            // the next close is allowed through
        bool _asking;          // the question is already up; a second close waits it out
        Func<IEnumerable<FrameworkElement>> _glow;
        Func<int, string> _sentence;
        Func<string> _saveWord;
        bool _justKept;        // a close that has just been refused must empty the queue

        private CloseGuard(Window w, string thing,
            Func<IList<string>> changes, Func<bool> save, Action thrown)
        {
            Window = w;
            _thing = thing;
            _changes = changes;
            _save = save;
            _thrown = thrown;
        }

        /// <param name="changes">What this window would throw away, in the
        /// order it should be read. An empty list means the window closes at
        /// once.</param>
        /// <param name="save">Save this window's work. Return true when it is
        /// saved and the window may close; false when the save failed and the
        /// window stays open. When null, the question offers no save.</param>
        /// <param name="thrown">Called when the changes are thrown away. May be
        /// null.</param>
        public static CloseGuard Attach(Window w, string thing,
            Func<IList<string>> changes, Func<bool> save, Action thrown = null)
        {
            if (w == null) throw new ArgumentNullException("w");
            var g = new CloseGuard(w, thing, changes, save, thrown);
            w.Closing += g.OnClosing;
            // Closed removes the guard, so Edited never reports a window that is gone.
            w.Closed += (s, e) => { lock (_live) _live.Remove(g); };
            lock (_live) _live.Add(g);
            return g;
        }

        /// <summary>The list of changes, read again on every call, with blank
        /// entries dropped and the rest trimmed.</summary>
        public IList<string> Changes()
        {
            try
            {
                var l = _changes == null ? null : _changes();
                if (l == null) return new string[0];
                var o = new List<string>();
                foreach (var x in l) if (!string.IsNullOrWhiteSpace(x)) o.Add(x.Trim());
                return o;
            }
            catch (Exception ex)
            {
                // A failing change callback counts as no changes, so the window can still close
                // and is not stuck open.
                Fault.Note("CloseGuard — " + _thing + " could not say what changed; it closes as unchanged", ex);
                return new string[0];
            }
        }

        /// <summary>Which controls wear the amber edge while the question is up.
        /// When this is not given, the labels and text blocks whose text matches
        /// one of the changes are used.</summary>
        public CloseGuard Glow(Func<IEnumerable<FrameworkElement>> elements)
        {
            _glow = elements; return this;
        }

        /// <summary>The window's own sentence for a count of changes and its
        /// own word for the save button; when they give nothing, the usual
        /// words are used.</summary>
        public CloseGuard Words(Func<int, string> sentence, Func<string> saveWord)
        {
            _sentence = sentence; _saveWord = saveWord; return this;
        }

        void OwnWords(int n, out string sentence, out string saveWord)
        {
            sentence = null; saveWord = null;
            try
            {
                if (_sentence != null) sentence = _sentence(n);
                if (_saveWord != null) saveWord = _saveWord();
            }
            catch (Exception ex)
            {
                Fault.Note("CloseGuard — " + _thing + "'s own words; the usual ones are said", ex);
                // Both words are dropped together, so a half-built pair is never shown.
                sentence = null; saveWord = null;
            }
        }

        /// <summary>Ask now, without closing anything: light the controls that
        /// would be lost, put the question up, and return the answer.</summary>
        public CloseChoice AskInPlace(IList<string> changes)
        {
            // With nothing to lose there is nothing to ask, and Throw tells the caller it may go
            // ahead.
            if (changes == null || changes.Count == 0) return CloseChoice.Throw;
            // AskInPlace may be called straight after a close was refused. Holding here refuses
            // any close still queued while this sheet is up.
            HoldKept();                                      // the queue below must be empty first
            // Keep is the safe answer for a second caller: it changes nothing while the first
            // sheet decides.
            if (_asking) return CloseChoice.Keep;            // one sheet only; the first answer is it
            _asking = true;
            CloseChoice choice;
            var lit = Light(changes);
            try
            {
                string sentence, saveWord;
                OwnWords(changes.Count, out sentence, out saveWord);
                choice = Decide(Window, _thing, changes, _save != null, sentence, saveWord);
            }
            finally
            {
                _asking = false;
                Unlight(lit);
            }
            HoldKept();
            return choice;
        }

        /// <summary>Let the next close through without asking. The question
        /// has already been answered elsewhere before this is called.</summary>
        public void Release()
        {
            _pass = true;
        }

        /// <summary>The visible guarded windows that have changes right now,
        /// in the order they were attached.</summary>
        internal static List<CloseGuard> Edited()
        {
            List<CloseGuard> live;
            // The list is copied under the lock so that each window's change callback runs outside
            // it; a callback that closes a window, and so takes the lock, cannot block here.
            lock (_live) live = new List<CloseGuard>(_live);
            var d = new List<CloseGuard>();
            foreach (var g in live)
            {
                // A window whose check throws is left out so that the others are still reported.
                try { if (g.Window.IsVisible && g.Changes().Count > 0) d.Add(g); }
                catch { }
            }
            return d;
        }

        public string Thing { get { return _thing; } }

        /// <summary>
        /// Another Closing handler may already have cancelled this close; then nothing would be
        /// lost, so no question is asked. When _pass is set, the choice was already made and the
        /// close goes through.
        /// </summary>
        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_pass || e.Cancel) return;
            // Refusing here, rather than asking again, keeps one sheet at a time. It also swallows
            // a close that was already queued behind the answer just given.
            if (_asking || _justKept)                        // the sheet is already up, or just closed
            { e.Cancel = true; return; }
            var changes = Changes();
            if (changes.Count == 0) return;                  // nothing would go

            _asking = true;                                  // a close while the question is up is refused
            CloseChoice choice;
            var lit = Light(changes);
            try
            {
                string sentence, saveWord;
                OwnWords(changes.Count, out sentence, out saveWord);
                choice = Decide(Window, _thing, changes, _save != null, sentence, saveWord);
            }
            finally
            {
                _asking = false;
                Unlight(lit);
            }
            if (choice == CloseChoice.Keep)                  // Keep Editing
            { e.Cancel = true; HoldKept(); return; }

            if (choice == CloseChoice.Throw)
            {
                // _pass stays set, so this close and any later one go through without a question;
                // the window is on its way out.
                _pass = true;
                if (_thrown != null) { try { _thrown(); } catch (Exception x) { Fault.Note("CloseGuard — putting " + _thing + " back", x); } }
                return;
            }

            // Save and Close: this close is cancelled; the save runs on the
            // dispatcher and closes the window once it succeeds.
            e.Cancel = true;
            HoldKept();
            try { Window.Dispatcher.BeginInvoke(new Action(SaveThenClose)); }
            catch (Exception x) { Fault.Note("CloseGuard — Save and Close on " + _thing, x); }
        }

        // A close that arrives right after the sheet was answered is refused
        // until the dispatcher has worked through its queue.
        void HoldKept()
        {
            // The flag is cleared at Background priority, which runs after work queued at higher
            // priorities. Any close already waiting in the dispatcher queue therefore still sees
            // the flag set and is refused.
            _justKept = true;
            try
            {
                Window.Dispatcher.BeginInvoke(new Action(() => { _justKept = false; }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { _justKept = false; }
        }

        void SaveThenClose()
        {
            bool saved = false;
            // This is set before the save so that the Window.Close below passes through OnClosing
            // without asking again.
            _pass = true;
            try { saved = _save(); }
            catch (Exception x) { Fault.Note("CloseGuard — saving " + _thing + " failed; the window stays open", x); saved = false; }
            // When the save fails or throws, _pass goes back to false, so the next close attempt
            // asks again instead of dropping the unsaved work.
            if (!saved) { _pass = false; return; }            // the question comes round again
            try { if (Window.IsVisible) Window.Close(); }
            catch (Exception x) { Fault.Note("CloseGuard — closing " + _thing + " after saving", x); }
        }

        // ---------------------------------------------------------- in place

        List<Adorner> Light(IList<string> changes)
        {
            var added = new List<Adorner>();
            try
            {
                // Without a Glow callback, the controls are found by matching their text to the
                // change names.
                var glow = _glow != null ? _glow() : FindByName(Window, changes);
                if (glow == null) return added;
                var ring = Hn.Br(Window, "HnAmber");
                foreach (var cell in glow)
                {
                    if (cell == null || !cell.IsVisible) continue;
                    var lay = AdornerLayer.GetAdornerLayer(cell);
                    // A control outside any adorner decorator has no layer and is skipped.
                    if (lay == null) continue;
                    var a = new AmberEdge(cell, ring);
                    lay.Add(a);
                    added.Add(a);
                }
            }
            catch (Exception ex) { Fault.Note("CloseGuard — lighting what changed on " + _thing, ex); }
            // Only the edges actually added are returned, so Unlight removes exactly those.
            return added;
        }

        static void Unlight(List<Adorner> lit)
        {
            foreach (var a in lit)
            {
                try
                {
                    // The layer is looked up again because the control may have moved in the tree
                    // while the sheet was up.
                    var lay = AdornerLayer.GetAdornerLayer(a.AdornedElement);
                    if (lay != null) lay.Remove(a);
                }
                catch { }
            }
        }

        /// <summary>Every text block and label under root whose text is one of
        /// the changes; matching ignores case and a trailing colon, ellipsis or
        /// period, so "Plant count:" and "Plant count" are the same line.</summary>
        internal static List<FrameworkElement> FindByName(DependencyObject root, IList<string> changes)
        {
            var found = new List<FrameworkElement>();
            if (root == null || changes == null || changes.Count == 0) return found;
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in changes) { string k = Key(c); if (k.Length > 0) keys.Add(k); }
            // An explicit stack walks the tree without recursion, so deep trees do not grow the
            // call stack.
            var st = new Stack<DependencyObject>();
            st.Push(root);
            while (st.Count > 0)
            {
                var o = st.Pop();
                var tb = o as TextBlock;
                if (tb != null && keys.Contains(Key(tb.Text))) found.Add(tb);
                var lb = o as Label;
                if (lb != null && lb.Content is string && keys.Contains(Key((string)lb.Content))) found.Add(lb);
                int n = 0;
                // GetChildrenCount throws on anything that is neither a Visual nor a Visual3D,
                // such as content elements, so those are treated as having no children.
                try { n = (o is Visual || o is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetChildrenCount(o) : 0; }
                catch { n = 0; }
                for (int i = 0; i < n; i++) st.Push(VisualTreeHelper.GetChild(o, i));
            }
            return found;
        }

        static string Key(string s)
        {
            if (s == null) return "";
            // TrimEnd removes any run of these characters, so "Plant count:", "Plant count..." and
            // "Plant count…" all become "Plant count". An entry made only of them becomes empty
            // and is skipped above.
            s = s.Trim().TrimEnd(':', '…', '.').Trim();
            return s;
        }

        // ----------------------------------------------------------- the sheet

        internal static CloseChoice Decide(Window owner, string thing,
            IList<string> changes, bool canSave, string sentence = null, string saveWord = null)
        {
            if (changes == null || changes.Count == 0) return CloseChoice.Throw;
            var q = Build(thing, changes, canSave, sentence, saveWord);
            CloseChoice choice;
            try { choice = Shower(owner, q); }
            catch (Exception ex) { Fault.Note("CloseGuard — the question on " + thing + " did not open; the window stays", ex); return CloseChoice.Keep; }
            // A Save answer is only honoured when a save callback exists. Otherwise it becomes
            // Keep, so no work is lost on a path that cannot save.
            if (choice == CloseChoice.Save && !canSave) return CloseChoice.Keep;
            return choice;
        }

        internal static CloseQuestion Build(string thing, IList<string> changes, bool canSave,
            string sentence = null, string saveWord = null)
        {
            int n = changes == null ? 0 : changes.Count;
            string hover;
            return new CloseQuestion
            {
                Thing = thing,
                Changes = changes,
                Sentence = string.IsNullOrWhiteSpace(sentence) ? Sentence(thing, n) : sentence.Trim(),
                Names = NamesLine(changes, out hover),
                CanSave = canSave,
                SaveWord = string.IsNullOrWhiteSpace(saveWord) ? null : saveWord.Trim(),
                Hover = hover
            };
        }

        /// <summary>"The Square has 3 changes not saved" — one word for one
        /// change, and the same words in every window that asks.</summary>
        internal static string Sentence(string thing, int n)
        {
            string t = string.IsNullOrWhiteSpace(thing) ? "This window" : thing.Trim();
            // n = 1 gives "... has 1 change not saved"; n = 0 or n = 3 give "changes".
            return t + " has " + n + (n == 1 ? " change" : " changes") + " not saved";
        }

        /// <summary>The first four names joined by commas; the rest become
        /// "and N more", and their names, one per line, go to the hover
        /// text.</summary>
        internal static string NamesLine(IList<string> changes, out string hover)
        {
            hover = null;
            if (changes == null || changes.Count == 0) return "";
            // With six changes a to f, the line reads "a, b, c, d and 2 more" and the hover text
            // is "e" and "f" on two lines. With four or fewer there is no hover text.
            int shown = Math.Min(NamesShown, changes.Count);
            var heads = new List<string>();
            for (int i = 0; i < shown; i++) heads.Add(changes[i]);
            string line = string.Join(", ", heads.ToArray());
            int rest = changes.Count - shown;
            if (rest > 0)
            {
                line += " and " + rest + " more";
                var tail = new List<string>();
                for (int i = shown; i < changes.Count; i++) tail.Add(changes[i]);
                hover = string.Join("\n", tail.ToArray());
            }
            return line;
        }

        static CloseChoice Show(Window owner, CloseQuestion q)
        {
            var sheet = Sheet(owner, q);
            bool ok;
            try { ok = sheet.ShowDialog() == true; }
            catch (Exception ex) { Fault.Note("CloseGuard — the question on " + q.Thing + " failed; the window stays", ex); return CloseChoice.Keep; }
            // The X, Escape and Keep Editing all end the dialog without a true result, and all of
            // them keep the window open.
            if (!ok) return CloseChoice.Keep;                 // the X which is Keep Editing
            if (sheet.Second) return CloseChoice.Throw;       // the second button throws the work away
            // Without a save, the one main button reads Throw Them Away, so accepting it means
            // throw.
            if (!q.CanSave) return CloseChoice.Throw;
            return CloseChoice.Save;
        }

        internal static AskWindow Sheet(Window owner, CloseQuestion q)
        {
            AskWindow sheet = owner != null
                ? new AskWindow(owner, Title, null, q.CanSave ? (q.SaveWord ?? SaveWord) : ThrowWord)
                : new AskWindow((ResourceDictionary)null, Title, null, q.CanSave ? (q.SaveWord ?? SaveWord) : ThrowWord);
            // Asterisks inside the sentence are replaced so that the only asterisks are the pair
            // around it.
            sheet.Para("*" + q.Sentence.Replace("*", "×") + "*");
            if (!string.IsNullOrEmpty(q.Names))
            {
                var names = sheet.Para(q.Names.Replace("*", "×"));
                names.Margin = new Thickness(0, 6, 0, 0);
                if (q.Hover != null) names.ToolTip = q.Hover;
            }
            sheet.Stay.Content = KeepWord;
            // Keep Editing is both default and cancel, so Enter and Escape each keep the work;
            // throwing it away always takes a deliberate click.
            sheet.Stay.IsDefault = true;
            sheet.Stay.IsCancel = true;
            if (q.CanSave) sheet.AddSecond(ThrowWord, false);   // this one throws the work away
            // The sheet is topmost only when its owner is, so it does not end up behind a topmost
            // window.
            sheet.Topmost = owner != null && owner.Topmost;
            WindowPlaceHook.Exempt(sheet);
            return sheet;
        }

        // Shows the question and returns the answer; replaceable.
        internal static Func<Window, CloseQuestion, CloseChoice> Shower = Show;

        static readonly List<CloseGuard> _live = new List<CloseGuard>();

        // A thin amber rounded edge drawn just outside the adorned control.
        sealed class AmberEdge : Adorner
        {
            readonly Pen _pen;
            public AmberEdge(UIElement el, Brush brush) : base(el)
            {
                // With hit testing off, the edge never takes clicks meant for the control it
                // outlines.
                IsHitTestVisible = false;
                _pen = new Pen(brush ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 160, 63)), 1.5);
                _pen.Freeze();
            }
            protected override void OnRender(DrawingContext dc)
            {
                var r = new System.Windows.Rect(AdornedElement.RenderSize);
                // The rectangle grows by 2 on each side, so the 1.5-wide line sits outside the
                // control's own bounds.
                r.Inflate(2, 2);
                dc.DrawRoundedRectangle(null, _pen, r, 2, 2);
            }
        }
    }
}
