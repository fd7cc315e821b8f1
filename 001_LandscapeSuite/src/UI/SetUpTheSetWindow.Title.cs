/*
 * Builds the lines that show what the number and match patterns print for a sample sheet, plus a
 * list of the codes those patterns still lack. Soft can run FillTitleNote again, which replaces
 * _printsTitle with a fresh text block so Preview writes into the one on screen. Each note from
 * CodesNote is a Bit: a text, amber when something is missing, with an optional door that opens
 * the code table.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // What the number and the match line print for a sample sheet, and which codes are still
    // missing for them.
    public partial class SetUpTheSetWindow
    {
        /// <summary>
        /// The prints lines, set when their notes are built. Soft and Preview skip any that are
        /// still null.
        /// </summary>
        private TextBlock _printsTitle;
        private TextBlock _printsMatch;
        private TextBlock _printsRev;
        private TextBlock _printsWords;
        /// <summary>
        /// The wrap that FillTitleNote refills in place.
        /// </summary>
        private WrapPanel _noteTitle;

        private UIElement TitleNote(ProjectSheet real, ProjectSheet sample)
        {
            _noteTitle = new WrapPanel { Margin = new Thickness(8, 0, 8, 8) };
            FillTitleNote(_noteTitle, real, sample);
            return _noteTitle;
        }

        private void FillTitleNote(WrapPanel wrap, ProjectSheet real, ProjectSheet sample)
        {
            // Clears and rebuilds the whole note, so the code notes are recomputed on every fill.
            wrap.Children.Clear();
            wrap.Children.Add(Dim("prints ", 0));
            _printsTitle = Prints(SheetSet.NumberFor(sample, _ctx));
            wrap.Children.Add(_printsTitle);
            // real is the numbered sheet the sample came from, or null when the set has none.
            wrap.Children.Add(Dim(real != null
                ? "as sheet " + SheetSet.NumberFor(real, _ctx) + " · " + SheetSet.CatOf(real, _ctx.DwgCat) + " · " + real.FileName + " prints it"
                : "as the first sheet would print it — the set has no numbered sheet yet", 0));
            foreach (UIElement bit in CodesNote())
            {
                wrap.Children.Add(Dim("  ·  ", 0));
                wrap.Children.Add(bit);
            }
        }

        private UIElement MatchNote(ProjectSheet real, ProjectSheet sample)
        {
            WrapPanel wrap = new WrapPanel { Margin = new Thickness(8, 0, 8, 8) };
            wrap.Children.Add(Dim("prints ", 0));
            // The match line is prefixed with "^ ", as it is in Soft and Preview.
            _printsMatch = Prints("^ " + SheetSet.MatchTextFor(sample, _ctx));
            wrap.Children.Add(_printsMatch);
            wrap.Children.Add(Dim((real != null ? "on sheet " + SheetSet.NumberFor(real, _ctx) + " · " : "")
                + "names the neighbour of the same discipline · the arrow points into the part it names", 0));
            return wrap;
        }

        private TextBlock Prints(string text)
        {
            return new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0) };
        }

        // One note per code the number pattern uses: which categories or drawings have no code,
        // the stage's code, and the project fields not typed yet.
        private List<UIElement> CodesNote()
        {
            List<UIElement> bits = new List<UIElement>();
            // A note on category codes appears only when the number pattern uses a category part.
            // It lists every category whose Code is "??".
            if (SheetSet.UsesKind(_nm, "category"))
            {
                List<string> none = new List<string>();
                foreach (string c in _sc.All()) if (_sc.Code(c) == "??") none.Add(c);
                bits.Add(Bit(none.Count > 0
                        ? none.Count + (none.Count == 1 ? " category has" : " categories have") + " no code — " + string.Join(", ", none.ToArray())
                        : "category codes set",
                    none.Count > 0, none.Count > 0 ? "Category Codes ▸" : "Edit ▸", () => OpenCodes("cat")));
            }
            if (SheetSet.UsesKind(_nm, "drawing"))
            {
                int blank = 0;
                foreach (ProjectDrawing d in _dwgs)
                {
                    string code;
                    // Drawings with no entry, or with an empty code, are counted; they print their
                    // file name.
                    if (!_nm.DwgCodes.TryGetValue(d.Path ?? "", out code) || string.IsNullOrEmpty(code)) blank++;
                }
                bits.Add(Bit(blank > 0 ? blank + " drawing" + (blank == 1 ? " prints" : "s print") + " the file name" : "drawing codes set",
                    blank > 0, blank > 0 ? "Drawing Codes ▸" : "Edit ▸", () => OpenCodes("dwg")));
            }
            if (SheetSet.UsesKind(_nm, "stage"))
            {
                // The stage note is amber when the stage code is empty, including when the project
                // has no stage.
                string code = SheetSet.StageCode(_ctx);
                bits.Add(Bit(string.IsNullOrEmpty(_ctx.Stage) ? "the project has no stage yet — set it on Overview"
                        : code.Length > 0 ? _ctx.Stage + " → " + code : _ctx.Stage + " has no code",
                    code.Length == 0, "Stage Codes ▸", () => OpenCodes("stg")));
            }
            List<string> missing = new List<string>();
            bool anyField = false;
            // Only the number pattern is checked. Project fields other than code that print
            // nothing for the sample are listed once each. If all of them are typed, a plain note
            // says so; with no such fields, there is no note.
            foreach (SheetSet.Seg sg in _nm.Title)
            {
                if (sg.K != "project") continue;
                string field = (sg.F ?? "code").ToLowerInvariant();
                if (field == "code") continue;
                anyField = true;
                if (SheetSet.SegText(sg, SampleOrFirst(), _ctx).Length == 0 && !missing.Contains(SheetSet.ProjectFieldName(field)))
                    missing.Add(SheetSet.ProjectFieldName(field));
            }
            if (missing.Count > 0) bits.Add(Bit(string.Join(", ", missing.ToArray()) + " not typed yet — type in Project Info", true, null, null));
            else if (anyField) bits.Add(Bit("project fields as typed in Project Info", false, null, null));
            return bits;
        }

        /// <summary>
        /// A note text, amber when amber is true, with a door button only when door is given.
        /// </summary>
        private UIElement Bit(string text, bool amber, string door, Action act)
        {
            StackPanel bit = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            TextBlock t = Dim(text, 0);
            if (amber) t.Foreground = Hn.Br(this, "HnAmber");
            bit.Children.Add(t);
            if (door != null)
            {
                Button b = Hn.BtnSmall(this, door, act);
                b.Margin = new Thickness(6, 0, 0, 0);
                bit.Children.Add(b);
            }
            return bit;
        }
    }
}
