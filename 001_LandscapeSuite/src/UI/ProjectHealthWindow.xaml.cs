/*
 * Builds what each row of the project health window offers and shows. RowActs turns a row's
 * Problem, and its DeltaLeg when it has one, into RowAct buttons. Each button carries a word, a
 * door string, a tip and an enabled state, chosen by family, kind and severity. When the drawing
 * is closed, a door that needs it open is chained behind an open-first door through
 * HealthPlan.OpenWord and HealthPlan.OpenThen. Detail and LinesBlock build the expanded panel
 * under a row, and LinesStand decides whether a problem's lines sit inside that panel or stand
 * under the row. Show_Click lights in the drawing what an automatic fix changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class ProjectHealthWindow : Window
    {
        /// <summary>
        /// The button's Tag must hold the AutoFix.Healed record. Its Handles string is split on
        /// single spaces, and each handle that still resolves in the open drawing is lit under
        /// LightCase.HealedShow. Any exception goes to Fault.Note instead of reaching the window.
        /// </summary>
        private void Show_Click(object sender, RoutedEventArgs e)
        {
            AutoFix.Healed h = (sender as Button)?.Tag as AutoFix.Healed;
            if (h == null) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = DrawingFactsReader.OpenDocFor(h.Path);
                // Handles only resolve in an open document, so a closed drawing stops here with a
                // footer message and sets _footHeld.
                if (doc == null) { Foot(HealthPlan.Sheet(h.Path) + " is not open — open it first to see what was put right", false); _footHeld = true; return; }
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // The drawing is made active before its entities are lit.
                if (dm.MdiActiveDocument != doc) dm.MdiActiveDocument = doc;
                var ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
                // Empty pieces from doubled spaces are skipped. Handles whose entities are gone
                // simply fail TryHandle, so a partly erased act still lights what remains.
                if (h.Handles != null)
                    foreach (string hx in h.Handles.Split(' '))
                    {
                        Autodesk.AutoCAD.DatabaseServices.ObjectId id;
                        if (!string.IsNullOrEmpty(hx) && Drawing.CalloutPlacer.TryHandle(doc.Database, hx, out id)) ids.Add(id);
                    }
                // If no handle survives, the user is told nothing is left, instead of lighting an
                // empty set.
                if (ids.Count == 0) { Foot("Nothing of that act is in " + HealthPlan.Sheet(h.Path) + " any more", false); _footHeld = true; return; }
                var rule = AutoFix.RuleOf(h.Rule);
                List<Autodesk.AutoCAD.Geometry.Point3d> lit;
                // The highlight is labelled with the rule's Name when AutoFix.RuleOf knows the
                // rule, otherwise with the raw rule text; n is the count that was lit.
                int n = Drawing.CalloutPlacer.HighlightSuspects(doc, ids, LightCase.HealedShow, rule != null ? rule.Name : h.Rule, out lit);
                // A failure to move focus to the drawing view is ignored, so the footer message is
                // still written.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                Foot("Showing " + n + " put right in " + HealthPlan.Sheet(h.Path) + " — Esc clears the light", false); _footHeld = true;
            }
            catch (Exception ex) { Fault.Note("ProjectHealthWindow.Show", ex); }
        }

        /// <summary>
        /// Only delegates to HealthPlan.Hue.
        /// </summary>
        private static string FamHex(string fam)
        {
            return HealthPlan.Hue(fam);
        }

        // A row that is one question repeated in each drawing.
        private static bool IsDelta(Problem p) { return p != null && !string.IsNullOrEmpty(p.Family) && p.Drawings != null; }
        /// <summary>
        /// True only when a second act exists whose door begins with "paper:" (ordinal comparison).
        /// Such rows get their second act added early, next to Show, and are kept out of the later
        /// generic second-act branch.
        /// </summary>
        private static bool PaperDoor(Problem p)
        {
            return p != null && !string.IsNullOrEmpty(p.Fix2Word) && p.Fix2Door != null && p.Fix2Door.StartsWith("paper:", StringComparison.Ordinal);
        }

        /// <summary>Every act a row carries.</summary>
        private List<RowAct> RowActs(HealthRow r)
        {
            // The order in which acts are added is their order in the row.
            var acts = new List<RowAct>();
            Problem p = r.P;
            if (p == null) return acts;
            string key = p.Key ?? "";
            string rowPath = r.Path;
            // A row without a path counts as open, so its acts are never wrapped in an open-first
            // door.
            bool rowOpen = string.IsNullOrEmpty(rowPath) || IsOpen(rowPath);
            // Data-only rows bypass all drawing logic, delta legs included.
            if (p.DataOnly) return DataRowActs(p);

            DeltaLeg leg = r.Leg;
            // Per-drawing (delta) legs build their acts from the leg's own open, fix and show
            // flags. The other rows fall through to the Go, Fix and Fix2 fields further down.
            if (leg != null && IsDelta(p))
            {
                string why = string.IsNullOrEmpty(leg.Why) ? null : leg.Why;
                // held is the tip shown on disabled acts. The unit reason gets its own longer
                // wording, any other reason is capitalised and given a full stop, and no reason
                // leaves it null.
                string held = why == "fix the unit first" ? "Waits for the unit: this drawing's unit is not the project's, so anything redrawn now would come out the wrong size. Set the Drawing's Unit first (above)."
                    : why == null ? null : HealthPlan.Cap(why) + ".";
                // Unit and not-listed rows build their own Show acts in their branches below. For
                // a closed drawing, Show becomes "dopenthen:path|dshow:key|path".
                if (p.Kind != "unit" && p.Kind != "notlisted")
                {
                    if (leg.IsOpen) acts.Add(new RowAct { Word = "Show", Door = "dshow:" + key + "|" + leg.Path, Enabled = leg.CanShow, Tip = leg.CanShow ? ShowTip : held, Look = true });
                    else acts.Add(new RowAct { Word = "Open & Show", Door = "dopenthen:" + leg.Path + "|dshow:" + key + "|" + leg.Path, Tip = OpenShowTip, Look = true });
                    if (PaperDoor(p)) acts.Add(new RowAct { Word = p.Fix2Word, Door = p.Fix2Door, Enabled = leg.IsOpen, Tip = leg.IsOpen ? p.Fix2Tip : "Open the drawing first: As It Prints reads the drawing in front.", Look = true });
                }
                // Whether the fix can run depends on the drawing's state: CanFix when it is open,
                // CanOpenFix when it would be opened first.
                bool canFix = leg.IsOpen ? leg.CanFix : leg.CanOpenFix;
                // An enabled act's tip prefers the leg's own Consequence. Otherwise it falls back
                // to an undo note when open, or an open-and-leave-open note when closed.
                string legTip = !canFix ? held : ((leg.Consequence ?? (leg.IsOpen ? "One Ctrl+Z. Nothing is saved." : "Opens it, does it, and leaves it open for you to look and save.")));
                // A not-listed row offers only replacement and Project Items, and returns before
                // any generic fix act.
                if (p.Kind == "notlisted")
                {
                    acts.Add(new RowAct { Word = leg.IsOpen ? "Change To…" : "Open & Change To…", Door = leg.IsOpen ? FixDoor(p, leg) : OpenFixDoor(p, leg), Enabled = canFix,
                        Tip = canFix ? "Replace the placed things with an item already on the project." + (leg.IsOpen ? "" : " Opens the drawing first.") : held });
                    acts.Add(new RowAct { Word = "Project Items", Door = "ditems:" + key + "|" + leg.Path, Tip = "Opens Project Items — add it there from the Library; this row clears by itself." });
                    return acts;
                }
                // An unread row pairs the bring-in act with a naming act, which defaults to "Name
                // It".
                if (p.Kind == "unread")
                {
                    acts.Add(BringItInAct(p));
                    acts.Add(new RowAct { Word = leg.IsOpen ? p.FixWord ?? "Name It" : HealthPlan.OpenWord(p.FixWord ?? "Name It"), Door = leg.IsOpen ? FixDoor(p, leg) : OpenFixDoor(p, leg), Enabled = canFix, Tip = legTip });
                    return acts;
                }
                // A lay row gives up to three acts. Re-lay appears only when ReLayWord is set,
                // Keep As Edited always appears, and Re-Lay & Edit uses the "dfix2:key|path" door.
                // Each carries its own Line.
                if (p.Kind == "lay")
                {
                    if (!string.IsNullOrEmpty(p.ReLayWord))
                    {
                        string relayDoor = "drelay:" + key + "|" + leg.Path;
                        acts.Add(new RowAct { Word = leg.IsOpen ? p.ReLayWord : HealthPlan.OpenWord(p.ReLayWord),
                            Door = leg.IsOpen ? relayDoor : HealthPlan.OpenThen(leg.Path, relayDoor), Enabled = canFix, Tip = !canFix ? held : (p.ReLayTip ?? "One Ctrl+Z. Nothing is saved."), Line = p.ReLayLine });
                    }
                    acts.Add(new RowAct { Word = leg.IsOpen ? p.FixWord ?? "Keep As Edited" : HealthPlan.OpenWord(p.FixWord ?? "Keep As Edited"), Door = leg.IsOpen ? FixDoor(p, leg) : OpenFixDoor(p, leg), Enabled = canFix, Tip = legTip, Line = p.FixLine });
                    string second = "dfix2:" + key + "|" + leg.Path;
                    acts.Add(new RowAct { Word = leg.IsOpen ? p.Fix2Word ?? "Re-Lay & Edit" : HealthPlan.OpenWord(p.Fix2Word ?? "Re-Lay & Edit"), Door = leg.IsOpen ? second : HealthPlan.OpenThen(leg.Path, second), Enabled = canFix, Tip = !canFix ? held : (p.Fix2Tip ?? "One Ctrl+Z. Nothing is saved."), Line = p.Fix2Line });
                    return acts;
                }
                // Unit rows with both answers get Show, the change act and the second act.
                // Otherwise they get one "Set to <unit>" act.
                if (p.Kind == "unit")
                {
                    if (UnitTwoAnswers(p))
                    {
                        if (leg.IsOpen) acts.Add(new RowAct { Word = "Show", Door = "dshow:" + key + "|" + leg.Path, Enabled = true, Tip = "Brings the drawing in front. Nothing changes.", Look = true });
                        else acts.Add(new RowAct { Word = "Open & Show", Door = "dopenthen:" + leg.Path + "|dshow:" + key + "|" + leg.Path, Tip = OpenShowTip, Look = true });
                        // Unlike the other branches, this keeps FixDoor for a closed drawing and
                        // stays enabled whenever the drawing is closed, whatever canFix says.
                        acts.Add(new RowAct { Word = leg.IsOpen ? p.FixWord : HealthPlan.OpenWord(p.FixWord), Door = FixDoor(p, leg), Enabled = canFix || !leg.IsOpen, Tip = (leg.IsOpen ? "" : "Opens it in front of you, then: ") + "writes the project's unit as its label and re-measures its tags; no geometry moves; one Ctrl+Z; nothing is saved." });
                        string d2 = "dfix2:" + key + "|" + leg.Path;
                        acts.Add(new RowAct { Word = leg.IsOpen ? p.Fix2Word : HealthPlan.OpenWord(p.Fix2Word), Door = leg.IsOpen ? d2 : HealthPlan.OpenThen(leg.Path, d2), Enabled = true, Tip = (leg.IsOpen ? "" : "Opens it in front of you, then: ") + (p.Fix2Tip ?? "Says what the drawing's size means read both ways and lights it. Nothing is rescaled.") });
                    }
                    else { string setAct = "Set to " + UnitWord(p); acts.Add(new RowAct { Word = leg.IsOpen ? setAct : HealthPlan.OpenWord(setAct), Door = FixDoor(p, leg), Enabled = canFix || !leg.IsOpen, Tip = leg.IsOpen ? "Sets this drawing's unit to the project's and re-measures its tags — no geometry moves; one Ctrl+Z; nothing is saved." : "Opens it in front of you, sets its unit to the project's and re-measures its tags — leaves it open for you to look and save." }); }
                    return acts;
                }
                // An informational (Know) row with nothing to fix returns with only its Show act,
                // or with none when the paper act was not added either.
                if (p.Sev == Severity.Know && !leg.CanFix) return acts;
                string word = ActWord(p, r.Count);
                acts.Add(new RowAct { Word = leg.IsOpen ? word : HealthPlan.OpenWord(word), Door = leg.IsOpen ? FixDoor(p, leg) : OpenFixDoor(p, leg), Enabled = canFix, Tip = legTip });
                // For a style row, the other drawing's tile (from TheirsTile) replaces the second
                // fix with an act that changes the project's choice. Its door is "duse:key|style",
                // the same one the multi-drawn gap acts use.
                DeltaTile theirs = TheirsTile(r);
                // The !PaperDoor test keeps a paper act already added near Show from being added a
                // second time here.
                if (p.Family == "style" && p.Kind != "assignname" && theirs != null)
                {
                    string use = "duse:" + key + "|" + theirs.Style;
                    acts.Add(new RowAct { Word = "Make Theirs the Project's",
                        Door = use, Tip = "Changes the project's choice, not the drawing: " + (theirs.Label ?? theirs.Style) + " becomes what this project draws with — every other drawing then shows its own as differing. The library is untouched. It asks first." });
                }
                else if (!string.IsNullOrEmpty(p.Fix2Word) && !PaperDoor(p))
                    acts.Add(new RowAct { Word = leg.IsOpen ? p.Fix2Word : HealthPlan.OpenWord(p.Fix2Word), Door = leg.IsOpen ? ("dfix2:" + key + "|" + leg.Path) : HealthPlan.OpenThen(leg.Path, "dfix2:" + key + "|" + leg.Path), Enabled = canFix,
                        Tip = canFix ? (p.Fix2Tip ?? "One Ctrl+Z. Nothing is saved.") : held });
                return acts;
            }
            // A site-use row with both doors gets a wrapped go act and an unwrapped fix act, and
            // returns at once.
            if (p.Family == "siteuse" && !string.IsNullOrEmpty(p.Door) && !string.IsNullOrEmpty(p.FixDoor)) { acts.Add(Wrapped(rowPath, rowOpen, Label(p.Go), p.Door, "Selects where it stands and fits the view — nothing changes.", true)); acts.Add(new RowAct { Word = p.Fix, Door = p.FixDoor, Tip = "Code Profile ▸ Site Use, this row's numbers lit." }); return acts; }
            else if (!string.IsNullOrEmpty(p.Go) && !string.IsNullOrEmpty(p.Door))
            {   string g = Label(p.Go); bool lookAct = IsLookWord(g);
                // Look acts such as Show are always offered. Any other go act is offered only when
                // the severity is not Know.
                if (lookAct || p.Sev != Severity.Know) acts.Add(Wrapped(rowPath, rowOpen, g, p.Door, lookAct ? ShowTip : null, lookAct)); }
            // The fix and second-fix acts of a Know row appear only when NoteAct is set.
            if (!string.IsNullOrEmpty(p.Fix) && !string.IsNullOrEmpty(p.FixDoor))
            {   if (p.Sev != Severity.Know || p.NoteAct)
                    acts.Add(Wrapped(rowPath, rowOpen, p.FixWord ?? Label(p.Fix), p.FixDoor, p.Consequence, false)); }
            if (!string.IsNullOrEmpty(p.Fix2Word) && !string.IsNullOrEmpty(p.Fix2Door))
            {   if (p.Sev != Severity.Know || p.NoteAct)
                    acts.Add(Wrapped(rowPath, rowOpen, p.Fix2Word, p.Fix2Door, p.Fix2Tip, IsLookWord(p.Fix2Word))); }
            return acts;
        }

        /// <summary>
        /// Checked in a set order, data rows get exactly one primary act. A "dovr:" fix door comes
        /// first, then a code clash, then a door of the row's own. Next comes the generic
        /// "dfixdata:key" act for anything but a gap drawn in two or more ways. Such a gap instead
        /// gets one "Make X the Project's" act per drawn tile.
        /// </summary>
        internal static List<RowAct> DataRowActs(Problem p)
        {
            var acts = new List<RowAct>();
            if (p == null) return acts;
            string key = p.Key ?? "";
            // A clash is a Kind containing "clash" in any letter case, or a fix door exactly equal
            // to "dcodes".
            bool clash = (p.Kind ?? "").IndexOf("clash", StringComparison.OrdinalIgnoreCase) >= 0 || p.FixDoor == "dcodes";
            if (!string.IsNullOrEmpty(p.FixDoor) && p.FixDoor.StartsWith("dovr:", StringComparison.Ordinal))
                acts.Add(new RowAct { Word = string.IsNullOrEmpty(p.Fix) ? "Fix" : Label(p.Fix), Door = p.FixDoor, Tip = p.Consequence });
            else if (clash)
                acts.Add(new RowAct { Word = "Open Codes", Door = CodesDoor(p), Tip = "The Codes window — the one place a code is written." });
            else if (OwnDataDoor(p.FixDoor))
                acts.Add(new RowAct { Word = !string.IsNullOrEmpty(p.FixWord) ? p.FixWord : DataWord(p), Door = p.FixDoor, Tip = p.Consequence ?? p.Tip });
            else if (p.Family != "gap" || p.Drawn == null || p.Drawn.Count <= 1)
                acts.Add(new RowAct { Word = DataWord(p), Door = "dfixdata:" + key, Tip = p.Consequence });
            else
                foreach (DeltaTile t in p.Drawn)
                    if (t != null) acts.Add(new RowAct { Word = "Make " + (t.Label ?? t.Style) + " the Project's", Door = "duse:" + key + "|" + t.Style, Tip = "Makes " + (t.Label ?? t.Style) + " what this project draws with — no drawing touched; it asks first." });
            // A second data act is added only when its door is a door of the row's own, not a
            // "dfixdata:" one.
            if (!string.IsNullOrEmpty(p.Fix2Word) && OwnDataDoor(p.Fix2Door))
                acts.Add(new RowAct { Word = p.Fix2Word, Door = p.Fix2Door, Tip = p.Fix2Tip, Look = IsLookWord(p.Fix2Word) });
            return acts;
        }

        /// <summary>
        /// The act is enabled only when a Fix2Door exists; without one it shows disabled with a
        /// null door. The word defaults to "Bring It In", and a null problem gives a disabled
        /// default act.
        /// </summary>
        internal static RowAct BringItInAct(Problem p)
        {
            bool scan = p != null && !string.IsNullOrEmpty(p.Fix2Door);
            return new RowAct { Word = (p != null && !string.IsNullOrEmpty(p.Fix2Word)) ? p.Fix2Word : "Bring It In", Door = scan ? p.Fix2Door : null, Enabled = scan, Tip = p != null ? p.Fix2Tip : null };
        }

        /// <summary>
        /// Any non-empty door that does not start with "dfixdata:" counts as the row's own.
        /// </summary>
        private static bool OwnDataDoor(string door)
        {
            return !string.IsNullOrEmpty(door) && !door.StartsWith("dfixdata:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Wrapping happens only when the drawing is closed and HealthPlan.NeedsItOpen says the
        /// door needs it open. A tip of "X" then becomes "Opens the drawing in front of you first,
        /// then: X", and an empty tip ends the prefix with a full stop.
        /// </summary>
        private static RowAct Wrapped(string path, bool open, string word, string door, string tip, bool look)
        {
            if (!open && HealthPlan.NeedsItOpen(door))
                return new RowAct { Word = HealthPlan.OpenWord(word), Door = HealthPlan.OpenThen(path, door), Look = look, Tip = "Opens the drawing in front of you first" + (string.IsNullOrEmpty(tip) ? "." : ", then: " + tip) };
            return new RowAct { Word = word, Door = door, Tip = tip, Look = look };
        }

        /// <summary>
        /// The word is trimmed, then matched by its prefix in any letter case. "  show all" counts
        /// as a look word, but "Re-Show" does not.
        /// </summary>
        private static bool IsLookWord(string w)
        {
            string s = (w ?? "").Trim();
            return s.StartsWith("Show", StringComparison.OrdinalIgnoreCase) || s.StartsWith("Highlight", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The word a row's act carries: what it does.</summary>
        internal static string ActWord(Problem p, int n)
        {
            // The count is appended only when positive. For a style row with n = 3 the word is
            // "Redraw 3"; with n = 0 it is "Redraw".
            if (p == null) return "Fix";
            string k = p.Kind ?? "", c = n > 0 ? " " + n : "";
            switch (p.Family)
            {
                case "style": return k == "assignname" ? "Assign" : "Redraw" + c;
                case "unread": return p.FixWord ?? "Name It";
                case "gap": return k == "miss" ? "Rebuild" + c : "Fix";
                case "untagged": return "Tag Them";
                case "code":
                    if (k == "code") return "Update" + c;
                    if (k == "tagunit") return "Re-Measure";
                    break;
                case "fault":
                    if (k == "layer") return "Move" + c;
                    if (k == "ovr" || k == "scale") return "Reset" + c;
                    break;
            }
            // Any family and kind without a fixed word uses FixWord, or "Fix" when that is empty.
            return string.IsNullOrEmpty(p.FixWord) ? "Fix" : p.FixWord;
        }

        private static string DataWord(Problem p)
        {
            // A Fix text other than the literal "Fix" wins. A gap with exactly one drawn tile
            // names that tile, using its Label, or its Style when the label is null.
            if (!string.IsNullOrEmpty(p.Fix) && !string.Equals(p.Fix, "Fix", StringComparison.Ordinal)) return Label(p.Fix);
            if (p.Family == "gap" && p.Drawn != null && p.Drawn.Count == 1) return "Make " + (p.Drawn[0].Label ?? p.Drawn[0].Style) + " the Project's";
            return string.IsNullOrEmpty(p.Fix) ? "Fix" : Label(p.Fix);
        }

        /// <summary>A unit row that carries both answers.</summary>
        internal static bool UnitTwoAnswers(Problem p)
        {
            // Both words must be non-empty. RowActs then offers Show, the labelling fix and the
            // second answer.
            return p != null && p.Kind == "unit" && !string.IsNullOrEmpty(p.FixWord) && !string.IsNullOrEmpty(p.Fix2Word);
        }

        // The unit a unit row's changing act names, taken from its own sentence.
        private static string UnitWord(Problem p)
        {
            // The match is case-sensitive and takes the first run of letters after "the project is
            // " or "the project is in ". "...the project is in Feet..." yields "Feet", which is
            // passed through HealthPlan.Cap. With no match the act reads "Set to the Project's".
            var m = System.Text.RegularExpressions.Regex.Match(p != null ? (p.Text ?? "") : "", "the project is (in )?(?<u>[A-Za-z]+)");
            return m.Success ? HealthPlan.Cap(m.Groups["u"].Value) : "the Project's";
        }

        /// <summary>
        /// Paragraphs are added in a fixed order, and the border collapses when none of them
        /// applies.
        /// </summary>
        private Border Detail(Problem p, string path)
        {
            // An empty path means the whole job (JobKey). It then has no leg, so TextFor, LegItems
            // and the file-changed note are skipped.
            if (string.IsNullOrEmpty(path)) path = JobKey;
            var stack = new StackPanel();
            DeltaLeg leg = path == JobKey ? null : LegOn(p, path);
            string text = null;
            if (p.TextFor != null && leg != null)
            {
                // A leg-specific sentence from TextFor is tried first. An exception there just
                // falls back to p.Text.
                try { text = p.TextFor.Invoke(leg.Path, leg.Count); } catch { text = null; }
            }
            if (string.IsNullOrEmpty(text)) text = p.Text ?? "";
            foreach (string onePath in PathsOf(p))
            {
                string file = FileOf(onePath);
                if (file.Length > 0) text = text.Replace(" in " + file, "").Replace(file, HealthPlan.Sheet(onePath));
            }
            string sentence = null;
            try { sentence = HealthPlan.Sentence(p, path == JobKey ? null : path); } catch { sentence = null; }
            // The text is left out when HealthPlan.SameWords finds it matches the sentence
            // HealthPlan.Sentence builds for this row and path. A failure while building that
            // sentence only leaves it null.
            if (text.Length > 0 && !HealthPlan.SameWords(text, sentence))
                stack.Children.Add(Para(Cap(text.Trim()), Ink2Hex, 12));
            // A count of one here means the text paragraph was added, so the problem's Tip becomes
            // its tooltip.
            if (!string.IsNullOrEmpty(p.Tip) && stack.Children.Count == 1)
            {
                var first = stack.Children[0] as TextBlock;
                if (first != null) first.ToolTip = p.Tip;
            }
            if (HasSwap(p))
            {
                FrameworkElement swap = SwapPictures(p, 62, true);
                swap.HorizontalAlignment = HorizontalAlignment.Left;
                swap.Margin = new Thickness(0, 6, 0, 4);
                stack.Children.Add(swap);
            }
            // Data-only rows do not show their consequence in the panel.
            if (!string.IsNullOrEmpty(p.Consequence) && !p.DataOnly)
                stack.Children.Add(Para(p.Consequence, Ink3Hex, 11.5));
            if (p.Family == "style" || p.Family == "gap")
            {
                if (p.Decided != null || (p.Drawn != null && p.Drawn.Count > 0))
                    stack.Children.Add(Strip(p));
            }
            if (p.Detail != null && p.Detail.Count > 0)
            {
                // The detail table is skipped when HealthPlan.DetailSaidByItems finds the leg's
                // item list already says the same.
                if (!HealthPlan.DetailSaidByItems(p.Detail, leg != null ? leg.Items : null))
                    stack.Children.Add(DetailTable(p.Detail));
            }
            // Lines that stand are drawn by StandingLines under the row instead, so they appear in
            // only one of the two places.
            if (p.Lines != null && p.Lines.Count > 0 && !LinesStand(p))
                stack.Children.Add(LinesBlock(p, path == JobKey ? null : path));
            if (leg != null && leg.Items != null && leg.Items.Count > 0)
                stack.Children.Add(LegItems(leg));
            if (leg != null && !string.IsNullOrEmpty(leg.FileChangedSince))
                stack.Children.Add(Para(Cap(leg.FileChangedSince) + " — Read All Drawings Again reads it.", Ink3Hex, 11));
            return new Border { Background = Br("#333333"), BorderBrush = Br("#4E4E4E"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(88, 6, 14, 12), Child = stack,
                Visibility = stack.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible };
        }

        /// <summary>
        /// Lines stand when the problem asks for it (StandLines), or when an untagged row has
        /// Parts. Without lines nothing stands.
        /// </summary>
        internal static bool LinesStand(Problem p)
        {
            if (p == null || p.Lines == null || p.Lines.Count == 0) return false;
            if (p.StandLines) return true;
            return p.Family == "untagged" && p.Parts != null;
        }

        /// <summary>
        /// Returns null when the row has no standing lines. An empty row path becomes null so that
        /// LinesBlock treats the row as open.
        /// </summary>
        private Border StandingLines(HealthRow r)
        {
            if (r == null || !LinesStand(r.P)) return null;
            string path = string.IsNullOrEmpty(r.Path) ? null : r.Path;
            return new Border { Background = Br("#303030"), BorderBrush = Br("#2E2E2E"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(88, 0, 14, 4), Child = LinesBlock(r.P, path) };
        }

        private StackPanel LinesBlock(Problem p, string path)
        {
            var block = new StackPanel { Margin = new Thickness(0, 6, 0, 4) };
            // With no path the lines count as open, so their doors are not wrapped.
            bool open = string.IsNullOrEmpty(path) || IsOpen(path);
            foreach (ProblemLine line in p.Lines)
            {
                if (line == null) continue;
                var dock = new DockPanel { Margin = new Thickness(0, 3, 0, 3), LastChildFill = true };
                // Buttons dock right in the order they are added, so Word3 sits far right, Word2
                // to its left and the main Word leftmost, with a wider gap before it.
                if (!string.IsNullOrEmpty(line.Word3) && !string.IsNullOrEmpty(line.Door3))
                    AddLineDoor(dock, path, open, line.Word3, line.Door3, line.Tip3, line.Enabled, p.Key, 6);
                if (!string.IsNullOrEmpty(line.Word2) && !string.IsNullOrEmpty(line.Door2))
                    AddLineDoor(dock, path, open, line.Word2, line.Door2, line.Tip2, line.Enabled, p.Key, 6);
                if (!string.IsNullOrEmpty(line.Word) && !string.IsNullOrEmpty(line.Door))
                    AddLineDoor(dock, path, open, line.Word, line.Door, line.Tip, line.Enabled, p.Key, 12);
                var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // A positive Disc number draws a numbered circle on the left, red or not by
                // DiscRed. A bold lead-in is then followed by two spaces before the line text.
                if (line.Disc > 0)
                {
                    var disc = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = DiscBrush(line.DiscRed), Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center, BorderBrush = Br("#1A1A1A"), BorderThickness = new Thickness(1),
                        Child = new TextBlock { Text = line.Disc.ToString(), FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Br(line.DiscRed ? "#FFFFFF" : "#1A1A1A"),
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                    DockPanel.SetDock(disc, Dock.Left);
                    dock.Children.Add(disc);
                    var said = new TextBlock { FontSize = 12, Foreground = Br(InkHex), TextWrapping = TextWrapping.Wrap };
                    if (!string.IsNullOrEmpty(line.Bold))
                    {
                        said.Inlines.Add(new Run(line.Bold) { FontWeight = FontWeights.SemiBold });
                        said.Inlines.Add(new Run("  "));
                    }
                    said.Inlines.Add(new Run(line.Text ?? ""));
                    words.Children.Add(said);
                }
                else
                    words.Children.Add(new TextBlock { Text = line.Text ?? "", FontSize = 12, Foreground = Br(InkHex), TextWrapping = TextWrapping.Wrap });
                if (!string.IsNullOrEmpty(line.Detail))
                    words.Children.Add(new TextBlock { Text = line.Detail, FontSize = 11, Foreground = Br(Ink3Hex), TextWrapping = TextWrapping.Wrap });
                // The words are added last so that LastChildFill gives them the width the buttons
                // leave.
                dock.Children.Add(words);
                block.Children.Add(dock);
            }
            return block;
        }

        private static Brush DiscBrush(bool red)
        {
            // The colour comes as an RGB byte triple from LightLook.PrintColour. The brush is then
            // frozen, which makes it read-only as WPF allows.
            byte[] rgb = LightLook.PrintColour(red, false, false);
            var brush = new SolidColorBrush(Color.FromRgb(rgb[0], rgb[1], rgb[2]));
            brush.Freeze();
            return brush;
        }

        private void AddLineDoor(DockPanel dock, string path, bool open, string word, string door, string tip, bool enabled, string key, double left)
        {
            // Each line button goes through the same open-first wrapping as row acts, and is a
            // look act when its word starts with Show or Highlight.
            RowAct act = Wrapped(path, open, word, door, tip, IsLookWord(word));
            Button button = LineAct(act.Word, act.Door, new List<string> { key }, false, enabled, act.Tip);
            button.Margin = new Thickness(left, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            dock.Children.Add(button);
        }
    }
}
