using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>Follows the cursor with the run to be laid (the lay keys belong to the HUD — Esc
    /// cancels, the keyword ends, a click lays).</summary>
    public sealed class AccessJig : DrawJig
    {
        public enum Outcome { Lay, Keyword, Cancel }
        public string Keyword = "";

        private readonly Editor _ed;
        private readonly double _z;
        private readonly double _mmPerU;
        private readonly CarParkHud _hud;
        private readonly Func<AccessDraw.Plan> _ghost;
        private readonly Func<string> _title, _prompt;
        private readonly Func<List<string>> _lines;
        private readonly string _keys;
        private readonly Func<bool> _warn;
        private readonly string[] _keywords;
        /// <summary>A handler that swaps the run the HUD is asking for — the Tab cycle, or
        /// F to turn the path over.</summary>
        public Action OnTab;
        public Action OnF;
        private Point3d _cursor;
        private bool _has;
        private int _drawnVer = -1;
        private int _ver;
        private const int WM_KEYDOWN = 0x0100, VK_TAB = 0x09, VK_F = 0x46, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

        /// <summary>The drag draws only the ghost, without the HUD.</summary>
        public bool NoHud;
        public AccessJig(Editor ed, double z, double mmPerU, Func<AccessDraw.Plan> ghost,
            Func<string> title, Func<List<string>> lines, string keys, Func<bool> warn, Func<string> prompt,
            params string[] keywords)
        {
            // A zero or negative scale falls back to 1 so the ghost's divide by it stays finite.
            _ed = ed; _z = z; _mmPerU = mmPerU > 0 ? mmPerU : 1; _ghost = ghost;
            _title = title; _lines = lines; _keys = keys ?? ""; _warn = warn; _prompt = prompt;
            _keywords = keywords ?? new string[0];
            _hud = new CarParkHud(ed);
        }

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        /// <summary>Read so that F with Shift, Ctrl or Alt is left alone.</summary>
        [DllImport("user32.dll")] private static extern short GetKeyState(int key);

        public AccessJig.Outcome Run()
        {
            // The key hook lives only for this drag; the finally detaches it even when Drag
            // throws.
            Application.PreTranslateMessage += OnKey;
            try
            {
                var r = _ed.Drag(this);
                if (r.Status == PromptStatus.Keyword) { Keyword = r.StringResult ?? ""; return Outcome.Keyword; }
                // None is Enter on an empty prompt; it lays at the last sampled cursor.
                if (r.Status == PromptStatus.OK || r.Status == PromptStatus.None) return Outcome.Lay;
                return Outcome.Cancel;
            }
            finally { Application.PreTranslateMessage -= OnKey; }
        }
        /// <summary>A redraw the world pump initiated — for when the Editor is locked into its
        /// own sub-loop (InitCmd / SelectImplied) that the suite pump cannot break.</summary>
        public void Poke()
        {
            _ver++;
            try
            {
                POINT cp;
                if (GetCursorPos(out cp)) { SetCursorPos(cp.X + 1, cp.Y); SetCursorPos(cp.X, cp.Y); }
            }
            catch { /* a refused cursor move is only a missing live preview */ }
        }

        /// <summary>Windows swallows Tab before AutoCAD's Drag ever sees it, so Tab and F come
        /// from the message pump: a handled key bumps the drawn version and moves the cursor a
        /// pixel — the Sampler runs again and a changed version is another frame.</summary>
        private void OnKey(object sender, PreTranslateMessageEventArgs e)
        {
            try
            {
                if (e.Message.message != WM_KEYDOWN) return;
                long vk = e.Message.wParam.ToInt64();
                Action act = vk == VK_TAB ? OnTab : vk == VK_F ? OnF : null;
                if (act == null) return;
                // Shift, Ctrl or Alt held with F leaves the key to AutoCAD; the high bit of
                // GetKeyState means the key is down.
                if (vk == VK_F && ((GetKeyState(VK_SHIFT) & 0x8000) != 0 || (GetKeyState(VK_CONTROL) & 0x8000) != 0 || (GetKeyState(VK_MENU) & 0x8000) != 0)) return;
                // Marked handled before the action runs, so Windows does not pass the key on even
                // if the action throws.
                e.Handled = true;
                act();
                _ver++;
                POINT p;
                // The one-pixel move and move back make the Editor sample again, and the changed
                // version then draws a new frame.
                if (GetCursorPos(out p)) { SetCursorPos(p.X + 1, p.Y); SetCursorPos(p.X, p.Y); }
            }
            catch { /* a key the preview cannot take is simply not taken */ }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var po = new JigPromptPointOptions("\n" + (_prompt != null ? _prompt() : "Click to lay it")
                + (_keywords.Length > 0 ? " [" + string.Join("/", _keywords) + "]" : "") + ": ");
            foreach (var k in _keywords) po.Keywords.Add(k);
            po.AppendKeywordsToMessage = false;
            // Enter with no point is accepted, and Run counts that None result as a lay, the same
            // as a click.
            po.UserInputControls = UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates;
            var r = prompts.AcquirePoint(po);
            // Returning OK on a keyword lets Drag finish with the keyword status, which Run turns
            // into Outcome.Keyword.
            if (r.Status == PromptStatus.Keyword) return SamplerStatus.OK;     // the keyword ends the jig in Drag
            if (r.Status == PromptStatus.None) return SamplerStatus.OK;        // Enter ends the jig as a lay
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // The same point and an unchanged version skip the redraw; a Tab or F bumps the
            // version, so a key press redraws even when the cursor is back where it was.
            if (_has && r.Value.IsEqualTo(_cursor) && _drawnVer == _ver) return SamplerStatus.NoChange;
            _cursor = r.Value; _has = true; _drawnVer = _ver;
            _hud.Refresh();
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            try
            {
                var plan = _ghost != null ? _ghost() : null;
                // The colour is saved so the HUD and later geometry draw in the caller's colour,
                // not the ghost's.
                short oldColor = draw.SubEntityTraits.Color;
                bool warn = _warn != null && _warn();
                if (plan != null)
                {
                    var k = 1.0 / _mmPerU;
                    draw.SubEntityTraits.Color = (short)(warn ? 30 : 4);
                    foreach (var r in plan.Outline) Draw(draw, r, true, k);
                    foreach (var ln in plan.Lines)
                    {
                        // Rails, grooves and marks keep fixed colours; any other role follows the
                        // warning colour like the outline.
                        draw.SubEntityTraits.Color = (short)(ln.Role == "rail" ? 8 : ln.Role == "groove" ? 4
                            : ln.Role == "mark" ? 7 : (warn ? 30 : 4));
                        Draw(draw, ln.Pts, ln.Closed, k);
                    }
                }
                draw.SubEntityTraits.Color = oldColor;
                if (_has && !NoHud) _hud.Draw(draw, _cursor, _title != null ? _title() : "",
                    _lines != null ? _lines() : new List<string>(), _keys, warn);
            }
            catch { /* a ghost that cannot draw must not break the lay */ }
            return true;
        }

        private void Draw(WorldDraw draw, IList<LayPt> pts, bool closed, double k)
        {
            // Fewer than two points make no segment, so they are skipped.
            if (pts == null || pts.Count < 2) return;
            var c = new Point3dCollection();
            // Plan points are in millimetres; k turns them into drawing units, so 2500 mm at 1000
            // mm per unit is 2.5.
            foreach (var p in pts) c.Add(new Point3d(p.X * k, p.Y * k, _z));
            // A closed ring repeats its first point because the polyline primitive does not close
            // itself.
            if (closed) c.Add(c[0]);
            draw.Geometry.Polyline(c, Vector3d.ZAxis, IntPtr.Zero);
        }
    }
}
