/*
 * Provides the shell for project edit windows: subclasses fill Body and supply the pending
 * changes, the write, the idle footer text and a repaint. DoSave writes only when Changes() is
 * non-empty and turns an exception into a one-shot Receipt. It then repaints and, on success,
 * calls Saved while leaving the window open. Foot enables Save from the change count and shows
 * either the Receipt once or a summary built from the changes. The close guard gets Changes and
 * DoSave, so closing with pending changes can offer a save.
 */
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
namespace LandscapeSuite.UI {
// Set Made. The base of the Set Made windows: a body the subclass fills, and
// a footer with a line that says what has changed, Cancel and Save.
public abstract class SetMadeWindow : Window {
    protected readonly Project P;
    protected readonly Action Saved;
    protected Button SaveBtn;
    /// <summary>
    /// One-shot footer message; Foot shows it once and then clears it.
    /// </summary>
    protected string Receipt;
    protected readonly Grid Body = new Grid { Margin = new Thickness(12) };
    protected readonly TextBlock FootLine = new TextBlock();

    /// <summary>
    /// An empty list means nothing to save: Save is disabled, DoSave returns true without writing,
    /// and the close guard receives this same method.
    /// </summary>
    public abstract IList<string> Changes();
    protected abstract bool Write();
    protected abstract string Idle();
    public abstract void Paint();

    protected SetMadeWindow(Project p, Action saved, string title, int w, int h) {
        // Take the palette's resources, so every window reads alike.
        try { if (PluginEntry.View != null) Resources = PluginEntry.View.Resources; } catch { }
        P = p; Saved = saved;
        // The title shows the project code, or the name when the code is empty; p must not be
        // null.
        Title = title + " · " + (string.IsNullOrEmpty(p.Code) ? p.Name : p.Code);
        Width = w; Height = h; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 11.5;
        Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");

        var root = new DockPanel { LastChildFill = true };

        var foot = new Border { Height = 34, Background = Hn.Br(this, "HnStatus"),
            BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(8, 0, 8, 0) };
        var fd = new DockPanel { LastChildFill = true };

        SaveBtn = Hn.Primary(this, "Save", delegate { DoSave(); }); SaveBtn.MinWidth = 110;
        var cc = Hn.Btn(this, "Cancel", delegate { Hn.CloseQuietly(this); }); cc.MinWidth = 80; cc.Margin = new Thickness(0, 0, 6, 0);
        var fr = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        fr.Children.Add(cc); fr.Children.Add(SaveBtn);
        DockPanel.SetDock(fr, Dock.Right); fd.Children.Add(fr);

        FootLine.VerticalAlignment = VerticalAlignment.Center; FootLine.FontSize = 11;
        FootLine.Foreground = Hn.Br(this, "HnInk2"); FootLine.TextTrimming = TextTrimming.CharacterEllipsis;
        fd.Children.Add(FootLine);

        foot.Child = fd;
DockPanel.SetDock(foot, Dock.Bottom); root.Children.Add(foot);

        root.Children.Add(Body);
        Content = root;
        Hn.GuardClose(this, title, Changes, () => DoSave(), null);
        try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
    }

    /// <summary>
    /// Write if there is anything to write. True when there was nothing to
    /// write or the write went through.
    /// </summary>
    protected bool DoSave() {
        if (Changes().Count == 0) return true;      // nothing made, nothing to write — not an error
        bool ok;
        try { ok = Write(); }
        catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note(GetType().Name + ".Save", ex); Receipt = "Not saved: " + ex.Message; ok = false; }
        // Repaints whether or not the write worked, so a receipt or the new state reaches the
        // screen.
        Paint();
        if (ok) {
            // Save leaves the window open — Cancel is the way out.
            if (Saved != null) try { Saved(); } catch { }
        }
        return ok;
    }

    // ---------------- the footer line ----------------

    protected void Foot() {
        var c = Changes();
        SaveBtn.IsEnabled = c.Count > 0;
        // Receipt is cleared as it is shown, so the following Foot falls back to the change
        // summary.
        if (Receipt != null) { FootLine.Text = Receipt; FootLine.ToolTip = Receipt; Receipt = null; return; }
        FootLine.Text = SetMade.FootWords(c, Idle());
        FootLine.ToolTip = null;
    }

    // ---------------- rows ----------------

    protected Border Row(string label, bool changed, UIElement value) {
        var g = new Grid { MinHeight = 34 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = changed ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk2") });
        // Non-FrameworkElement values keep their own alignment.
        var fe = value as FrameworkElement;
        if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 1);
        g.Children.Add(value);
        return new Border { Child = g, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
    }
    /// <summary>One button per option; the current one is filled, and edged amber when it differs from the saved one.</summary>
    protected UIElement Switch(string[] opts, string cur, string saved, Action<string> pick) {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (string o in opts) {
            var oo = o; bool on = o == cur;
            var b = new Button { Content = o, Height = 22, Padding = new Thickness(11, 0, 11, 0), Margin = new Thickness(0, 0, 2, 0), FontSize = 11.5,
                Background = on ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken"),
                Foreground = on ? System.Windows.Media.Brushes.White : Hn.Br(this, "HnInk2"),
                BorderBrush = on && cur != saved ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1, 1, 1, on && cur != saved ? 2 : 1) };
            // Calls pick first so the new value is stored before Paint redraws from it.
            b.Click += delegate { pick(oo); Paint(); };
            s.Children.Add(b);
        }
        return s;
    }
}
}
