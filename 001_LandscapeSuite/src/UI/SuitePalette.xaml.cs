/*
 * Turns a row of the palette's Δ list, named by its key and a drawing path, into a repair, and
 * decides whether a drawing object belongs to a row's kind and style filter. DoorFix works on a
 * drawing that is already open. DoorOpenFix opens a closed drawing and uses WhenOpenAndActive to
 * wait on AutoCAD's Idle event until it is active and quiet. It then re-reads the finding and
 * follows the same RunWhenActive → FixOne path. FixOne first branches on a few special kinds, then
 * on the problem's family inside an undo lock. Callers run AfterDeltaDoor only when FixOne returns
 * zero or more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        #region Beyond the drawing

        /// <summary>
        /// The test depends on the row kind, and a null wantStyles accepts any style. "h2" accepts
        /// only a hatch under an overlay in slot 1. "h1", "ph" and "miss" accept a hatch that is
        /// not under an overlay, or whose slot is 0. For example, under=true with ov=1 matches "h2"
        /// but not "h1". Unknown kinds match everything, and any exception counts as no match.
        /// </summary>
        static bool KindMatches(DBObject o, string kind, HashSet<string> wantStyles)
        {
            try
            {
                switch (kind)
                {
                    case "sym":
                        var styleId = Core.CountEngine.SymbolIdFromXData(o);
                        return (wantStyles == null || (styleId != null && wantStyles.Contains(styleId)));
                    case "h1": case "h2": case "ph": case "miss":
                        var h = o as Hatch; if (h == null) return false;
                        bool under;
                        int ov = Core.CountEngine.OverlaySlot(h, out under);
                        if (kind == "h2") return under && ov == 1;
                        return !under || ov == 0;
                    case "layer":
                        var le = o as Entity;
                        // An entity with a null layer is compared as the empty string.
                        return le != null && (wantStyles == null || wantStyles.Contains(le.Layer ?? ""));
                    case "ovr":
                        var oe = o as Entity; return oe != null && Core.CountEngine.DrawOverrides(oe).Length > 0;
                    case "scale":
                        var el = o as BlockReference; return el != null && Core.CountEngine.ScaleFault(el).Length > 0;
                    case "border":
                        var bh = o as Hatch;
                        // The border style can only be read inside the database's top transaction.
                        // With no database or no open transaction the style stays null, so the
                        // object does not match.
                        var tr = o.Database == null ? null : o.Database.TransactionManager.TopTransaction;
                        var sty = (bh == null || tr == null) ? null : Drawing.BorderDraw.StyleValue(bh, tr);
                        return sty != null && (wantStyles == null || wantStyles.Contains(sty));
                    case "lay":
                        var l = Drawing.LayHatch.StyleValue(o as Hatch);
                        // A layout style in the set matches first. Without a style set, only a
                        // layout style counts. With a set, a hatch whose border style is in the
                        // set also matches.
                        if (l != null && (wantStyles == null || wantStyles.Contains(l))) return true;
                        if (wantStyles == null) return false;
                        var h2 = o as Hatch; var t2 = o.Database == null ? null : o.Database.TransactionManager.TopTransaction;
                        var st2 = (h2 == null || t2 == null) ? null : Drawing.BorderDraw.StyleValue(h2, t2);
                        return st2 != null && wantStyles.Contains(st2);
                    default: return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when a fix was scheduled or handed on, and false when nothing was started.
        /// When relay is set, it is passed to FixOne as its whole-drawing flag, so a "lay" row goes
        /// through ReLayAreas rather than the single-row re-lay.
        /// </summary>
        bool DoorFix(string key, string path, bool alt = false, bool relay = false)
        {
            var pr = FindingFor(key);
            if (pr == null) { Flash("already done — nothing left to fix here."); return false; }

            Autodesk.AutoCAD.ApplicationServices.Document doc = Core.DrawingFactsReader.OpenDocFor(path);
            // The drawing was closed after the list was read. A relay row reopens through
            // DoorOpenThen with a "drelay:" tag, so the re-lay path is kept; other rows go through
            // DoorOpenFix.
            if (doc == null)
            {
                string name = Path.GetFileName(path);
                if (MessageBox.Show(name + " was closed after this list was read — open it and fix?", Brand.Product,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
                if (!relay) return DoorOpenFix(key, path, alt);
                return DoorOpenThen(path, "drelay:" + key + "|" + path);
            }
            // If reading IsReadOnly throws, the drawing is treated as writable.
            bool dro = false; try { dro = doc.IsReadOnly; } catch { }
            if (dro) { Flash(Path.GetFileName(path) + " is open read-only — Fix needs it open for writing."); return false; }
            var snap0 = LegOf(pr, path);
            // A hold recorded in the snapshot stops the fix, unless the hold only reports a
            // running command.
            if (snap0 != null && snap0.IsOpen && !string.IsNullOrEmpty(snap0.Why)
                && !snap0.Why.StartsWith("a command is running", StringComparison.Ordinal))
            { Flash(snap0.Why + "."); return false; }   // a live save-hold says so instead of trying

            // These kinds go straight to their own handlers, with no size prompt and no wait for
            // the drawing to be active.
            if (pr.Kind == "untagged") return DoorTagThem(pr, doc);

            if (pr.Kind == "tagleaders") return DoorSelectTags(pr, doc);

            if (pr.Kind == "tagtouch" || pr.Kind == "tagclose") return DoorSelectTags(pr, doc);

            if (pr.Kind == "drawas") return DoorDrawAs(pr, doc, alt);

            int n = (snap0 != null) ? snap0.Count : 0;
            // Only runs of more than 500 items ask first. The wording depends on EscHonoured, so
            // the user learns whether Esc can cancel.
            if (n > 500)
            {
                if (MessageBox.Show("Fix " + n.ToString() + " in " + Path.GetFileName(path) + "?\n\n"
                    + "About a minute; " + (EscHonoured(pr) ? "Esc cancels and undoes."
                       : "it cannot be interrupted — one undo afterwards.") + " Go ahead?", Brand.Product,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
            }

            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // The drawing is made active before RunWhenActive is asked to run the command in it.
            if (!ReferenceEquals(dm.MdiActiveDocument, doc)) dm.MdiActiveDocument = doc;
            RunWhenActive(path, "Fix", CommandFor(pr), () => { if (FixOne(pr, doc, alt, relay) >= 0) AfterDeltaDoor(key); });
            return true;
        }
        bool DoorReLay(string key, string path)
        {
            var f = FindingFor(key);
            if (f == null) { Flash("already done — nothing left to re-lay here."); return false; }
            // Only "lay" findings have a re-lay door; any other kind is logged and refused.
            if (!string.Equals(f.Kind ?? "", "lay", StringComparison.Ordinal)) { Log("Δ › no such door: drelay:" + key); return false; }
            return DoorFix(key, path, false, relay: true);
        }
        bool DoorOpenFix(string key, string path, bool alt = false)
        {
            var pr = FindingFor(key);
            if (pr == null) { Flash("already done — nothing left to fix here."); return false; }
            // A bad-hatch row is not a fix. It is passed to PjNeedGo_Click as a TextBlock whose
            // Tag holds "hlbad:" plus the path, and returns true without opening anything.
            if (pr.Kind == "badhatch") { try { PjNeedGo_Click(new TextBlock { Tag = "hlbad:" + path }, null); } catch (Exception ex) { Fault.Note("SuitePalette.DoorOpenFix — bad hatches", ex); } return true; } // a row that is not an act: the drawing's own check, not an open
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Flash(Path.GetFileName(path ?? "") + " is missing — the file is not where the list says."); return false; }
            // The drawing was opened in the meantime, so the already-open path handles it.
            if (Core.DrawingFactsReader.OpenDocFor(path) != null) return DoorFix(key, path, alt); // open after all
            // If the lock cannot be checked, nothing is opened.
            try { if (Core.SafeDwg.HeldElsewhere(path)) { Flash(Path.GetFileName(path) + " is open in another AutoCAD — fix it there, or when it is closed."); return false; } }
            catch (Exception lex) { Flash("its lock could not be checked (" + lex.Message + ") — not opened."); return false; }
            // If the file attributes cannot be read, the check is skipped and the open goes ahead.
            try { if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) { Flash(Path.GetFileName(path) + " is read-only on disk — Fix needs it open for writing."); return false; } } catch { }
            // The count before opening, kept so it can be compared with the fresh count once the
            // drawing is open.
            var leg = LegOf(pr, path); int was = leg != null ? leg.Count : 0;
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // The second argument false asks AutoCAD to open the file for writing.
            try { dm.Open(path, false); } catch (Exception ex) { Flash("could not open it: " + ex.Message); return false; }
            Log("Δ › opened " + Path.GetFileName(path) + ".");
            // Waits up to 90 seconds. The callback gets null when the drawing never became active
            // and quiet.
            WhenOpenAndActive(path, 90, doc =>
            {
                if (doc == null) { Log("Δ › " + Path.GetFileName(path) + " did not open — nothing done."); return; }
                bool dr3 = false; try { dr3 = doc.IsReadOnly; } catch { }
                if (dr3) { Log("Δ › it opened read-only — nothing can be fixed in it until it is free."); return; }
                // Rebuilds the Δ map and clears _deltaLast before FindingFor reads the finding
                // again against the opened drawing.
                try { RefreshDeltaMap(true); } catch { }
                _deltaLast = null;
                var now = FindingFor(key);
                if (now == null)
                {
                    // DBMOD is non-zero once the drawing has changed since it was opened. Here
                    // that means the open itself repaired the finding, and the change still has to
                    // be saved.
                    bool hdr = false; try { var dm2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD"); hdr = dm2 != null && Convert.ToInt32(dm2) != 0; } catch { }
                    Log(hdr ? "Δ › the heal on opening put it right — SAVE " + Path.GetFileName(path) + " to keep it; closed unsaved, the file and this row are as before." : "Δ › nothing left to fix in it — the snapshot was older than the file."); AfterDeltaDoor(key); return;
                }
                var leg2 = LegOf(now, path); int n2 = leg2 != null ? leg2.Count : 0;
                if (n2 == 0) { Log("Δ › nothing left to fix in it."); AfterDeltaDoor(key); return; }
                // A running command is not treated as a hold here, but any other reason for CanFix
                // being false stops the fix.
                if (leg2 != null && !leg2.CanFix && (leg2.Why ?? "").IndexOf("a command is running", StringComparison.Ordinal) < 0) { Log("Δ › " + Path.GetFileName(path) + " is open — " + (leg2.Why ?? "its Fix is held") + "; nothing done."); return; } // a running command is no hold for Fix — any other hold is
                // Asks only when an earlier count existed and has changed. For example, a layer
                // fault read as 12 but now 9 asks "9 now, not 12 — move the 9?".
                if (n2 != was && was > 0 && MessageBox.Show(n2.ToString() + " now, not " + was.ToString() + " — " + FirstVerb(now) + " the " + n2.ToString() + "?",
                    Brand.Product, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                if (now.Kind == "untagged") { DoorTagThem(now, doc); return; }
                RunWhenActive(path, "Fix", CommandFor(now), () => { if (FixOne(now, doc, alt) >= 0) AfterDeltaDoor(key); });
            });
            return true;
        }
        // Esc inside a Fix run is a real choice for Style and a drawing's own faults.
        static bool EscHonoured(Core.Problem p)
        {
            if (p == null) return false;
            if (p.Family == "style") return true;
            // The faults listed are exactly those whose counts FixOne fills in its fault branch.
            return p.Family == "fault" && (p.Kind == "layer" || p.Kind == "ovr" || p.Kind == "scale" || p.Kind == "lay" || p.Kind == "border");
        }
        /// <summary>
        /// Gives the verb used in the count-changed question. For example, fault/scale gives
        /// "reset", and an unknown family or a null problem gives "fix".
        /// </summary>
        static string FirstVerb(Core.Problem p)
        {
            if (p == null) return "fix";
            switch (p.Family)
            {
                case "style": return "redraw";
                case "fault": return p.Kind == "layer" ? "move" : p.Kind == "scale" ? "reset" : p.Kind == "lay" ? "re-lay" : p.Kind == "border" ? "redraw" : "fix";
                case "codes": return "renumber";
                case "code": return "update";
                default: return "fix";
            }
        }
        /// <summary>
        /// Checks on every AutoCAD Idle event until the active document's name matches path and
        /// Quiescence reports it quiet, or until the deadline passes. act runs once: with the
        /// document when ready, or with null after the deadline. If hooking Idle fails, act never
        /// runs.
        /// </summary>
        void WhenOpenAndActive(string path, int seconds, Action<Document> act)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The first reminder comes after 10 seconds, then every 15 seconds while it keeps
            // waiting.
            var asked = DateTime.Now.AddSeconds(10);   // say once when it has stopped looking quiet
            // Declared before it is assigned so the handler can refer to itself to unhook from
            // Idle.
            EventHandler tick = null;
            tick = (a, b) =>
            {
                try
                {
                    var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    bool ready = d != null && Core.DrawingFactsReader.SamePath(d.Name ?? "", path) && Core.Quiescence.Quiet(d);
                    if (!ready && DateTime.Now < until)
                    {
                        if (DateTime.Now > asked) { asked = DateTime.Now.AddSeconds(15); Log("Δ › " + Path.GetFileName(path) + " — AutoCAD is asking something, or still opening; answer it and this continues."); }
                        return;
                    }
                    // Unhooks before calling act, so a slow or re-entrant act cannot fire twice.
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= tick; } catch { }
                    act(ready ? d : null);
                }
                catch (Exception ex) { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= tick; } catch { } Fault.Note("SuitePalette.WhenOpenAndActive", ex); }
            };
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += tick; } catch (Exception ex) { Fault.Note("SuitePalette.WhenOpenAndActive — hook", ex); }
        }
        /// <summary>
        /// Maps a finding's kind to the command name that RunWhenActive runs. A null problem or
        /// null kind becomes "" and falls to LSFIXROW.
        /// </summary>
        static string CommandFor(Core.Problem pr)
        {
            switch ((pr == null ? "" : pr.Kind) ?? "")
            {
                case "unit": case "tagunit": return "LSUNIT";
                case "unread": return "LSNAMEIT";
                case "assignname": return "LSASSIGN";
                case "wiremoved": return "LSGROUPFIX";
                case "tagheal": case "tagwires": return "LSTAGHEAL";
                case "tagorphans": return "LSTAGHEAL";
                case "cobw": case "tagfp2": return "LSRESTYLE";
                case "lay": return "LSLAY";
                case "border": return "LSBORDER";
                default: return "LSFIXROW";
            }
        }
        /// <summary>
        /// Returns the number of items changed. 0 means the work was handed off or there was
        /// nothing to change, and -1 means nothing was done. When all is true, "lay" and "border"
        /// skip their single-row paths and fall through to the family switch below.
        /// </summary>
        int FixOne(Core.Problem pr, Document doc, bool alt = false, bool all = false)
        {
            if (pr == null || doc == null) return -1;
            string name = Path.GetFileName(doc.Name ?? "");
            try
            {
                switch (pr.Kind ?? "")
                {
                    case "lay":
                        // one row re-lays here; a whole-drawing scope goes through the fault family below
                        if (!all) return alt ? ReLayAndEdit(doc, pr) : KeepAsEdited(doc, pr);
                        break;
                    case "border":
                        // A single border row is redrawn directly; a whole-drawing scope uses
                        // RedrawBorders.
                        if (!all) return RedrawInRun(doc, pr);
                        break;
                    case "unit":
                        UnitMixDoor();
                        return 0;
                    case "unread":   // nothing fits one block: a name the user types
                        return NameItIn(pr, doc) ? 0 : -1;
                    case "assignname":
                        return AssignNameIn(pr, doc) ? 0 : -1;
                    case "wiremoved":
                        {
                            // With no tag handle in the key, there is no single group to move, so
                            // it only logs and returns 0.
                            var thw = TagHandleInKey(pr.Key);
                            if (string.IsNullOrEmpty(thw))
                            {
                                Log("Δ › " + name + " is open — each group line that was moved now has its own row: Reconnect, or Release / Join.");
                                return 0;
                            }
                            int after = -1;
                            // Each edit runs inside UndoGroup.ActLock, so the log can promise one
                            // Ctrl+Z.
                            using (UndoGroup.ActLock(doc))
                                CommandBridge.RunInDocument((d2, tr2) =>
                                {
                                    var w = Drawing.CalloutPlacer.LoadCtxForDoors();
                                    after = Drawing.CalloutPlacer.ApplyWireMove(d2.Database, tr2, w, thw, alt);
                                });
                            // A negative result means the group no longer matches what the list
                            // read.
                            if (after < 0) { Log("Δ › " + name + ": that group is not as the list read it — the list re-reads on the next settle."); return -1; }
                            // With alt and after=1, the log reports a plain tag on the one plant
                            // left. Without alt, it reports the line re-laid through the counted
                            // plants.
                            Log("Δ › " + name + ": " + (alt
                                ? "the group is now ×" + after.ToString() + (after < 2
                                    ? " — a plain tag on the one plant left, the rest read as untagged"
                                    : ", its line re-laid")
                                : "its line re-laid through the " + after.ToString() + " plants it counts") + " — save to keep it.");
                            return 1;
                        }
                    case "tagfp2":
                    case "cobw":
                        // When the detail concerns only connectors, the group lines are restyled
                        // in place. Otherwise the row is handed to the tag restyle door with the
                        // drawing's name.
                        if (AuditRules.ConnectorOnly(pr.Detail))
                        {
                            int nw = 0;
                            using (UndoGroup.ActLock(doc))
                                CommandBridge.RunInDocument((d2, tr2) =>
                                {
                                    var w = Drawing.CalloutPlacer.LoadCtxForDoors();
                                    nw = Drawing.CalloutPlacer.RestyleWires(d2.Database, tr2, w);
                                });
                            Log("Δ › " + name + ": " + nw.ToString() + " group line" + (nw == 1 ? "" : "s") + " redrawn in the current connector style — save to keep it.");
                            return nw;
                        }
                        PjNeedGo_Click(new TextBlock { Tag = "tagrestyle:" + doc.Name }, null);
                        return 0;
                    case "cob":
                        Log("Δ › " + name + ": its bubble is re-imported by hand — nothing here restyles it.");
                        return -1;
                    case "tagheal":
                        {
                            var pv = LegOf(pr, doc.Name);
                            if (pv != null && pv.Handles != null && pv.Handles.Count > 0)
                                _tagFixOnly = new HashSet<string>(pv.Handles, StringComparer.OrdinalIgnoreCase);
                            PjNeedGo_Click(new TextBlock { Tag = "tagfix:" + doc.Name }, null);
                            _tagFixOnly = null;
                            return 0;
                        }
                    case "tagwires":   // retire the group lines whose own tag is gone — one undo
                        {
                            int nw = 0;
                            var pv = LegOf(pr, doc.Name);
                            // With no snapshot handles, an empty list is passed, so the removal
                            // has nothing to work on.
                            var hs = pv != null && pv.Handles != null ? pv.Handles : new List<string>();
                            using (UndoGroup.ActLock(doc))
                                CommandBridge.RunInDocument((d2, tr2) =>
                                {
                                    nw = Drawing.CalloutPlacer.RemoveOrphanedTagLines(d2.Database, tr2, hs);
                                });
                            Log("Δ › " + name + ": " + nw.ToString() + " group line" + (nw == 1 ? "" : "s") + " with no tag of " + (nw == 1 ? "its" : "their") + " own removed — every plant and tag stays; Ctrl+Z puts " + (nw == 1 ? "it" : "them") + " back. Save to keep it.");
                            return nw;
                        }
                    case "tagorphans":
                        {
                            var pv = LegOf(pr, doc.Name);
                            var hs = pv != null && pv.Handles != null ? pv.Handles : new List<string>();
                            var kinds = new List<KeyValuePair<string, string>>();
                            var health = Drawing.CalloutPlacer.CheckTags();
                            // Sentinel faults are left out, so only real tag faults take part in
                            // the orphan check.
                            if (health != null && health.Faults != null)
                                foreach (var tf in health.Faults)
                                    if (tf != null && !tf.IsSentinel)
                                        kinds.Add(new KeyValuePair<string, string>(tf.TagHandle ?? "", tf.Kind ?? ""));
                            // Re-checks the row's handles against the tags' current faults, so
                            // only tags that are still orphaned are offered for removal.
                            var still = Core.TagsSection.StillOrphans(hs, kinds);
                            if (still.Count == 0)
                            {
                                Log("Δ › " + name + ": nothing to remove — every tag this row named points at something now.");
                                return 0;
                            }
                            // Declining returns -1, so the caller does not treat the row as done.
                            if (!Ask.Act(Resources, "Remove the Tags", Core.TagsSection.RemoveAsk(still.Count, name),
                                "Only the suite's own tags this row named; every other tag stays.",
                                "Remove " + still.Count.ToString() + (still.Count == 1 ? " Tag" : " Tags"), "Keep Them", "One Ctrl+Z puts them back."))
                            {
                                Log("Δ › " + name + ": kept — nothing removed.");
                                return -1;
                            }
                            int nt = 0;
                            using (UndoGroup.ActLock(doc))
                                CommandBridge.RunInDocument((d2, tr2) =>
                                {
                                    nt = Core.TagsSection.RemoveOrphans(d2.Database, tr2, still);
                                });
                            Log("Δ › " + name + ": " + Core.TagsSection.RemovedLine(nt) + " Ctrl+Z puts " + (nt == 1 ? "it" : "them") + " back; save to keep it.");
                            return nt;
                        }
                    case "badhatch":
                        // an unmeasurable hatch is re-created by hand, never guessed or erased
                        Log("Δ › " + name + ": a hatch that cannot state its area is re-created by hand — a Fix never erases without asking.");
                        return -1;
                    case "tagunit":
                        {
                            // re-measure the tag quantities whose stored unit disagrees with the project's declared unit
                            int nt = Drawing.CalloutPlacer.RefreshHatchTagAreas();
                            Log("Δ › " + name + ": " + (nt < 0 ? "the re-measure was refused — the drawing is busy or declares another unit" : nt.ToString() + " tag quantit" + (nt == 1 ? "y" : "ies") + " re-measured in the project's unit — save to keep it."));
                            return nt;
                        }
                    case "codestyle":
                        return RenumberToRule(pr) ? 0 : -1;
                }
                // Stays -1 when no family branch sets it, for example a "gap" row whose kind is
                // not "miss", or an unknown family.
                int n = -1;
                using (Core.UndoGroup.ActLock(doc))
                 switch (pr.Family)
                {
                    case "style":
                        n = FixStyleIn(doc, pr);
                        break;
                    case "gap":
                        if (pr.Kind == "miss")   // rebuild + restyle, two counts
                        {
                            int rs = 0, rb = 0;
                            // The callback reports the restyled count s and the rebuilt count b.
                            // For example, 2 restyled and 3 rebuilt give n = 5.
                            Drawing.HatchPlacer.FixHatches(pr.ItemId, pr.VariantKey, (s, b, m, u) => { rs = s; rb = b; }, false);
                            n = rs + rb;
                            Log("Δ › " + NameOf(pr) + ": " + rb.ToString() + " rebuilt · " + rs.ToString() + " restyled in " + name + " — one undo.");
                        }
                        break;
                    case "fault":
                        if (pr.Kind == "layer") n = MoveToLayer(doc, pr);
                        else if (pr.Kind == "ovr") n = ClearOverrides(doc, pr);
                        else if (pr.Kind == "scale") n = ResetScale(doc, pr);
                        else if (pr.Kind == "lay") n = ReLayAreas(doc, pr);
                        else if (pr.Kind == "border") n = RedrawBorders(doc, pr);
                        break;
                    case "code":
                        n = Drawing.CalloutPlacer.RefreshCodesForItem(pr.ItemId);
                        Log("Δ › " + NameOf(pr) + ": " + n.ToString() + " tag" + (n == 1 ? "" : "s") + " updated in " + name + ".");
                        break;
                }
                // After any successful fix, the live count is marked suspect, recounted, and the
                // schedules are refreshed. Errors here are swallowed so the fix's result still
                // stands.
                if (n >= 0) { try { Core.LiveCount.MarkSuspect(); RunCount(false); RefreshSchedulesNow(); } catch { } }
                return n;
            }
            catch (Exception ex)
            {
                // Any exception during the act is noted and logged, and the result is -1.
                Core.Fault.Note("SuitePalette.FixOne — " + pr.Key, ex);
                Log("Δ › nothing changed — AutoCAD refused the act (" + ex.Message + "). Try again when the drawing is quiet.");
                return -1;
            }
        }
        /// <summary>
        /// Falls back to the item id when no definition is found, and to "?" when there is neither
        /// a definition nor an id.
        /// </summary>
        string NameOf(Core.Problem pr) { var d = DefById(pr == null ? null : pr.ItemId); return d == null ? (pr == null ? "?" : pr.ItemId ?? "?") : d.Name; }

        #endregion
    }
}
