/*
 * Shows a modeless about box that gathers build facts: the suite version, the AutoCAD version, the
 * assembly file's last write time and build dates read from its folder. It lays them out in code
 * above a footer band. Open reuses the window held in the static _open instead of building a
 * second one. The constructor computes the details text once; Copy Details puts it on the
 * clipboard and reports success or a busy clipboard through the footer text and dot colour. Mark
 * draws the logo on a 32-unit canvas that a Viewbox scales to the size asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public class AboutWindow : Window
    {
        /// <summary>
        /// The size is fixed and ResizeMode forbids resizing, so Fact caps each value at two lines
        /// to keep the content inside.
        /// </summary>
        public const double W = 480.0;
        public const double H = 320.0;
        private readonly TextBlock _foot;
        private readonly System.Windows.Shapes.Ellipse _dot;
        private readonly string _details;
        /// <summary>
        /// Holds the window Open last showed; its Closed handler resets this to null.
        /// </summary>
        private static AboutWindow _open;

        /// <summary>
        /// When kit is given, it becomes the window's resource dictionary before any named brush is
        /// requested below.
        /// </summary>
        public AboutWindow(ResourceDictionary kit)
        {
            if (kit != null) Resources = kit;
            Title = AboutText.Title();
            Width = W; Height = H;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Background = Hn.Br(this, "HnWindow");
            Foreground = Hn.Br(this, "HnInk");
            // An owner window keeps this one above AutoCAD's main window. If that fails, the error
            // is ignored and the window opens unowned.
            try { new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }

            // dir stays null when Location is empty or throws, and BuildDates.ContentsOf receives
            // that null.
            string dir = null;
            try
            {
                string asm = typeof(BuildDates).Assembly.Location;
                dir = string.IsNullOrEmpty(asm) ? null : Path.GetDirectoryName(asm);
            }
            catch { dir = null; }
            // loaded is the assembly file's last write time. It stays null when the path is empty
            // or the file is not found.
            DateTime? loaded = null;
            try
            {
                string asm = typeof(BuildDates).Assembly.Location;
                if (!string.IsNullOrEmpty(asm) && File.Exists(asm))
                    loaded = File.GetLastWriteTime(asm);
            }
            catch { loaded = null; }
            string bd = BuildDates.ContentsOf(dir);
            // Takes the text before the first space of Target, "net48", to select the matching
            // build dates.
            string target = BuildInfo.Target.Split(' ')[0];
            // With no contents found, builds stays null rather than an empty list.
            List<BuildDate> builds = bd == null ? null : BuildDates.Read(bd, target);
            string acad = null;
            try { acad = BuildInfo.Acad; } catch { acad = null; }
            // BuildInfo.Acad returns "?" when it cannot read the version, so AboutText receives
            // null for an unknown version instead.
            if (acad == "?") acad = null;
            string running = AboutText.Running(BuildInfo.Version, BuildInfo.Target, acad, loaded);
            string builds_ = AboutText.Builds(builds, dir);
            string os = null, fw = null;
            try { os = Environment.OSVersion.VersionString; }
            catch { os = null; }
            // If reading the framework description throws, the CLR version number is used instead.
            try { fw = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription; }
            catch { fw = Environment.Version.ToString(); }
            // _details is a snapshot taken here, so Copy Details copies these values even if they
            // change later.
            _details = AboutText.Details(BuildInfo.Version, BuildInfo.Target, acad, loaded,
                                         builds, dir, os, fw);

            // The footer band is docked at the bottom first, and the body is added last so
            // LastChildFill gives it the remaining space.
            var root = new DockPanel { LastChildFill = true };
            var band = new Border { Height = 36, Background = Hn.Br(this, "HnStatus"),
                                    BorderBrush = Hn.Br(this, "HnEdge"),
                                    BorderThickness = new Thickness(0, 1, 0, 0) };
            var foot = new DockPanel { LastChildFill = true,
                                       Margin = new Thickness(10, 0, 10, 0) };
            // Children docked right stack inward in the order they are added, so Close sits at the
            // far right with Copy Details to its left.
            var ok = Hn.Primary(this, "Close", () => Close());
            // With IsDefault and IsCancel set, Enter and Esc both activate Close.
            ok.MinWidth = 76; ok.IsCancel = true; ok.IsDefault = true;
            DockPanel.SetDock(ok, Dock.Right);
            foot.Children.Add(ok);
            var copy = Hn.Btn(this, "Copy Details", CopyDetails);
            copy.Margin = new Thickness(0, 0, 8, 0);
            copy.ToolTip = "Puts the build's details on the clipboard, for a support email";
            DockPanel.SetDock(copy, Dock.Right);
            foot.Children.Add(copy);
            _dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6,
                                   Margin = new Thickness(0, 0, 8, 0),
                                   VerticalAlignment = VerticalAlignment.Center,
                                   Fill = Hn.Br(this, "HnOk") };
            // The dot docks left, and the text added last fills the remaining width, trimmed with
            // an ellipsis if too long.
            DockPanel.SetDock(_dot, Dock.Left);
            foot.Children.Add(_dot);
            _foot = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    Text = "The build in front of you" };
            foot.Children.Add(_foot);
            band.Child = foot;
            DockPanel.SetDock(band, Dock.Bottom);
            root.Children.Add(band);

            var body = new StackPanel { Margin = new Thickness(24, 18, 24, 10) };
            var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 16) };
            // Brand.Verdra selects which of Mark's two drawings is used.
            var mark = Mark(Brand.Verdra, 56);
            mark.Margin = new Thickness(0, 0, 16, 0);
            DockPanel.SetDock(mark, Dock.Left);
            head.Children.Add(mark);
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = Brand.Full, FontSize = 20,
                                   FontWeight = FontWeights.SemiBold,
                                   Foreground = Hn.Br(this, "HnInk"),
                                   TextTrimming = TextTrimming.CharacterEllipsis });
            names.Children.Add(new TextBlock { Text = "for AutoCAD® 2020–2027 · plain AutoCAD, Civil 3D later",
                                   FontSize = 12, Foreground = Hn.Br(this, "HnInk2"),
                                   Margin = new Thickness(0, 4, 0, 0),
                                   TextTrimming = TextTrimming.CharacterEllipsis });
            head.Children.Add(names);
            body.Children.Add(head);

            body.Children.Add(Fact("Running", running, false));
            body.Children.Add(Fact("Builds", builds_, true));
            // The Site row appears only when Brand.Verdra is true.
            if (Brand.Verdra)
                body.Children.Add(Fact("Site", "product-site.example", false));
            var notices = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            foreach (string line in AboutText.Trademarks())
                notices.Children.Add(new TextBlock { Text = line, FontSize = 10.5,
                                       Foreground = Hn.Br(this, "HnInk3"),
                                       TextTrimming = TextTrimming.CharacterEllipsis });
            body.Children.Add(notices);
            root.Children.Add(body);
            Content = root;

            // Handling Escape in the preview phase closes the window before a focused child
            // control can consume the key.
            PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; } };
        }

        public static void Open(ResourceDictionary kit)
        {
            try
            {
                if (_open != null) { _open.Activate(); return; }
                var w = new AboutWindow(kit);
                _open = w;
                w.Closed += (_, __) => { if (_open == w) _open = null; };
                w.Show();
            }
            catch (Exception ex) { Fault.Note("AboutWindow — did not open", ex); }
        }

        /// <summary>
        /// Builds a two-column row with a 72-pixel label and a star-sized value column. The value
        /// wraps, but MaxHeight cuts it to two lines, and the full text remains in the tooltip. For
        /// example, mono size 11 gives a line height of ceil(14.74) = 15 and a cap of 30, while
        /// size 12 gives 17 and 34.
        /// </summary>
        private FrameworkElement Fact(string key, string value, bool mono)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var head = new TextBlock { Text = key, FontSize = 10.5,
                                 FontWeight = FontWeights.SemiBold,
                                 Foreground = Hn.Br(this, "HnInk3"),
                                 VerticalAlignment = VerticalAlignment.Top,
                                 Margin = new Thickness(0, 1, 0, 0) };
            g.Children.Add(head);

            double fs = mono ? 11 : 12;
            var val = new TextBlock { Text = value ?? "", FontSize = fs,
                                 Foreground = Hn.Br(this, "HnInk"),
                                 TextWrapping = TextWrapping.Wrap,
                                 TextTrimming = TextTrimming.CharacterEllipsis,
                                 LineHeight = Math.Ceiling(fs * 1.34),
                                 LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                                 MaxHeight = 2 * Math.Ceiling(fs * 1.34),
                                 ToolTip = value,
                                 VerticalAlignment = VerticalAlignment.Top };
            if (mono) val.FontFamily = new FontFamily("Consolas");
            Grid.SetColumn(val, 1);
            g.Children.Add(val);
            return g;
        }

        /// <summary>
        /// Clipboard.SetText can throw while another process holds the clipboard. The failure is
        /// passed to Fault.Note and the footer asks for a retry with an amber dot, and a later
        /// success sets the dot back to HnOk.
        /// </summary>
        private void CopyDetails()
        {
            try
            {
                System.Windows.Clipboard.SetText(_details);
                _foot.Text = "Details copied · paste them into a support email";
                _dot.Fill = Hn.Br(this, "HnOk");
            }
            catch (Exception ex)
            {
                Fault.Note("AboutWindow — Copy Details", ex);
                _foot.Text = "The clipboard is busy · press Copy Details again";
                _dot.Fill = Hn.Br(this, "HnAmber");
            }
        }

        /// <summary>
        /// The first three bytes from Brand.Rgb are used as red, green and blue. The brush is
        /// frozen, which makes it immutable and shareable.
        /// </summary>
        private static SolidColorBrush Hex(string hex)
        {
            byte[] c = Brand.Rgb(hex);
            var b = new SolidColorBrush(Color.FromRgb(c[0], c[1], c[2]));
            b.Freeze(); return b;
        }

        /// <summary>
        /// Every coordinate below lies on a fixed 32×32 grid, and the Viewbox scales it uniformly
        /// to size; for example, 56 scales by 1.75.
        /// </summary>
        public static FrameworkElement Mark(bool switched, double size)
        {
            var can = new Canvas { Width = 32, Height = 32 };
            Brush ink = Brushes.White;
            can.Children.Add(new System.Windows.Shapes.Rectangle
                { Width = 32, Height = 32, RadiusX = 7, RadiusY = 7,
                  Fill = Hex(switched ? "#14684F" : "#5B6862") });
            // switched selects between two drawings on the same rounded square, whose fill colour
            // also changes with it.
            if (switched)
            {
                can.Children.Add(new System.Windows.Shapes.Path
                    { Data = Geometry.Parse("M8 10.5 L15 24 L22 10.5"),
                      Stroke = ink, StrokeThickness = 3.4, StrokeStartLineCap = PenLineCap.Round,
                      StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round });
                can.Children.Add(new System.Windows.Shapes.Path
                    { Data = Geometry.Parse("M22 10.5 C22.6 6.2 25.6 4 29 4.2 C28.6 7.8 25.8 10 22 10.5Z"),
                      Fill = ink });
            }
            else
            {
                var face = new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Stroke = ink, StrokeThickness = 2 };
                // Canvas offsets stay within the 32-unit grid: the 16-unit face placed at (5, 9)
                // reaches (21, 25).
                Canvas.SetLeft(face, 5); Canvas.SetTop(face, 9);
                can.Children.Add(face);
                var eye = new System.Windows.Shapes.Ellipse { Width = 3.2, Height = 3.2, Fill = ink };
                Canvas.SetLeft(eye, 11.4); Canvas.SetTop(eye, 15.4);
                can.Children.Add(eye);
                can.Children.Add(new System.Windows.Shapes.Path
                    { Data = Geometry.Parse("M19 11 L25 6"), Stroke = ink, StrokeThickness = 1.6 });
                var lamp = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Stroke = ink, StrokeThickness = 1.4 };
                Canvas.SetLeft(lamp, 23.5); Canvas.SetTop(lamp, 2.5);
                can.Children.Add(lamp);
            }
            return new Viewbox { Width = size, Height = size, Child = can,
                                 VerticalAlignment = VerticalAlignment.Top };
        }
    }
}
