// Stand-in for the AutoCAD API, host side: where the command line writes, and where prompt answers come from.
// Answers are read in this order: keystrokes queued by SendStringToExecute or Editor.Command, then scripted
// answer lines (tests), then the host's reader (standard input). An exhausted input answers Esc. A backslash keystroke
// (Editor.Command's pause) leaves that one prompt to the user: the next scripted line or the reader answers it.
using System;
using System.Collections.Generic;
using System.IO;

namespace StandIn.Host
{
    public static class HostIO
    {
        public static TextWriter Out { get; set; } = Console.Out;
        public static AnswerInput Input { get; } = new AnswerInput();
    }

    public sealed class AnswerInput
    {
        /// <summary>The line that answers a prompt with Esc.</summary>
        public const string Cancel = "*Cancel*";
        /// <summary>The keystroke that pauses for the user's own answer.</summary>
        const string Pause = "\\";

        readonly LinkedList<string> _keys = new LinkedList<string>();
        readonly LinkedList<string> _lines = new LinkedList<string>();

        /// <summary>The host's own input (standard input); null when only queued lines answer.</summary>
        public TextReader Reader { get; set; }
        /// <summary>Echo answers read from the reader (off when a person types them at a console).</summary>
        public bool EchoReader { get; set; } = true;

        /// <summary>Scripted answer lines, taken after any queued keystrokes.</summary>
        public void Add(params string[] lines) { foreach (var l in lines) _lines.AddLast(l); }
        public void Clear() { _keys.Clear(); _lines.Clear(); }
        internal bool HasKeys => _keys.Count > 0;

        /// <summary>
        /// Keystrokes as the command line takes them: Ctrl+C (\x03) is Esc and drops what was typed ahead of it,
        /// a space or a line end is Enter.
        /// </summary>
        internal static List<string> Keystrokes(string text)
        {
            var tokens = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool open = false;
            foreach (char ch in text ?? "")
            {
                if (ch == '\x03') { tokens.Clear(); cur.Clear(); open = false; }
                else if (ch == ' ' || ch == '\n' || ch == '\r') { tokens.Add(cur.ToString()); cur.Clear(); open = false; }
                else { cur.Append(ch); open = true; }
            }
            if (open) tokens.Add(cur.ToString());
            return tokens;
        }

        internal void QueueKeys(IEnumerable<string> tokens) { foreach (var t in tokens) _keys.AddLast(t); }

        /// <summary>Puts keys in front of everything queued (an inner command's own input); returns how many.</summary>
        internal int PushKeysFront(IList<string> tokens)
        {
            for (int i = tokens.Count - 1; i >= 0; i--) _keys.AddFirst(tokens[i]);
            return tokens.Count;
        }

        internal int KeyCount => _keys.Count;
        internal void DropKeysFront(int n) { while (n-- > 0 && _keys.Count > 0) _keys.RemoveFirst(); }

        internal string TakeKey()
        {
            string k = _keys.First.Value;
            _keys.RemoveFirst();
            return k;
        }

        /// <summary>The next answer, and whether it should be echoed; null when input is exhausted.</summary>
        public string Next(out bool echo)
        {
            echo = true;
            if (_keys.Count > 0 && _keys.First.Value != Pause) return TakeKey();
            if (_keys.Count > 0) TakeKey();
            if (_lines.Count > 0) { string l = _lines.First.Value; _lines.RemoveFirst(); return l; }
            echo = EchoReader;
            return Reader?.ReadLine();
        }
    }
}
