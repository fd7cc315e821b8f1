using System;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Draws one computed look the way it would be drawn in a sheet — the diagram, laid on top
    /// of the scene the frame is set against. Given rather than heard, so the same eye can be
    /// laid over a real tag and over a parked cell exactly as they will be parked.
    /// </summary>
    internal sealed class TagLookView : FrameworkElement
    {
        /// <summary>
        /// Null until Show is first called; OnRender draws nothing while it stays null.
        /// </summary>
        private LookDiagram _d;
        public LookDiagram Diagram => _d;
        public void Show(LookDiagram d) { _d = d; InvalidateVisual(); }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth; var h = ActualHeight;
            // The negated comparisons also turn away a NaN size, so a zero or unmeasured control
            // never divides by the frame.
            if (_d == null || !(w > 2) || !(h > 2)) return;
            int pushed = 0;
            // An eye taller than its strip would be drawn over the page above it — and more of
            // them only make it worse. Forgetting to unwind one used to throw the whole table away.
            try
            {
                // Uniform fit: the smaller ratio wins, so a 100×50 frame in a 200×200 control
                // scales by 2 and leaves 50 spare above and below.
                var s = Math.Min(w / _d.FrameW, h / _d.FrameH);
                // Counted per push so the finally pops exactly what went on, even when a push or
                // the render throws.
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h))); pushed++;
                dc.PushTransform(new TranslateTransform((w - _d.FrameW * s) / 2.0, (h - _d.FrameH * s) / 2.0)); pushed++;
                dc.PushTransform(new ScaleTransform(s, s)); pushed++;
                TagAnatomy.RenderAt(dc, _d.Scene, _d.S, _d.Ox, _d.Oy);
            }
            catch (Exception ex) { Fault.Note("TagLookView.OnRender", ex); }
            finally { while (pushed-- > 0) dc.Pop(); }
        }
    }
}
