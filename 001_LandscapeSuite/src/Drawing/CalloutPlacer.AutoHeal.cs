/*
 * audit faults are sorted into one work list per kind of heal, after dropping those filtered out
 * by tag handle, those left in this drawing, and, when nobody asked, those whose rule asks first.
 * With nothing queued, or with the heal gate refusing an unasked run, it returns before touching
 * the drawing. Otherwise every list is worked in a fixed order inside one silent undo group and
 * the single transaction that CommandBridge.RunInDocument supplies, each fault in its own
 * try/catch so one failure does not stop the rest. The notes are then folded so later heals of a
 * tag join its first note. `_healedOnce` belongs to a static class, so it keeps text-heal keys
 * across calls.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using AcEntity                = Autodesk.AutoCAD.DatabaseServices.Entity;
using AcPolyline              = Autodesk.AutoCAD.DatabaseServices.Polyline;
using AcMLeader               = Autodesk.AutoCAD.DatabaseServices.MLeader;
using LandscapeSuite.Core;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // heal what the audit read, one kind of fault at a time, and hand back one
        // note per tag that changed. `asked` means someone clicked for it; without
        // that, only faults whose rule does not ask first are touched, and the heal
        // gate decides whether this drawing may be acted on at all. `onlyTags`
        // narrows the work to those tag handles.
        public static List<HealedNote> AutoHealMiscounts(TagHealth h, bool asked, ICollection<string> onlyTags)
        {
            // notes is returned on every path, so a caller gets an empty list rather than null
            // when nothing is done.
            var notes = new List<HealedNote>();
            // a missing audit or fault list is treated as nothing to heal.
            if (h == null || h.Faults == null) return notes;
            string why;
            // this check runs before `asked` is looked at, so even a clicked heal does nothing
            // outside a drawing that passes it; the reason is logged through Fault.Act.
            if (!Core.ProjectStamp.ActiveDrawingIsJobs(out why))
            {
                Core.Fault.Act("tags › auto-heal stood down: " + why);
                return notes;
            }

            // each fault lands in at most one of these lists, except that a miscounted clump also
            // goes to recover and can still reach one of the later lists as well.
            var groups      = new List<TagFault>();
            var clumps      = new List<TagFault>();
            var gone        = new List<TagFault>();
            var lone        = new List<TagFault>();
            var strips      = new List<TagFault>();
            var spineDrifts = new List<TagFault>();
            var texts       = new List<TagFault>();
            var clumpFix    = new List<TagFault>();
            var drifts      = new List<TagFault>();
            // when true, text heals may still put back a quantity but must not rewrite a code, and
            // a fault that carries no HealQty is not queued as a text heal at all.
            bool codesAsk   = !asked && Core.AutoFix.Asks("codes");
            var items       = new List<TagFault>();
            var relinks     = new List<TagFault>();
            var recover     = new List<TagFault>();
            var boxFix      = new List<TagFault>();

            // faults you chose to leave are looked up by the drawing they live in
            string leftIn = null;
            // only an unasked run consults the faults that were left; a clicked heal acts on them
            // too.
            if (!asked)
            {
                // any failure reading the active document leaves leftIn null, which switches the
                // left-fault lookup off for this run.
                try
                {
                    Document active = App.DocumentManager.MdiActiveDocument;
                    leftIn = active != null ? active.Name : null;
                }
                catch
                {
                    leftIn = null;
                }
            }

            foreach (TagFault fault in h.Faults)
            {
                // sentinel entries in the fault list are markers, not faults, and are never
                // healed.
                if (fault == null || fault.IsSentinel) continue;
                // a null tag handle is compared as "", so such a fault passes only if the filter
                // itself holds an empty string.
                if (onlyTags != null && !onlyTags.Contains(fault.TagHandle ?? "")) continue;
                // the lookup key is the document name plus a line built from the fault's kind,
                // handle, Says and Truth.
                if (leftIn != null && Core.TagRuns.HealGate.IsLeft(leftIn,
                        Core.TagRuns.HealGate.Line(fault.Kind, fault.TagHandle, fault.Says, fault.Truth)))
                    continue;
                // RuleForFault maps the fault to its auto-fix rule; on an unasked run a rule that
                // asks first keeps the fault out of every list.
                if (!asked && Core.AutoFix.Asks(RuleForFault(fault))) continue;

                // these four flags are tried in this order and each needs a live tag id, so a
                // fault with both DriftFix and ItemFix is only put back, never re-pointed at its
                // item.
                if (fault.DriftFix && !fault.TagId.IsNull)
                    drifts.Add(fault);
                else if (fault.ItemFix && !fault.TagId.IsNull)
                    items.Add(fault);
                else if (fault.RelinkFix && !fault.TagId.IsNull && !string.IsNullOrEmpty(fault.RelinkHandle))
                    relinks.Add(fault);
                else if (fault.BoxFix && !fault.TagId.IsNull)
                    boxFix.Add(fault);
                else
                {
                    // this is a separate if, not part of the else-chain, so a miscounted clump is
                    // queued for recovery and still falls through to the checks below.
                    if (fault.IsClump && fault.Kind == FaultMiscount && !fault.TagId.IsNull)
                        recover.Add(fault);
                    // whether clumps may be rewritten depends on whether the audit carried a
                    // handle warning; when refused, the fault goes on to the text, strip and later
                    // checks.
                    if (fault.ClumpFix && !fault.TagId.IsNull
                        && Core.AuditRules.MayAutoHealClump(h.HandleWarning != null, 1, 1))
                        clumpFix.Add(fault);
                    else if (fault.TextHeal && !fault.TagId.IsNull)
                    {
                        // when codes ask, only faults with a quantity to put back pass, and a tag
                        // is skipped if its handle already holds a "txt|" key, or, when codes ask,
                        // a "txtq|" key; with codes not asking only "txt|" is checked.
                        if ((!codesAsk || fault.HealQty != null)
                            && !_healedOnce.Contains("txt|" + fault.TagHandle)
                            && (!codesAsk || !_healedOnce.Contains("txtq|" + fault.TagHandle)))
                            texts.Add(fault);
                    }
                    else if (fault.StripSpine && !fault.SpineId.IsNull)
                        strips.Add(fault);
                    else if (fault.WireDrift && !fault.IsClump && !fault.SpineId.IsNull)
                        spineDrifts.Add(fault);
                    else if (fault.Kind == FaultLineGone && !fault.TagId.IsNull)
                        lone.Add(fault);
                    else if (fault.Kind == FaultOrphan && fault.TargetGone && !fault.IsCount
                             && !fault.TagId.IsNull && h.HandleWarning == null)
                    {
                        // a tag whose target is gone is only removed unasked
                        if (!asked) gone.Add(fault);
                    }
                    else if (fault.AutoHeal && (fault.Kind == FaultMiscount || fault.Kind == FaultFollow)
                             && !fault.SpineId.IsNull)
                    {
                        // clumps are reconciled against the drawing's instance evidence later on,
                        // groups only by their spine.
                        if (fault.IsClump) clumps.Add(fault);
                        else groups.Add(fault);
                    }
                }
            }

            // with every list empty the method returns before the heal gate, the probe and any
            // document work.
            if (groups.Count == 0 && clumps.Count == 0 && gone.Count == 0 && lone.Count == 0
                && strips.Count == 0 && spineDrifts.Count == 0 && texts.Count == 0
                && clumpFix.Count == 0 && drifts.Count == 0 && items.Count == 0
                && recover.Count == 0 && boxFix.Count == 0 && relinks.Count == 0)
                return notes;

            // the gate is consulted only on unasked runs; a clicked heal bypasses it.
            string gateDoc = null;
            string gateSig = null;
            if (!asked)
            {
                try
                {
                    Document active = App.DocumentManager.MdiActiveDocument;
                    gateDoc = active != null ? active.Name : null;
                }
                catch
                {
                    gateDoc = null;
                }
                // HealSig condenses the audit into a signature; MayLock uses it with the document
                // name to decide whether this drawing may be acted on now, and a refusal returns
                // no notes.
                gateSig = HealSig(h);
                // the same gateDoc and gateSig are handed back to the gate after the run when
                // nothing was healed.
                if (!Core.TagRuns.HealGate.MayLock(gateDoc, gateSig)) return notes;
            }

            // in probe mode a single "probe" note comes back after the gate was consulted but
            // before the drawing is opened or changed.
            if (_probe)
            {
                notes.Add(new HealedNote { Short = "probe" });
                return notes;
            }

            // the context is loaded once and shared by every heal below.
            Ctx ctx = LoadCtx();
            Document current = App.DocumentManager.MdiActiveDocument;
            // the silent undo group wraps the whole run; with no active document it is given null.
            using (Core.UndoGroup.Silent(current == null ? null : current.Database))
            {
                // every heal below shares the doc and transaction supplied here, so objects erased
                // or created by an earlier list are seen by the later ones.
                CommandBridge.RunInDocument((Document doc, Transaction tr) =>
                {
                    Database db = doc.Database;
                    try
                    {
                        // the log line is guarded on its own so a failure in logging cannot stop
                        // the heal.
                        Annotation.AnnoLog.Line("heal › acting on " + System.IO.Path.GetFileName(doc.Name ?? "")
                            + " · " + h.Faults.Count.ToString() + " fault(s) read");
                    }
                    catch
                    {
                    }
                    // the kit is built once from the transaction and the context's settings, and
                    // every list below shares it.
                    Kit kit = BuildKit(db, tr, ctx.P);
                    // rule is reset before each list so each note records the rule of the pass
                    // that made it.
                    string rule = "retotal";

                    foreach (TagFault fault in groups)
                    {
                        try
                        {
                            // done below zero means the group was deleted and its tag cleared,
                            // above zero that it was retotaled; zero yields no note.
                            int done = ReconcileOneGroup(db, tr, kit, ctx, fault.SpineId);
                            if (done != 0)
                                notes.Add(new HealedNote
                                {
                                    Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                    Short = done < 0 ? "removed" : "retotaled",
                                    Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                          + (done < 0 ? "group deleted, its " + fault.Says + " tag cleared"
                                                      : "retotaled " + fault.Says + " → " + fault.Truth)
                                });
                        }
                        catch (Exception x)
                        {
                            // a failing group is noted and the loop moves on to the next fault.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — group", x);
                        }
                    }

                    rule = "replaced";
                    foreach (TagFault fault in items)
                    {
                        try
                        {
                            // erased objects and locked layers are opened anyway, and the IsErased
                            // check then drops erased tags quietly.
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForWrite, true, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            // FollowItem returning false means nothing changed, so no note is
                            // made.
                            if (!FollowItem(db, tr, ctx, kit, tag, fault.FixPid, fault.FixName)) continue;
                            // the name is preferred over the pid for both the log and the note;
                            // Short carries only its first word.
                            string named = fault.FixName ?? fault.FixPid;
                            Annotation.AnnoLog.Line("follow › " + (string.IsNullOrEmpty(fault.Item) ? "a tag" : fault.Item)
                                + " → " + named + " (named by handle)");
                            notes.Add(new HealedNote
                            {
                                Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                Short = "now " + FirstWord(named),
                                Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                      + "now names " + named + ", the item it points at"
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per fault; the remaining item fixes still
                            // run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — item follow", x);
                        }
                    }

                    // relinks keep the "replaced" rule set for item fixes.
                    foreach (TagFault fault in relinks)
                    {
                        try
                        {
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForWrite, true, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            // the point where the leader ends on its plant is rebuilt from the
                            // stored X and Y with zero elevation.
                            if (!RelinkTag(db, tr, tag, fault.RelinkHandle, new Point3d(fault.RelinkX, fault.RelinkY, 0d)))
                                continue;
                            Annotation.AnnoLog.Line("relink › " + (string.IsNullOrEmpty(fault.Item) ? "a tag" : fault.Item)
                                + " now names " + fault.RelinkHandle
                                + ", the plant its leader ends on (its own plant was rebuilt)");
                            notes.Add(new HealedNote
                            {
                                Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                Short = "relinked",
                                Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                      + "names the plant its leader ends on again (its plant was rebuilt)"
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per fault; the remaining relinks still run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — relink", x);
                        }
                    }

                    // recovered clumps are recorded under the follow rule.
                    rule = FaultFollow;
                    foreach (TagFault fault in recover)
                    {
                        try
                        {
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForWrite, true, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            string whyNot;
                            // a count of zero or less means nothing was recovered; the reason is
                            // logged, with "?" when none was given, and the tag is left as it was.
                            int found = RecoverClumpMembers(db, tr, ctx, kit, tag, out whyNot);
                            if (found <= 0)
                            {
                                Annotation.AnnoLog.Line("recover › " + (string.IsNullOrEmpty(fault.Item) ? "clump" : fault.Item)
                                    + " — not recovered: " + (whyNot ?? "?"));
                                continue;
                            }
                            // the members are read from the tag again after recovery rather than
                            // carried over from before it.
                            RewriteClump(db, tr, kit, ctx, fault.TagId, tag, ReadTagMembers(tag));
                            Annotation.AnnoLog.Line("recover › " + (string.IsNullOrEmpty(fault.Item) ? "clump" : fault.Item)
                                + " — " + found.ToString() + " member(s) re-found on the wire, ×N rewritten");
                            notes.Add(new HealedNote
                            {
                                Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                Short = "×" + found.ToString() + " re-found",
                                Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                      + "its members were re-found on its own line · ×" + found.ToString()
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per fault; the remaining recoveries still
                            // run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — recover", x);
                        }
                    }

                    // drift heals put a tag's arrow back where it belongs.
                    rule = FaultDrift;
                    foreach (TagFault fault in drifts)
                    {
                        try
                        {
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForWrite, true, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            Point3d? at;
                            bool onMember;
                            string said;
                            // PutBackOne reports where the arrow went and whether it landed on a
                            // clump member; a false result means no change and no note.
                            if (!PutBackOne(doc, db, tr, kit, ctx, tag, fault.IsArea, fault.Item, out at, out onMember, out said))
                                continue;
                            // on a member the note keeps the fault's recorded point; otherwise its
                            // point is where PutBackOne placed the arrow.
                            if (onMember)
                                notes.Add(new HealedNote
                                {
                                    Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                    Short = "back on it",
                                    Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                          + "its arrow was put back on a member of its clump"
                                });
                            else
                                notes.Add(new HealedNote
                                {
                                    Rule = rule, TagId = fault.TagId, HasPoint = true, X = at.Value.X, Y = at.Value.Y,
                                    Short = "back on it",
                                    Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                          + (fault.IsArea ? "put back inside the area it names" : "put back on the block it names")
                                });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per fault; the remaining drifts still run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — drift", x);
                        }
                    }

                    // clump fixes redraw a clump's line from the members written on its tag.
                    rule = "retotal";
                    foreach (TagFault fault in clumpFix)
                    {
                        try
                        {
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForWrite, true, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            List<string> members = ReadTagMembers(tag);
                            // a tag with no members written on it is left alone.
                            if (members.Count == 0) continue;
                            // standing counts members whose position still resolves; three members
                            // with one deleted gives ×2, and none standing makes the note read
                            // "removed".
                            int standing = 0;
                            foreach (string member in members)
                                if (MemberPos(db, tr, member).HasValue) standing++;
                            // the rewrite is given every member read, including any whose position
                            // no longer resolves.
                            RewriteClump(db, tr, kit, ctx, fault.TagId, tag, members);
                            // unless the rule for this fault kind asks for a receipt, the heal is
                            // only logged and no note is returned.
                            if (Core.AuditRules.HealActFor(fault.Kind) != Core.AuditRules.HealAct.Receipt)
                            {
                                Annotation.AnnoLog.Line("settle › " + (string.IsNullOrEmpty(fault.Item) ? "clump" : fault.Item)
                                    + " — line follows its moved member(s) (×" + standing.ToString() + " unchanged)");
                                continue;
                            }
                            notes.Add(new HealedNote
                            {
                                Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                Short = standing == 0 ? "removed" : "×" + standing.ToString(),
                                Say = (string.IsNullOrEmpty(fault.Item) ? "clump" : fault.Item) + " — "
                                      + (standing == 0 ? "no members left · tag removed"
                                                       : "×" + standing.ToString() + " · line redrawn from its members")
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per fault; the remaining clump fixes still
                            // run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — clumpfix", x);
                        }
                    }

                    rule = "retotal";
                    // box fixes rewrite bed boxes so their rows follow their beds.
                    foreach (TagFault fault in boxFix)
                    {
                        try
                        {
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForWrite, true, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            Core.BedTagLaw.Stamp bedStamp = ReadBedStamp(tag);
                            // only tags whose bed stamp marks a box are rewritten here.
                            if (!bedStamp.IsBox) continue;
                            // the tag counts as removed only when RewriteBox reports true and the
                            // tag is now erased; otherwise the note shows the audit's Truth.
                            bool removed = RewriteBox(db, tr, kit, ctx, tag, bedStamp) && tag.IsErased;
                            notes.Add(new HealedNote
                            {
                                Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                Short = removed ? "removed" : fault.Truth,
                                Say = "bed box — " + (removed ? "its bed has no plant left · box removed"
                                                              : "its rows follow its bed · " + fault.Truth)
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per fault; the remaining box fixes still
                            // run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — bed box", x);
                        }
                    }

                    // text heals put back a code and quantity that were edited by hand.
                    rule = FaultText;
                    foreach (TagFault fault in texts)
                    {
                        try
                        {
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForWrite, true, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            string wornCode = null;
                            string wornQty = null;
                            // unreadable attributes leave the worn values null instead of failing
                            // the heal.
                            try { wornCode = ReadCodeAttr(tag, tr); } catch { }
                            try { wornQty = ReadQtyAttr(tag, tr); } catch { }
                            string pid, name;
                            // without a readable callout the pid and name stay null for the code
                            // lookup.
                            if (!ReadCallout(tag, out pid, out name))
                            {
                                pid = null;
                                name = null;
                            }
                            string slug = ReadCalloutVSlug(tag);
                            string code = wornCode;
                            // a fresh code is worked out only when the fault names a code heal and
                            // codes do not ask; an empty result keeps the worn code.
                            if (fault.HealCode != null && !codesAsk)
                            {
                                string fresh = CodeForRewrite(ctx, pid, name, slug, wornCode);
                                if (!string.IsNullOrEmpty(fresh)) code = fresh;
                            }
                            string qty = wornQty;
                            // the quantity is taken from a measured area for area tags, then from
                            // the quantity stored on the callout, then from the fault's own
                            // HealQty; an empty value at every step keeps the worn one.
                            if (fault.HealQty != null)
                            {
                                string measured = null;
                                if (fault.IsArea) measured = MeasuredAreaQty(db, tr, tag);
                                if (string.IsNullOrEmpty(measured)) measured = ReadCalloutQty(tag);
                                if (string.IsNullOrEmpty(measured)) measured = fault.HealQty;
                                if (!string.IsNullOrEmpty(measured)) qty = measured;
                            }
                            // when neither value differs from what the bubble wears, the tag is
                            // skipped without taking a once-key.
                            if (string.Equals(code, wornCode, StringComparison.Ordinal) && SameQty(qty, wornQty))
                                continue;
                            // a tag healed once and wanting a different text again has no
                            // stable truth — it stays a notice instead of flipping forever
                            string onceKey = (codesAsk && fault.HealCode != null ? "txtq|" : "txt|") + fault.TagHandle;
                            // `_healedOnce` outlives this call, so a second text heal on the same
                            // key is refused and logged for as long as the set is kept.
                            if (_healedOnce.Contains(onceKey))
                            {
                                Annotation.AnnoLog.Line("settle-heal › REFUSED to repeat on " + fault.Item + " — wants \""
                                    + code + " / " + qty + "\" now, wore \"" + wornCode + " / " + wornQty
                                    + "\"; its truth is unstable, left as a notice");
                                continue;
                            }
                            // the key is taken before writing, so even a write that throws below
                            // counts as the tag's one heal.
                            _healedOnce.Add(onceKey);
                            try
                            {
                                Annotation.AnnoLog.Line("text-heal › " + fault.Item + " @" + fault.TagHandle + " worn code=\""
                                    + wornCode + "\" qty=\"" + wornQty + "\" → writing code=\"" + code + "\" qty=\"" + qty
                                    + "\" (stored=\"" + ReadCalloutQty(tag) + "\")");
                            }
                            catch
                            {
                            }
                            // the block rotation is saved and restored around the attribute write;
                            // a failure on either side is ignored.
                            double rotation = 0d;
                            try { rotation = tag.BlockRotation; } catch { }
                            SetAttrs(tag, tr, kit, code, qty);
                            try { tag.BlockRotation = rotation; } catch { }
                            // the tag is marked for redraw so the new text shows.
                            try { tag.RecordGraphicsModified(true); } catch { }
                            try
                            {
                                // the quantity is read back after writing; a mismatch is only
                                // logged, and the note below is still added.
                                if (fault.HealQty != null)
                                {
                                    string shows = ReadQtyAttr(tag, tr);
                                    if (!SameQty(shows, qty))
                                        Annotation.AnnoLog.Line("text-heal › " + fault.Item + " — the QTY write did NOT take (wrote \""
                                            + qty + "\", the bubble still shows \"" + shows
                                            + "\"). This bubble block likely has no QTY attribute, or it is not mapped — see the attribute-mapping window for imported callout blocks");
                                }
                            }
                            catch
                            {
                            }
                            notes.Add(new HealedNote
                            {
                                Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                Short = "put back",
                                Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ") + "hand edit put back"
                                      + (fault.HealCode != null && !codesAsk ? " · " + code : "")
                                      + (fault.HealQty != null ? " · " + qty : "")
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per fault; the remaining text heals still
                            // run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — text", x);
                        }
                    }

                    // strips remove a spine stamp from lines that have no members left.
                    rule = FaultFollow;
                    foreach (TagFault fault in strips)
                    {
                        try
                        {
                            // the spine is first opened for read only, to check its group stamp.
                            var spine = tr.GetObject(fault.SpineId, OpenMode.ForRead, true) as AcPolyline;
                            if (spine == null || spine.IsErased) continue;
                            string stamp;
                            List<string> members;
                            // only a spine whose group stamp reads and lists no members is
                            // stripped.
                            if (!ReadGroup(spine, out stamp, out members) || (members != null && members.Count > 0))
                                continue;
                            // the spine is reopened for write here, without opening erased
                            // objects.
                            var wireEntity = (AcEntity)tr.GetObject(fault.SpineId, OpenMode.ForWrite, false, true);
                            // stripping removes the spine stamp; the old stamp value, when
                            // present, is written back as a wire-only stamp.
                            StripSpineStamp(wireEntity, db, tr);
                            if (!string.IsNullOrEmpty(stamp)) StampWireOnly(wireEntity, db, tr, stamp);
                            // this note carries no tag id, so the final merge keeps it as a note
                            // of its own.
                            notes.Add(new HealedNote
                            {
                                Rule = rule,
                                Say = "a member-less spine stamp stripped — the line is a clump wire again"
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per spine; the remaining strips still run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — strip", x);
                        }
                    }

                    // the drawing's group evidence is read once, and only if a heal needs it
                    GroupEvidence evidence = null;
                    // the closure builds the evidence on its first call and returns the same
                    // instance list afterwards, so clumps and gone tags share one scan.
                    Func<List<InstAt>> instances = () =>
                    {
                        if (evidence == null)
                        {
                            evidence = new GroupEvidence();
                            try
                            {
                                // CoverageIn is run with no entity filter and no suspect list; if
                                // it throws, the empty evidence stays and is not scanned again.
                                CoverageIn(db, tr, (Func<AcEntity, string, string>)null, (List<SuspectTag>)null, evidence);
                            }
                            catch
                            {
                            }
                        }
                        return evidence.Inst;
                    };

                    // spine drifts redraw a group line that no longer meets its moved members.
                    rule = FaultFollow;
                    foreach (TagFault fault in spineDrifts)
                    {
                        try
                        {
                            Point3d[] wire;
                            // moved counts the members the line was redrawn to follow, and wire
                            // receives the new vertex list for the note.
                            int moved = ReconcileSpineDrift(db, tr, ctx, fault.SpineId, out wire);
                            if (moved > 0)
                                Annotation.AnnoLog.Line("settle › " + (fault.Item ?? CovGroup) + " — line follows "
                                    + moved.ToString() + " moved member(s)");
                            // any positive move is logged, but a note is returned only when the
                            // rule for this fault kind asks for a receipt.
                            if (moved > 0 && Core.AuditRules.HealActFor(fault.Kind) == Core.AuditRules.HealAct.Receipt)
                                notes.Add(new HealedNote
                                {
                                    Rule = rule, Wire = wire, Short = "line follows",
                                    Say = (string.IsNullOrEmpty(fault.Item) ? CovGroup : fault.Item)
                                          + " — line follows its moved member(s)"
                                });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per spine; the remaining spine drifts still
                            // run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — spine drift", x);
                        }
                    }

                    if (clumps.Count > 0)
                    {
                        foreach (TagFault fault in clumps)
                        {
                            // the rule is chosen per fault, so within this list miscounts record
                            // "retotal" and follows record the follow rule.
                            rule = fault.Kind == FaultMiscount ? "retotal" : FaultFollow;
                            try
                            {
                                int count, moved;
                                Point3d[] wire;
                                // the first clump to get here triggers the evidence scan.
                                int done = ReconcileOneClump(db, tr, kit, ctx, fault.SpineId, instances(),
                                                             out count, out moved, out wire);
                                // a deleted or retotaled clump gets a note; when the count holds
                                // but members moved, a line-follows note is made only if the
                                // follow rule asks for a receipt, whatever this fault's own kind.
                                if (done != 0)
                                    notes.Add(new HealedNote
                                    {
                                        Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                        Short = done < 0 ? "removed" : "retotaled",
                                        Say = (string.IsNullOrEmpty(fault.Item) ? "clump" : fault.Item) + " — "
                                              + (done < 0 ? "clump deleted, its " + fault.Says + " tag cleared"
                                                          : "retotaled " + fault.Says + " → ×" + count.ToString())
                                    });
                                else if (moved > 0 && Core.AuditRules.HealActFor(FaultFollow) == Core.AuditRules.HealAct.Receipt)
                                    notes.Add(new HealedNote
                                    {
                                        Rule = rule, Wire = wire, Short = "line follows",
                                        Say = (string.IsNullOrEmpty(fault.Item) ? "clump" : fault.Item)
                                              + " — line follows its moved member(s)"
                                    });
                            }
                            catch (Exception x)
                            {
                                // a failure here is noted per clump; the remaining clumps still
                                // run.
                                Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — clump", x);
                            }
                        }
                    }

                    if (lone.Count > 0)
                    {
                        // group claims are compared without regard to case; if collecting them
                        // throws, the sets stay as far as they were filled.
                        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var claimedAt = new List<Point3d>();
                        try
                        {
                            CollectGroupClaims(db, tr, claimed, claimedAt);
                        }
                        catch
                        {
                        }
                        rule = FaultFollow;
                        foreach (TagFault fault in lone)
                        {
                            try
                            {
                                var tag = tr.GetObject(fault.TagId, OpenMode.ForRead, true) as AcMLeader;
                                if (tag == null || tag.IsErased) continue;
                                // only tags that GrouplessCountTag accepts against the collected
                                // claims are rewired or removed.
                                if (!GrouplessCountTag(tag, tr, claimed, claimedAt)) continue;
                                // a line remembered at its arrow is redrawn; only without one
                                // does the tag itself go
                                bool rewired = false;
                                Point3d? arrow = ReadCalloutArrow(tag);
                                if (arrow.HasValue)
                                {
                                    string owner;
                                    List<string> members;
                                    Point3d[] wire = RememberedWireAt(db, arrow.Value, out owner, out members);
                                    // a remembered wire needs at least two points to be redrawn.
                                    if (wire != null && wire.Length >= 2)
                                    {
                                        try
                                        {
                                            // each point becomes a vertex with its Z dropped and
                                            // no bulge or width.
                                            var line = new AcPolyline(wire.Length);
                                            for (int k = 0; k < wire.Length; k++)
                                                line.AddVertexAt(k, new Point2d(wire[k].X, wire[k].Y), 0d, 0d, 0d);
                                            ApplyWireStyle(line, ctx.P.WireStyle);
                                            // the wire layer is ensured quietly; if it comes back
                                            // null the line keeps its default layer.
                                            ObjectId layer = Core.LayerState.EnsureQuiet(db, tr, Annotation.BlockTagPlacer.WireLayer, 0);
                                            if (!layer.IsNull) line.LayerId = layer;
                                            ModelSpace(db, tr).AppendEntity(line);
                                            tr.AddNewlyCreatedDBObject(line, true);
                                            // with members remembered the new line is stamped as a
                                            // group keyed by the tag's handle, plus a callout
                                            // stamp when the tag's callout reads with a pid;
                                            // without members it is stamped as a bare wire.
                                            if (members != null && members.Count > 0)
                                            {
                                                string pid, name;
                                                if (ReadCallout(tag, out pid, out name) && pid != null)
                                                    StampCallout(line, db, tr, pid, name, fault.Says ?? "", null, null);
                                                StampGroup(line, db, tr, tag.Handle.ToString(), members);
                                            }
                                            else
                                            {
                                                StampWireOnly(line, db, tr, tag.Handle.ToString());
                                            }
                                            rewired = true;
                                            // this note shows the redrawn wire rather than a
                                            // point.
                                            notes.Add(new HealedNote
                                            {
                                                Rule = rule, TagId = fault.TagId, HasPoint = false, Wire = wire,
                                                Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                                      + "group line redrawn (×" + fault.Says + ")"
                                            });
                                        }
                                        catch (Exception rewireFault)
                                        {
                                            // a failed rewire leaves rewired false, so the tag
                                            // then goes to the erase check below.
                                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — rewire", rewireFault);
                                        }
                                    }
                                }
                                if (rewired) continue;
                                // without a redrawn line the tag is erased only if the rule for
                                // its fault kind allows it; otherwise it is left as it was and no
                                // note is made.
                                if (Core.AuditRules.MayEraseTag(fault.Kind))
                                {
                                    ((AcEntity)tr.GetObject(fault.TagId, OpenMode.ForWrite, false, true)).Erase();
                                    notes.Add(new HealedNote
                                    {
                                        Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                        Short = "removed",
                                        Say = (string.IsNullOrEmpty(fault.Item) ? "" : fault.Item + " — ")
                                              + "its group line is gone · ×" + fault.Says + " tag removed"
                                    });
                                }
                            }
                            catch (Exception x)
                            {
                                // a failure here is noted per tag; the remaining lone tags still
                                // run.
                                Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — lone", x);
                            }
                        }
                    }

                    // gone tags are erased when their target no longer stands.
                    rule = "retotal";
                    foreach (TagFault fault in gone)
                    {
                        try
                        {
                            var tag = tr.GetObject(fault.TagId, OpenMode.ForRead, true) as AcMLeader;
                            if (tag == null || tag.IsErased) continue;
                            string owner = null;
                            try
                            {
                                // area tags are tied to a hatch, the others to the block owning
                                // the tag; a failed read leaves no owner and skips the tag.
                                owner = fault.IsArea ? HatchTagAll.TaggedHatchHandle(tag)
                                                     : Annotation.BlockTagPlacer.OwnerHandle(tag);
                            }
                            catch
                            {
                            }
                            if (string.IsNullOrEmpty(owner)) continue;
                            bool stands = false;
                            try
                            {
                                // the owner handle is read as hex, so "2F3" becomes handle 755; a
                                // bad string or missing handle counts as not standing.
                                ObjectId ownerId = db.GetObjectId(false, new Handle(Convert.ToInt64(owner, 16)), 0);
                                DBObject target = tr.GetObject(ownerId, OpenMode.ForRead, true);
                                stands = target != null && !target.IsErased;
                            }
                            catch
                            {
                                stands = false;
                            }
                            // a target that still stands keeps its tag.
                            if (stands) continue;
                            // a plant tag still sitting on a live instance is not orphaned
                            if (!fault.IsArea)
                            {
                                // the check uses the tag's own arrow when it has one, else the
                                // fault's recorded point; with neither, no instance check is made.
                                Point3d? arrow = ReadCalloutArrow(tag);
                                Point3d at = arrow.HasValue ? arrow.Value
                                           : fault.HasPoint ? new Point3d(fault.X, fault.Y, 0d) : Point3d.Origin;
                                if (arrow.HasValue || fault.HasPoint)
                                {
                                    List<InstAt> near = instances();
                                    // cells are built from the shared instance list, and a hit
                                    // means a live instance sits under the tag, so it is kept.
                                    if (near != null && near.Count > 0 && CellHit(BuildCells(near), at)) continue;
                                }
                            }
                            ((AcEntity)tr.GetObject(fault.TagId, OpenMode.ForWrite, false, true)).Erase();
                            notes.Add(new HealedNote
                            {
                                Rule = rule, TagId = fault.TagId, HasPoint = fault.HasPoint, X = fault.X, Y = fault.Y,
                                Short = "removed",
                                Say = (string.IsNullOrEmpty(fault.Item) ? fault.Says : fault.Item) + " — "
                                      + (fault.IsArea ? "its area is gone · tag removed" : "its plant is gone · tag removed")
                            });
                        }
                        catch (Exception x)
                        {
                            // a failure here is noted per tag; the remaining gone tags still run.
                            Core.Fault.Note("CalloutPlacer.AutoHealMiscounts — gone", x);
                        }
                    }

                    // the screen is refreshed once, after every list has been worked.
                    App.UpdateScreen();
                });
            }

            // an unasked run that healed nothing reports that back to the gate with the same
            // document and signature it was let in with; when notes exist, Acted is not called
            // here.
            if (!asked && notes.Count == 0)
                Core.TagRuns.HealGate.Acted(gateDoc, gateSig, 0, null);

            // one note per tag: later heals of the same tag fold into the first one
            var byTag = new Dictionary<ObjectId, HealedNote>();
            // notes without a tag id never merge and are each kept; the rest join the first note
            // for the same tag.
            var merged = new List<HealedNote>();
            foreach (HealedNote note in notes)
            {
                HealedNote first;
                if (note.TagId.IsNull || !byTag.TryGetValue(note.TagId, out first))
                {
                    byTag[note.TagId] = note;
                    merged.Add(note);
                }
                else
                {
                    // a short label is appended only if it is not already contained in the first
                    // one, so "retotaled" then "put back" gives "retotaled · put back", while a
                    // repeated "removed" is dropped.
                    if (!string.IsNullOrEmpty(note.Short)
                        && (first.Short ?? "").IndexOf(note.Short, StringComparison.Ordinal) < 0)
                        first.Short = string.IsNullOrEmpty(first.Short) ? note.Short : first.Short + " · " + note.Short;
                    // Say texts are always appended, so every heal of the tag stays described.
                    if (!string.IsNullOrEmpty(note.Say))
                        first.Say = string.IsNullOrEmpty(first.Say) ? note.Say : first.Say + " · " + note.Say;
                    // the first wire found for a tag is the one kept.
                    if (note.Wire != null && first.Wire == null)
                        first.Wire = note.Wire;
                }
            }
            // merged keeps the order in which first notes were made.
            return merged;
        }
    }
}
