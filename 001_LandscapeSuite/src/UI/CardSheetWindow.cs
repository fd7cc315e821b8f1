/*
 * Builds the groove editor for a ramp or step variant, stages and commits variant values, shows
 * and refreshes the This Area section for one area of the front drawing, and loads and compares
 * the card's editable state. Variant edits go through StageAcc into _accDraft, which holds only
 * values that differ from the kept ones in _accVals. CommitAccess writes the draft through Db and
 * clears _accVals so the next use reloads it. The area section hooks the front document's
 * CommandEnded and the window's Activated once, coalesces them into one idle-time reread, and
 * rebuilds the body only when the shown rows change. CardStateInit loads the card once and
 * snapshots it, and CardChangeNames compares a fresh snapshot against that snapshot once
 * CardTouched has set _cDirty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow : Window
    {
        // ===== Groove: where a ramp or a step carries an LED groove ===========

        private void GroovePane(StackPanel inner, string kind, Dictionary<string, string> vals, AccessNumbers n)
        {
            inner.Children.Add(Hn.Hint(this, "Where the " + (kind == "ramp" ? "ramp" : "step") + " carries a groove for an LED strip, and its size. The LED itself is a Lighting item: LED Along the Groove… lays it in the groove and the Lighting schedule counts it, never this item."));
            // Any kind other than "ramp" gets the step options and the StepsSpec value, so an
            // unexpected kind is treated as a step.
            string[] opts = kind == "ramp" ? VariantVals.RampGrooves : VariantVals.StepsGrooves;
            string where = kind == "ramp" ? RampSpec.Of(vals, n).GrooveWhere : StepsSpec.Of(vals, n).GrooveWhere;
            // IndexOf gives -1 when the current value is not among the options, for example an
            // empty value. Math.Max then selects the first option rather than none.
            int at = Math.Max(0, Array.IndexOf(opts, where));
            inner.Children.Add(Hn.Seg(this, opts.Select(o => VariantVals.GrooveWord(o)).ToArray(), at, i =>
            {
                // Choosing "none" stages an empty string, which the draft words show as the
                // profile's value. The body is then rebuilt so the pane reflects the choice.
                StageAcc("groove_where", opts[i] == "none" ? "" : opts[i]);
                BuildRefBody();
            }));

            var tbl = Hn.Table(this, 130);
            // Width and depth share one editor; only the label and the staged key differ.
            foreach (string key in new[] { "groove_w", "groove_d" })
            {
                string raw;
                // A missing key leaves raw null for Parse. A NaN result shows an empty box instead
                // of a number.
                vals.TryGetValue(key, out raw);
                double v = VariantVals.Parse(key, raw);
                // Each pass keeps its own key, so each box's callback stages the field it was made
                // for.
                string field = key;
                var box = Hn.NumBox(this, double.IsNaN(v) ? "" : MadeUnits.Box(v), t =>
                {
                    // A blank box stages an empty value, sending that size back to the profile's.
                    // The footer is refreshed without rebuilding the body.
                    if (string.IsNullOrWhiteSpace(t))
                    {
                        StageAcc(field, "");
                        PartsFoot();
                        return;
                    }
                    double mm;
                    // Text that does not parse, and sizes of zero or below, are ignored. Nothing
                    // is staged and the earlier draft value stays.
                    if (!MadeUnits.Parse(t, out mm) || mm <= 0)
                        return;
                    // The "R" format with AccInv writes the size as round-trip text, so reading it
                    // back gives the same double.
                    StageAcc(field, mm.ToString("R", AccInv));
                    PartsFoot();
                });
                box.Width = 90;
                box.HorizontalAlignment = HorizontalAlignment.Left;
                // The text callback only stages and refreshes the footer. The full rebuild waits
                // until focus leaves the box, since rebuilding the body would replace the box
                // while it is being typed in.
                box.LostFocus += (s, e) => BuildRefBody();
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                line.Children.Add(box);
                line.Children.Add(new TextBlock
                {
                    Text = MadeUnits.Word(),
                    Margin = new Thickness(10, 0, 0, 0),
                    FontSize = 11,
                    Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                Hn.RowCell(this, tbl, key == "groove_w" ? "Width" : "Depth", line);
            }
            // This row shows the profile's own sizes from n beside the variant's edits. Only
            // groove_w is asked whether it is yours to fill.
            Hn.Row(this, tbl, "The profile's",
                AccMm(n["groove_w"]) + " × " + AccMm(n["groove_d"]) + " · LED Groove Width, Depth"
                + (n.YoursToFill("groove_w") ? " · Yours to Fill" : ""), true, null);
            // A fixed 6-unit spacer between the selector and the size table.
            inner.Children.Add(new Border { Height = 6 });
            inner.Children.Add(tbl);
            inner.Children.Add(LaidWith());
        }

        /// <summary>The ramps already laid with this variant.</summary>
        private UIElement LaidWith()
        {
            // When the read fails, laid stays empty and the row says "nothing yet".
            string laid = "";
            try
            {
                // AccessVals is called only to obtain _accVid. If it is still empty, the filter
                // matches no mirror.
                if (string.IsNullOrEmpty(_accVid))
                    AccessVals();
                laid = string.Join(" · ", Db.AccessMirrors()
                    .Where(m => !string.IsNullOrEmpty(_accVid) && m.VariantId == _accVid)
                    .Select(m => m.Name));
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the ramps laid with this variant were not read", ex); }
            var tbl = Hn.Table(this, 130);
            // Names are joined with " · ", for example "Ramp A · Ramp B". The note says a change
            // reaches those ramps only when they are laid again.
            Hn.Row(this, tbl, "Laid with it", laid.Length > 0 ? laid + " (a change reaches them when laid again)" : "nothing yet", true, null);
            return new Border { Margin = new Thickness(0, 6, 0, 0), Child = tbl };
        }

        /// <summary>Stages a variant value; a value equal to the kept one
        /// leaves the draft.</summary>
        private void StageAcc(string field, string text)
        {
            // Kept values are loaded on first use, and again after CommitAccess has set _accVals
            // to null.
            if (_accVals == null)
                AccessVals();
            string was;
            _accVals.TryGetValue(field, out was);
            // Null and empty count as equal, and the comparison is ordinal. If "12" is kept,
            // staging "12" drops the field from the draft. Staging "" for a field with no kept
            // value does the same.
            if (string.Equals(was ?? "", text ?? "", StringComparison.Ordinal))
            {
                _accDraft.Remove(field);
                return;
            }
            // A null text is stored as "", the same value that returns a field to the profile's.
            _accDraft[field] = text ?? "";
        }

        /// <summary>
        /// Describes each staged change as "&lt;field word&gt;, old → new". An empty old or new
        /// value reads as "the profile's", so staging 15 over an unset width gives "…, the
        /// profile's → 15".
        /// </summary>
        private List<string> AccessDraftWords()
        {
            var words = new List<string>();
            if (_accDraft.Count == 0)
                return words;
            // Changes are listed in the order of VariantVals.Fields. A key not in that list gets
            // index -1 and comes first.
            foreach (var kv in _accDraft.OrderBy(k => Array.IndexOf(VariantVals.Fields, k.Key)))
            {
                string was;
                // StageAcc loads _accVals before it adds to the draft, so the old value is read
                // from the kept set.
                _accVals.TryGetValue(kv.Key, out was);
                words.Add(AccWord(kv.Key) + ", " + (string.IsNullOrEmpty(was) ? "the profile's" : was)
                    + " → " + (string.IsNullOrEmpty(kv.Value) ? "the profile's" : kv.Value));
            }
            return words;
        }

        /// <summary>Writes the staged variant values; returns how many were kept.</summary>
        private int CommitAccess()
        {
            // An empty draft writes nothing and needs no variant id.
            if (_accDraft.Count == 0)
                return 0;
            if (string.IsNullOrEmpty(_accVid))
            {
                // The id is looked up from the item's id and the variant key; a null key is passed
                // as "". A failed lookup only notes the fault and falls to the check below.
                try { _accVid = Db.VariantIdFor(_def.Id, _variantKey ?? "") ?? ""; }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's id", ex); }
            }
            // Without an id, the method throws before anything is written, and the whole draft
            // stays staged.
            if (string.IsNullOrEmpty(_accVid))
                throw new InvalidOperationException("the variant has no id — its sizes cannot be kept");
            int kept = 0;
            // The loop works on a copy because entries are removed as they are written.
            foreach (var kv in _accDraft.ToList())
            {
                // A failed write throws. Fields written before it are already out of the draft,
                // and the rest stay staged, so a later commit writes only those.
                if (!Db.SetVariantVal(_accVid, kv.Key, kv.Value))
                    throw new InvalidOperationException("no project is open — a variant's sizes are the project's");
                _accDraft.Remove(kv.Key);
                kept++;
            }
            // Dropping the kept values makes the next StageAcc or AccessVals reload them, now
            // including what was just written.
            _accVals = null;
            return kept;
        }

        // ===== "This Area": what this area is, whatever the room says =========
        //
        // The area's own record (AreaFacts), refreshed when an LS command
        // has run in the front drawing. An area with no record shows no such
        // line.

        /// <summary>
        /// Shows this area and watches the front drawing for its change; the
        /// watch is held for the window's life. Only an LS command, or the
        /// window coming to the front, leads to a new read.
        /// </summary>
        public void ShowThisArea(ThisArea area)
        {
            // Setting the area also starts the watch. The rebuild is skipped while Making is set.
            _area = area;
            WatchThisArea();
            if (!Making)
                BuildRefBody();
        }

        private void WatchThisArea()
        {
            try
            {
                // A non-null _areaDoc means the hooks are already in place, so repeated calls add
                // no second handler. Without an area nothing is watched.
                if (_areaDoc != null || _area == null)
                    return;
                // Only the document in front at this moment is watched, even if another drawing
                // comes to the front later.
                _areaDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (_areaDoc == null)
                    return;
                // CommandEnded is removed again in Closed; the Activated handler belongs to the
                // window itself.
                _areaDoc.CommandEnded += OnAreaCommandEnded;
                Activated += OnAreaCardActivated;
                Closed += (s, e) =>
                {
                    // Unhooking on close keeps the document from calling into a closed window.
                    try { if (_areaDoc != null) _areaDoc.CommandEnded -= OnAreaCommandEnded; }
                    catch { }
                    _areaDoc = null;
                };
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — This Area does not follow the drawing", ex); }
        }

        private void OnAreaCommandEnded(object sender, CommandEventArgs e)
        {
            try
            {
                // Only commands whose global name starts with "LS" trigger a reread, in any case.
                // "LSLAY" does, "MOVE" does not; a MOVE is picked up when the window is next
                // activated.
                string name = e != null ? (e.GlobalCommandName ?? "") : "";
                if (name.StartsWith("LS", StringComparison.OrdinalIgnoreCase))
                    QueueAreaRead();
            }
            catch { }
        }

        private void OnAreaCardActivated(object sender, EventArgs e)
        {
            QueueAreaRead();
        }

        /// <summary>
        /// _areaQueued coalesces triggers. Several command ends and activations before idle lead to
        /// one read.
        /// </summary>
        private void QueueAreaRead()
        {
            if (_areaQueued || _area == null)
                return;
            // If BeginInvoke itself throws, the catch below resets the flag so later triggers can
            // queue again.
            _areaQueued = true;
            try
            {
                // Behind whatever the drawing library's own events raised:
                // the area is read once, then.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(() =>
                {
                    // The flag is cleared before reading so that a trigger raised during the read
                    // can queue another.
                    _areaQueued = false;
                    try
                    {
                        // The read is dropped if the area was cleared, the window is still being
                        // made, or it is no longer loaded.
                        if (_area == null || Making || !IsLoaded) return;
                        // The area is read again by its handle from the drawing.
                        ThisArea fresh = LandscapeSuite.Drawing.AreaFacts.Read(_area.Handle);
                        if (fresh == null)
                            return; // the area left the drawing
                        // Equal words mean nothing shown would change, so the rebuild is skipped.
                        if (string.Equals(AreaWords(fresh), AreaWords(_area), StringComparison.Ordinal))
                            return; // nothing that is shown changed
                        _area = fresh;
                        BuildRefBody();
                    }
                    catch (Exception ex) { Fault.Note("CardSheetWindow — This Area was not read again", ex); }
                }));
            }
            catch { _areaQueued = false; }
        }

        /// <summary>
        /// Flattens the shown rows into one string for comparison: each row as label=value on its
        /// own line, then the Laid flag. Rows ("Area", "12 m²") with Laid true give "Area=12
        /// m²\nTrue".
        /// </summary>
        private static string AreaWords(ThisArea a)
        {
            var sb = new StringBuilder();
            foreach (var r in a.Rows())
                sb.Append(r[0]).Append('=').Append(r[1]).Append('\n');
            return sb.Append(a.Laid).ToString();
        }

        /// <summary>
        /// This Area on a hard variant's card: the area's rows and the
        /// commands that act on it, in a group of its own.
        /// </summary>
        private void RefThisArea()
        {
            // The section appears only on a hard variant's card, not when raw or soft, and only
            // when an area is set.
            if (_area == null || IsRaw || _soft || !IsHardVariantCard())
                return;
            // With the hard-variant frame, the area is shown as ledger facts instead of a group,
            // and the method stops here.
            if (HardVariantFrame) { LedgerThisArea(); return; }

            try
            {
                var body = new StackPanel();
                var tbl = Hn.Table(this, 110);
                foreach (string[] row in _area.Rows())
                    Hn.Row(this, tbl, row[0], row[1], false, row[0] == "Laid" && _area.LaidChanged ? "amber" : null);
                body.Children.Add(tbl);

                var acts = new WrapPanel { Margin = new Thickness(8, 6, 8, 8) };
                // Both labels run LSLAY; only the wording depends on whether the area is already
                // laid.
                var lay = Hn.BtnSmall(this, _area.Laid ? "Lay Again…" : "Lay at True Size…", () =>
                {
                    AreaCommand("LSLAY");
                });
                lay.ToolTip = "The Lay window on this area (LSLAY) — Back to Hatch is there too";
                lay.Margin = new Thickness(0, 0, 4, 4);
                acts.Children.Add(lay);
                var bord = Hn.BtnSmall(this, "Border…", () =>
                {
                    AreaCommand("LSBORDER");
                });
                bord.ToolTip = "The Border window on this area (LSBORDER)";
                bord.Margin = new Thickness(0, 0, 4, 4);
                acts.Children.Add(bord);
                var pick = Hn.BtnSmall(this, "Select in Drawing", () =>
                {
                    SelectArea(true);
                });
                pick.ToolTip = "Grip this area in the drawing";
                pick.Margin = new Thickness(0, 0, 4, 4);
                acts.Children.Add(pick);
                body.Children.Add(acts);

                // The group's count comes from the area itself.
                RefBody.Children.Add(Hn.Group(this, "This Area", _area.Count(), "ok", body, true));
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — This Area is not shown", ex); }
        }

        private void LedgerThisArea()
        {
            try
            {
                var inner = new StackPanel();
                foreach (string[] row in _area.Rows())
                {
                    string k = row[0], v = row[1];
                    // The Area row passes true to CFrame.Words and is always ink-coloured. The
                    // other rows pass false, and a changed Laid row is amber.
                    if (k == "Area")
                    {
                        CFrame.LedgerFact(inner, "Area",
                            CFrame.Words(v, true, "HnInk"));
                        continue;
                    }
                    CFrame.LedgerFact(inner, k, CFrame.Words(v, false,
                        (k == "Laid" && _area.LaidChanged) ? "HnAmber" : "HnInk"));
                }
                var acts = new WrapPanel { Margin = new Thickness(8, 6, 8, 4) };
                // A laid area has a tab of its own (Re-Lay · Back to Hatch ·
                // Explode to Pieces · Border…): the card selects it, the tab appears.
                if (_area.Laid)
                {
                    AreaBtn(acts, LayAsHatch, "Selects this area: its own tab opens on the ribbon (Re-Lay · Back to Hatch · Explode to Pieces · Border…)",
                        () => { SelectArea(true, true); });
                }
                else
                {
                    // An unlaid area gets a button that runs LSLAY through AreaCommand.
                    AreaBtn(acts, "Lay at True Size", "The laying ribbon on this area (LSLAY)", () => ReLayArea());
                }
                AreaBtn(acts, "Usage…", "Usage Allocation on this area (LSUSAGE): what it is for; nothing is selected", () => UsageFromCard());
                AreaBtn(acts, "Select in Drawing", "Grip this area in the drawing", () => SelectThisArea());
                inner.Children.Add(new Border
                {
                    Background = B("HnKeyCell"), BorderBrush = B("HnPanel"), BorderThickness = new Thickness(0, 1, 0, 0),
                    Child = acts,
                });
                RefBody.Children.Add(CFrame.LedgerPlaced("This Area", _area.Count(), inner, "HnOk"));
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — This Area is not shown", ex); }
        }

        /// <summary>
        /// Adds a small button with its tooltip and the same 4-unit right and bottom margin as the
        /// other area buttons.
        /// </summary>
        private void AreaBtn(Panel host, string words, string tip, Action act)
        {
            var b = Hn.BtnSmall(this, words, act);
            b.ToolTip = tip;
            b.Margin = new Thickness(0, 0, 4, 4);
            host.Children.Add(b);
        }

        private static StackPanel Beside(UIElement a, UIElement b)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { a, b }
            };
        }

        /// <summary>The labels of the area's rows.</summary>
        internal List<string> ThisAreaLabels()
        {
            // With no area the list is empty, not null.
            var labels = new List<string>();
            if (_area == null)
                return labels;
            foreach (string[] row in _area.Rows())
                labels.Add(row[0]);
            return labels;
        }

        internal void ReLayArea()
        {
            AreaCommand("LSLAY");
        }

        internal void SelectThisArea()
        {
            SelectArea(true);
        }

        private ObjectId AreaId(Document doc)
        {
            // Gives ObjectId.Null whenever the area cannot be found. Callers stop on a null id.
            if (doc == null || _area == null)
                return ObjectId.Null;
            long handle;
            // The handle is hex text; a handle of "2A3F" parses to 10815. Text that does not parse
            // returns Null without a message on the card.
            if (!long.TryParse(_area.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle))
                return ObjectId.Null;
            ObjectId id;
            // GetObjectId is asked not to create the id and throws when the handle is not in this
            // database. That failure, like an erased object, ends in the message below.
            try { id = doc.Database.GetObjectId(false, new Handle(handle), 0); }
            catch { id = ObjectId.Null; }
            if (id.IsNull || id.IsErased)
            {
                CardSay("This area is not in the drawing in front any more.", true);
                return ObjectId.Null;
            }
            return id;
        }

        private bool SelectArea(bool say, bool itsTab = false)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                ObjectId id = AreaId(doc);
                if (id.IsNull)
                    return false;
                // The implied selection is set while UndoGroup.ReadLock holds the document.
                using (UndoGroup.ReadLock(doc))
                {
                    // The implied selection is the drawing's pickfirst set, so a command sent next
                    // runs on this area without asking.
                    doc.Editor.SetImpliedSelection(new ObjectId[] { id });
                }
                // Focus moves to the drawing view so the selection can be seen. A failure there is
                // ignored.
                try { Utils.SetFocusToDwgView(); } catch { }
                if (say)
                    CardSay(itsTab
                        ? "This area is selected: its own tab is on the ribbon (Re-Lay · Back to Hatch · Explode to Pieces)."
                        : "This area is selected in the drawing.", false);
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the area was not selected", ex);
                CardSay("Could not select the area: " + ex.Message, true);
                return false;
            }
        }

        private void UsageFromCard()
        {
            // With an area, the dialog is handed this area; without one,
            // LSUSAGE runs in the drawing and asks for a selection.
            if (_area != null)
            {
                try
                {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    // While another command is running, the card asks the user to finish it first
                    // instead of starting a second one.
                    if (!string.IsNullOrEmpty(doc.CommandInProgress))
                    {
                        CardSay("Finish the command in the drawing first, then press it again.", true);
                        return;
                    }
                    ObjectId id = AreaId(doc);
                    if (id.IsNull) return;
                    // The dialog gets the area's id directly, so nothing is selected in the
                    // drawing.
                    LandscapeSuite.Drawing.SiteUse.UsageMenu.Hand(doc, new ObjectId[] { id }, "LSUSAGE");
                    CardSay("LSUSAGE opens on this area.", false);
                }
                catch (Exception ex)
                {
                    Fault.Note("CardSheetWindow — Usage Allocation was not handed this area", ex);
                    CardSay("Could not start Usage Allocation: " + ex.Message, true);
                }
                return;
            }
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { CardSay("Open a drawing first: Usage Allocation is about what is drawn.", true); return; }
                if (!string.IsNullOrEmpty(doc.CommandInProgress))
                {
                    CardSay("Finish the command in the drawing first, then press it again.", true);
                    return;
                }
                LandscapeSuite.Core.QueuedCommand.Mark();
                // "_." asks for the built-in English command name, and the trailing space ends the
                // input. The other arguments activate the document, leave the inactive document
                // alone and echo the command.
                doc.SendStringToExecute("_.LSUSAGE ", true, false, true);
                try { Utils.SetFocusToDwgView(); } catch { }
                CardSay("LSUSAGE runs in the drawing: pick what to allocate.", false);
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — Usage Allocation was not sent", ex);
                CardSay("Could not start Usage Allocation: " + ex.Message, true);
            }
        }

        private void AreaCommand(string command)
        {
            // The area is selected first and the command is sent to the
            // drawing, where it runs on that selection. A drawing that no
            // longer holds the area says so on the card.
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!string.IsNullOrEmpty(doc.CommandInProgress))
                {
                    CardSay("Finish the command in the drawing first, then press it again.", true);
                    return;
                }
                // The area must be selected first, so the command finds it as its selection.
                // Passing false keeps SelectArea quiet, and only the message below is shown.
                if (!SelectArea(false))
                    return;
                LandscapeSuite.Core.QueuedCommand.Mark();
                doc.SendStringToExecute("_." + command + " ", true, false, true);
                try { Utils.SetFocusToDwgView(); } catch { }
                CardSay(command + " runs on this area in the drawing.", false);
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — " + command + " was not sent", ex);
                CardSay("Could not start " + command + ": " + ex.Message, true);
            }
        }

        /// <summary>The card's current values, opened once from the shelf's
        /// own fields (_def).</summary>
        private void CardStateInit()
        {
            // The card state is loaded once per window. Later calls keep any edits already made.
            if (_cardLoaded)
                return;
            _cardLoaded = true;
            _hpColours = null;
            _cName = _def.Name;
            _cDesc = _def.Description;
            _cCatId = _def.CategoryId;
            // An item without units is taken as "unitless".
            _cUnits = _def.Units ?? "unitless";
            // Property keys are matched without regard to case, both here and in the snapshot
            // copy.
            _cProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _libProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _libDesc = _def.Description;   // the shelf's own library description
            try
            {
                foreach (var kv in Db.Library.Props(_def.Id))
                    _libProps[kv.Key] = kv.Value;
                // On the job tier, _cProps holds only the item's own values, while the library's
                // stay apart in _libProps. Otherwise the card starts from a copy of the library's.
                if (_jobTier)
                {
                    foreach (var kv in Db.ItemProps(_def.Id))   // this Shelf's values above the library's
                        _cProps[kv.Key] = kv.Value;
                    _cDesc = Db.ItemDescription(_def.Id, _def.Description);
                    // _libDesc becomes the library item's description, or null when there is no
                    // such item. A failed read keeps the shelf's description.
                    try { BlockDef libI = Db.Library.Item(_def.Id); _libDesc = libI == null ? null : libI.Description; }
                    catch { }
                }
                else
                {
                    foreach (var kv in _libProps)
                        _cProps[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the card opens without its spec values", ex); }
            _cSizes = new List<BlockSize>();
            // Each part is loaded on its own. A failure leaves that list empty and does not stop
            // the rest.
            try { _cSizes.AddRange(Db.GetBlockSizes(_def.Id)); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the card opens without its sizes", ex); }
            _cAttrs = new List<KeyValuePair<string, string>>();
            try
            {
                if (_def.Attrs != null)
                    foreach (KeyValuePair<string, string> kvp in _def.Attrs)
                        _cAttrs.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value));
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the card opens without its attributes", ex); }
            _cPhotos = new List<string>();
            try
            {
                // The item's own photo comes first. Library photos follow unless already present,
                // ignoring case, so "a.jpg" and "A.JPG" appear once.
                if (!string.IsNullOrEmpty(_def.PhotoPath))
                    _cPhotos.Add(_def.PhotoPath);
                foreach (string p in Db.GetBlockPhotos(_def.Id))
                    if (!_cPhotos.Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                        _cPhotos.Add(p);
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the card opens without its photos", ex); }
            // -1 marks a card with no photo.
            _cPhoto = _cPhotos.Count > 0 ? 0 : -1;
            // This snapshot is the baseline that CardChangeNames compares against.
            _cOpened = CardSnap();
        }

        /// <summary>
        /// Holds the card flattened to strings, so two snapshots compare by plain string equality.
        /// Props is a separate copy.
        /// </summary>
        private sealed class CardSnapshot
        {
            public string Name, Desc, Cat, Units, Attrs, Sizes, Photos;
            public Dictionary<string, string> Props;
        }

        private CardSnapshot CardSnap()
        {
            var s = new CardSnapshot
            {
                Name = _cName ?? "",
                Desc = _cDesc ?? "",
                Cat = _cCatId ?? "",
                Units = _cUnits ?? "",
                Props = new Dictionary<string, string>(
                    _cProps ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase),
            };
            try
            {
                s.Attrs = _cAttrs == null ? ""
                    : string.Join("\n", _cAttrs.Select(a => a.Key + "=" + a.Value).ToArray());
            }
            catch { s.Attrs = ""; }
            try
            {
                // Sizes are compared by their labels alone. A null size counts as an empty label.
                s.Sizes = _cSizes == null ? ""
                    : string.Join("\n", _cSizes.Select(z => z != null ? (z.Label ?? "") : "").ToArray());
            }
            catch { s.Sizes = ""; }
            try
            {
                // The chosen index is part of the string, so choosing another photo counts as a
                // change. ["a", "b"] with index 1 gives "a\nb|1".
                s.Photos = _cPhotos == null ? ""
                    : string.Join("\n", _cPhotos.ToArray()) + "|" + _cPhoto.ToString();
            }
            catch { s.Photos = ""; }
            return s;
        }

        /// <summary>Which card fields differ from what was opened — by their
        /// own words. Empty when nothing differs.</summary>
        private List<string> CardChangeNames()
        {
            var names = new List<string>();
            // Until CardTouched sets _cDirty, the list is empty even if values differ.
            if (!_cDirty)
                return names;
            CardSnapshot now = CardSnap();
            CardSnapshot was = _cOpened;
            // With no baseline, only a general name can be given.
            if (was == null)
            {
                names.Add("The Card's Fields");
                return names;
            }
            if (now.Name != was.Name) names.Add("Name");
            if (now.Desc != was.Desc) names.Add("Description");
            if (now.Cat != was.Cat) names.Add("Shelf");
            if (now.Units != was.Units) names.Add("Units");
            try
            {
                // Field keys map to their labels, and a field with no label uses its key.
                var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (CategoryField f in CardFields())
                    if (f != null && !string.IsNullOrEmpty(f.Key))
                        labels[f.Key] = string.IsNullOrEmpty(f.Label) ? f.Key : f.Label;
                // The union of both key sets catches properties that were added as well as ones
                // that were removed.
                var keys = new HashSet<string>(now.Props.Keys, StringComparer.OrdinalIgnoreCase);
                keys.UnionWith(was.Props.Keys);
                foreach (string key in keys)
                {
                    string oldV, newV;
                    was.Props.TryGetValue(key, out oldV);
                    now.Props.TryGetValue(key, out newV);
                    // A missing value and an empty one count as the same.
                    if (string.Equals(oldV ?? "", newV ?? "", StringComparison.Ordinal))
                        continue;
                    string word;
                    if (!labels.TryGetValue(key, out word))
                        word = key == "page_url" ? "Product Page" : key;
                    if (!names.Contains(word)) names.Add(word);
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — naming the changed fields", ex); }
            if (now.Attrs != was.Attrs) names.Add("Attributes");
            if (now.Sizes != was.Sizes) names.Add("Sizes");
            if (now.Photos != was.Photos) names.Add("Photographs");
            try
            {
                // Any own edit adds "Custom Properties". A failure here is ignored.
                if (OwnEdits().Count > 0) names.Add("Custom Properties");
            }
            catch { }
            // When the card is marked dirty but no field differs, a general name is returned, so
            // the list is never empty once _cDirty is set.
            if (names.Count == 0) names.Add("The Card's Fields");
            return names;
        }

        private void CardTouched() { _cDirty = true; }

        /// <summary>
        /// Keys in _folded are the sections shown shut.
        /// </summary>
        private bool Folded(string key)
        {
            return _folded.Contains(key);
        }

        private void Fold(string key, bool shut)
        {
            // Adding a key already there, or removing one that is absent, changes nothing.
            if (shut) _folded.Add(key); else _folded.Remove(key);
        }
    }
}
