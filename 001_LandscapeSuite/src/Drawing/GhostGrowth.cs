using System;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The age a placing ghost is drawn at — Mature, Now, 5 Years (GhostAges). The placing pane's
    /// Ghost button picks the age; with Tab steps on, Tab steps it too. Each step tells the ghost
    /// (Stepped) and nudges the jig so it draws again where the cursor stands. Only the ghost
    /// grows: what is placed is always the mature block.
    /// </summary>
    internal sealed class GhostGrowth : IDisposable
    {
        private const int WM_KEYDOWN = 0x100;
        private const int VK_TAB = 0x09;

        private readonly bool _tab;
        private readonly WayPane _pane;
        private bool _gone;

        /// <summary>The age drawn now: an index into GhostAges.Names.</summary>
        public int Stage { get; private set; }

        /// <summary>Called after each step, so the ghost and its words are drawn again.</summary>
        public Action Stepped;

        public GhostGrowth(bool tabSteps)
        {
            _tab = tabSteps;
            _pane = PlacingRun.Pane;
            // The age the pane shows is kept from one run to the next.
            if (_pane != null)
            {
                Stage = Math.Max(0, Math.Min(GhostAges.Names.Length - 1, _pane.GhostStage));
                _pane.GhostAsked += OnAsked;
                _pane.SayGhost(Stage, true);
            }
            if (_tab) Acad.PreTranslateMessage += OnKey;
        }

        /// <summary>The scale the ghost of a type is drawn at, at this age (1 is mature).</summary>
        public double Factor(PlacingType t) { return GhostAges.Factor(t, Stage); }

        /// <summary>The ghost's age said for the pane, or null when the type has no spread.</summary>
        public string Words(PlacingType t, string unit) { return GhostAges.Words(t, Stage, unit, _tab); }

        private void OnAsked(int stage) { Step(stage); }

        private void OnKey(object sender, Autodesk.AutoCAD.ApplicationServices.PreTranslateMessageEventArgs e)
        {
            try
            {
                if (e.Message.message != WM_KEYDOWN || e.Message.wParam.ToInt64() != VK_TAB) return;
                // Tab is taken here, so AutoCAD does not act on it as well.
                e.Handled = true;
                Step((Stage + 1) % GhostAges.Names.Length);
            }
            catch { }
        }

        private void Step(int stage)
        {
            if (_gone) return;
            Stage = Math.Max(0, Math.Min(GhostAges.Names.Length - 1, stage));
            if (_pane != null) _pane.SayGhost(Stage, true);
            var s = Stepped;
            if (s != null)
            {
                try { s(); }
                catch (Exception ex) { Fault.Note("GhostGrowth — the ghost did not grow", ex); }
            }
            Nudge();
        }

        /// <summary>
        /// Makes the running jig sample again without the mouse moving: the cursor goes one pixel
        /// over and back.
        /// </summary>
        public static void Nudge()
        {
            try
            {
                POINT p;
                if (!GetCursorPos(out p)) return;
                SetCursorPos(p.X + 1, p.Y);
                SetCursorPos(p.X, p.Y);
            }
            catch { }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        private struct POINT { public int X, Y; }

        public void Dispose()
        {
            if (_gone) return;
            _gone = true;
            if (_tab) try { Acad.PreTranslateMessage -= OnKey; } catch { }
            if (_pane != null)
            {
                try { _pane.GhostAsked -= OnAsked; _pane.SayGhost(Stage, false); } catch { }
            }
        }
    }
}
