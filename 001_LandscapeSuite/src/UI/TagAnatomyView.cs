/*
 * Draws a stored scene in a WPF element, fitted to a 296 by 300 design box that is scaled evenly
 * and centred. Show stores the scene and asks for a redraw, and OnRender clips, shifts and scales
 * before passing the drawing to TagAnatomy.Render.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // A tag reduced to pure geometry.
    internal sealed class TagAnatomyView : FrameworkElement
    {
        private AnatScene _scene;
        public AnatScene Scene { get { return _scene; } }

        public void Show(AnatScene sc) { _scene = sc; InvalidateVisual(); }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (_scene == null || w <= 2 || h <= 2) return;
            // Counts the pushes so the finally block pops exactly those made, even when a push or
            // the render throws.
            int pushed = 0;
            try
            {
                // For a 592 by 300 element, s = min(2, 1) = 1, so the box sits 148 in from the
                // left and flush at the top.
                double s = Math.Min(w / 296.0, h / 300.0);
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h))); pushed++;
                dc.PushTransform(new TranslateTransform((w - 296 * s) / 2.0, (h - 300 * s) / 2.0)); pushed++;
                dc.PushTransform(new ScaleTransform(s, s)); pushed++;
                TagAnatomy.Render(dc, _scene);
            }
            catch (Exception ex) { Fault.Note("TagAnatomyView.OnRender", ex); }
            finally { while (pushed-- > 0) dc.Pop(); }
        }
    }
}
