/*
 * Judges the callout tags and count groups in the active drawing and reports the results as a
 * TagHealth. CheckTags takes a read lock and a transaction, then hands off to CheckIn. CheckIn
 * either judges the one group behind a given entity, or walks the whole drawing. The full walk
 * turns collected suspects into capped faults, then judges every group spine and wire, then checks
 * lone tags. RememberGroups keeps static snapshots of group polyline vertices from the last two
 * scans of the same drawing path, and RememberedWireAt looks them up by arrow point.
 * CollectGroupClaims gathers spine tag handles and group vertices, which GrouplessCountTag then
 * uses to spot ×N tags that belong to no group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using AcRect = Autodesk.AutoCAD.Geometry.Rectangle3d;
using AcMatrix = Autodesk.AutoCAD.Geometry.Matrix3d;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// Fault kinds stored on findings. Of these, FaultScanFailed, FaultUnjudged and
        /// FaultUnlisted are attached here to sentinels. Those sentinels report checking that was
        /// incomplete, not a defect in a particular tag.
        /// </summary>
        public const string FaultMiscount = "miscount";
        public const string FaultRelink = "relink";
        public const string FaultItem = "item";
        public const string FaultOrphan = "orphan";
        public const string FaultFollow = "follow";
        public const string FaultText = "text";
        public const string FaultDrift = "drift";
        public const string FaultLineGone = "linegone";
        public const string FaultWireOrphan = "wireorphan";
        public const string FaultMismatch = "mismatch";
        public const string FaultCantTell = "canttell";
        public const string FaultUnjudged = "unjudged";
        public const string FaultUnlisted = "unlisted";
        public const string FaultScanFailed = "scanfailed";

        /// <summary>
        /// Drawing path that the remembered wire lists belong to, compared case-insensitively.
        /// RememberGroups resets the memory when the path changes, and RememberedWireAt returns
        /// nothing for any other path.
        /// </summary>
        private static string _wireMemDoc;

        internal const string GroupAppName = "LS_COUNTGRP";
        private static RXClass _clsPolyline;
        public const string DeltaWireKind = "wirestyle";
        public const string DeltaWireMovedKind = "wiremoved";

        [ThreadStatic]
        private static bool _probe;

        private static System.Windows.Forms.Timer _escWatch;
        private static int _eraseRefused;
        private static bool _escHooked;
        private static bool _escClearOwed;

        internal const string BedBoxPrefix = "LS_BEDBOX_";
        private static Transaction _claimsTr;
        private static Database _claimsDb;
        private static HashSet<string> _claims;
        private static RXClass _clsMLeader;

        internal const string CoordPlainName = "LS_COORD_PLAIN";
        private const string CoordPrefix = "LS_COORD_";
        internal const string EastTag = "EASTING";
        internal const string NorthTag = "NORTHING";
        internal static double? L2NativeRot;
        internal static Action<string> L2Trace;

        public const string AppName = "LS_CALLOUT";
        public const string StyleName = "LS_CALLOUT";
        private const string CodeTag = "CODE";
        private const string QtyTag = "QTY";
        public const string DefaultLayer = "L-ANNO-CALLOUT";
        private const string CobPrefix = "LS_COB_";

        internal static string LastDrawNote;
        private static bool _nativeBreak;
        private static bool _tagUnitCloseHooked;
        private static Dictionary<string, LandscapeSuite.Data.CalloutBlock> _cobByDef;

        public const string BlankCode = "∅";
        public const string DeltaFpKind = "tagfp2";
        public const string DeltaDefKind = "cob";
        public const string DeltaWornKind = "cobw";
        private const string FpXrecKey = "LS_TAGCODE_FP";
        private const string GeoFpXrecKey = "LS_TAGGEO_FP";

        public static string RestyleRefused;
        public static int CoordRestyled;

        public const string CoverKind = "cov";
        public const string CovDirect = "direct";
        public const string CovGroup = "group";
        public const string CovArea = "area";
        public const string CovMissed = "missed";
        public const string CovOverlay = "overlay";
        public const string CovFrozen = "frozen";
        public const string CovMissedBlock = "missedblock";
        public const string CovMissedArea = "missedarea";
        public const string CovMissedRun = "missedrun";

        /// <summary>
        /// Why values on SuspectTag. SusMore and SusUnjudged carry an aggregate count N rather than
        /// one tag, and CheckIn turns them into sentinels instead of faults.
        /// </summary>
        public const string SusRelink = "relink";
        public const string SuspectKind = "sus";
        public const string SusMismatch = "mismatch";
        public const string SusAmbiguous = "ambiguous";
        public const string SusUnresolvable = "unresolvable";
        public const string SusAdrift = "adrift";
        public const string SusMore = "more";
        public const string SusUnjudged = "unjudged";
        /// <summary>
        /// Once Faults holds this many entries, later findings only raise Unlisted and overCap.
        /// Sentinels are appended without this check, so Faults can end up longer than the cap.
        /// </summary>
        private const int SuspectListCap = 200;

        /// <summary>
        /// Position tolerance in drawing units. As used below, it is compared on X and Y only, so Z
        /// is ignored: an arrow at (10.0005, 5) matches a vertex at (10, 5).
        /// </summary>
        private const double IdTol = 0.002;
        private static int _adriftLogged;
        private const double Tol = 0.001;

        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Follows the hatch handle stored on the tag and reports true only if that hatch still
        /// exists, is not erased and CountEngine judges it bad. A missing handle, an unparsable or
        /// unresolvable handle, or any other failure gives false.
        /// </summary>
        private static bool BadHatchOf(Database db, Transaction tr, MLeader ml)
        {
            try
            {
                string handle = HatchTagAll.TaggedHatchHandle(ml);
                if (string.IsNullOrEmpty(handle)) return false;
                // The stored handle is read as hexadecimal; non-hex text throws here and the catch
                // turns it into false.
                ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                var hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                return hatch != null && !hatch.IsErased && CountEngine.IsBadHatch(hatch);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks the whole drawing, since no entity is given to narrow the check.
        /// </summary>
        public static TagHealth CheckTags()
        {
            return CheckTags(ObjectId.Null);
        }

        /// <summary>
        /// Always returns a TagHealth, even on failure. With no open document it sets Failed and
        /// one scanfailed sentinel and returns; Ran stays at its default.
        /// </summary>
        public static TagHealth CheckTags(ObjectId only)
        {
            var health = new TagHealth();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                health.Failed = "no drawing is open";
                health.Faults.Add(Sentinel(FaultScanFailed, 1, "the tag check did not run", health.Failed));
                return health;
            }
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // The read lock is held for the whole transaction. The transaction only reads, and
                // is committed once CheckIn returns.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    CheckIn(doc.Database, tr, only, health);
                    tr.Commit();
                }
                // CheckIn can record Failed itself without throwing (the coverage walk catches its
                // own failure), so Ran depends on Failed and not merely on reaching this line.
                health.Ran = health.Failed == null;
            }
            catch (System.Exception ex)
            {
                health.Failed = ex.Message;
                health.Faults.Add(Sentinel(FaultScanFailed, 1, "the tag check did NOT complete — what is listed is partial and what is not listed is unknown", ex.Message));
                health.Ran = false;
            }
            // Timing and Order run after both success and failure, so a partial list is still
            // sorted and timed.
            health.Ms = (int)watch.ElapsedMilliseconds;
            Order(health);
            return health;
        }

        private static void CheckIn(Database db, Transaction tr, ObjectId only, TagHealth h)
        {
            // With an entity given, SpineFor finds its group spine. If one is found, only that
            // group is judged, against a grid read from the database, and the drawing-wide walk is
            // skipped. If none is found, the full walk runs and suspects are filtered by Touches.
            if (!only.IsNull)
            {
                ObjectId spine = SpineFor(db, tr, only);
                if (!spine.IsNull)
                {
                    h.GroupsSeen = 1;
                    var grid = new InstGrid(db, tr);
                    try
                    {
                        Add(h, CheckGroup(db, tr, spine, grid));
                    }
                    catch (System.Exception ex)
                    {
                        h.CouldNotJudge++;
                        h.Faults.Add(Sentinel(FaultUnjudged, 1, "this count group could NOT be judged — the check threw reading it, so nothing is known about whether its ×N is right", ex.Message));
                    }
                    return;
                }
            }

            var suspects = new List<SuspectTag>();
            var evidence = new GroupEvidence();
            try
            {
                // The walk fills suspects and evidence. If it throws, Failed is set and the rest
                // of the check carries on with whatever was collected before the throw.
                CoverageIn(db, tr, (Func<Entity, string, string>)null, suspects, evidence);
            }
            catch (System.Exception ex)
            {
                h.Failed = ex.Message;
                h.Faults.Add(Sentinel(FaultScanFailed, 1, "the walk of this drawing did NOT complete — what is listed is partial and what is not listed is unknown", ex.Message));
            }
            h.TagsSeen = evidence.Tags;

            int unresolvable = 0;
            int overCap = 0;
            HashSet<string> twiceCopies = null;
            foreach (SuspectTag s in suspects)
            {
                if (s == null) continue;
                // Aggregate entries are turned into sentinels before the entity filter and the
                // cap, so they count even in a narrowed check.
                if (s.Why == SusMore)
                {
                    h.Unlisted += s.N;
                    h.Faults.Add(Sentinel(FaultUnlisted, s.N, s.N.ToString() + " further tag(s) were flagged but not listed one by one", s.Note));
                    continue;
                }
                if (s.Why == SusUnjudged)
                {
                    h.CouldNotJudge += s.N;
                    h.Faults.Add(Sentinel(FaultUnjudged, s.N, s.N.ToString() + " tag(s) could NOT be judged — they are neither clear nor flagged", s.Note));
                    continue;
                }
                // Counted before the entity filter, so the handle warning reflects the whole walk
                // and not just the narrowed set.
                if (s.Why == SusUnresolvable && (s.IsArea || s.IsCount)) unresolvable++;
                if (!only.IsNull && !Touches(s, only)) continue;
                if (h.Faults.Count >= SuspectListCap)
                {
                    overCap++;
                    h.Unlisted++;
                    continue;
                }
                TagFault fault = FromSuspect(tr, s);
                // Drift faults whose tag handle appears in the twice-copies set are dropped. That
                // set is loaded lazily, once, and only if such a fault occurs.
                if (fault != null && fault.DriftFix && !fault.TagId.IsNull)
                {
                    if (twiceCopies == null) twiceCopies = TwiceCopiesOrEmpty(db, tr);
                    if (twiceCopies.Contains(fault.TagId.Handle.ToString())) continue;
                }
                Add(h, fault);
            }

            // The warning needs at least 3 unresolvable tags that are also at least half of all
            // tags seen. For example, 4 of 8 gives 8 >= 8 and warns, while 4 of 9 gives 8 < 9 and
            // does not.
            if (unresolvable >= 3 && h.TagsSeen > 0 && unresolvable * 2 >= h.TagsSeen)
            {
                h.HandleWarning = unresolvable.ToString() + " of the " + h.TagsSeen.ToString() + " tags here name something by handle that no longer resolves. When they fail together like that the usual cause is that this drawing's HANDLES were renumbered (an AUDIT, a RECOVER or a wblock round-trip) — check one before trusting the list";
            }

            // This grid is built from the instances gathered during the walk rather than by
            // re-reading the database.
            var instGrid = new InstGrid(evidence.Inst);
            double moveTol = 0d;
            try
            {
                // The preference is in millimetres and is converted to drawing units, floored at
                // zero. Any failure here leaves the tolerance at 0.
                moveTol = Math.Max(0d, MmToDwg(db, LoadPrefs().MoveMmEff));
            }
            catch { }

            int unjudgedGroups = 0;
            // Each spine counts as seen even when judging it throws. Throws from both loops are
            // tallied and reported as a single unjudged sentinel after the loops.
            foreach (ObjectId spineId in evidence.Spines)
            {
                h.GroupsSeen++;
                TagFault fault;
                try
                {
                    fault = CheckGroup(db, tr, spineId, instGrid);
                }
                catch
                {
                    unjudgedGroups++;
                    continue;
                }
                if (fault == null) continue;
                if (h.Faults.Count >= SuspectListCap)
                {
                    overCap++;
                    h.Unlisted++;
                }
                else
                {
                    Add(h, fault);
                }
            }
            foreach (ObjectId wireId in evidence.Wires)
            {
                h.GroupsSeen++;
                TagFault fault;
                try
                {
                    // A wire is judged first as a clump; only when that finds nothing is it
                    // checked for being orphaned.
                    fault = CheckClump(db, tr, wireId, instGrid, evidence.Inst, moveTol)
                            ?? OrphanWire(db, tr, wireId, evidence.Inst);
                }
                catch
                {
                    unjudgedGroups++;
                    continue;
                }
                if (fault == null) continue;
                if (h.Faults.Count >= SuspectListCap)
                {
                    overCap++;
                    h.Unlisted++;
                }
                else
                {
                    Add(h, fault);
                }
            }
            if (unjudgedGroups > 0)
            {
                h.CouldNotJudge += unjudgedGroups;
                h.Faults.Add(Sentinel(FaultUnjudged, unjudgedGroups, unjudgedGroups.ToString() + " count group(s) could NOT be judged — the check threw reading them, so nothing is known about whether their ×N is right", null));
            }

            try
            {
                // The remembered group shapes are refreshed after judging. Failures are swallowed
                // so they cannot change the health result.
                RememberGroups(db, tr, evidence);
            }
            catch { }

            try
            {
                CheckLoneTags(db, tr, evidence, h);
            }
            catch (System.Exception ex)
            {
                h.CouldNotJudge++;
                h.Faults.Add(Sentinel(FaultUnjudged, 1, "the lone-tag check could NOT run — groupless ×N bubbles and hand-edited quantities are unjudged", ex.Message));
            }

            // Appended last, so the note about unlisted findings follows every listed fault.
            if (overCap > 0)
            {
                h.Faults.Add(Sentinel(FaultUnlisted, overCap, overCap.ToString() + " further finding(s) beyond the list cap of " + SuspectListCap.ToString() + " — they exist and are NOT listed", null));
            }
        }

        /// <summary>
        /// Snapshots the vertices of every spine (with its tag handle and member list) and every
        /// wire that has at least two vertices. For the same drawing path, the previous current
        /// list becomes the previous list, so two scans are kept. A new path clears the previous
        /// list. If the path cannot be read, the empty string is used.
        /// </summary>
        private static void RememberGroups(Database db, Transaction tr, GroupEvidence ev)
        {
            string path;
            try
            {
                path = DrawingOf.Path(db);
            }
            catch
            {
                path = "";
            }

            var ghosts = new List<WireGhost>();
            foreach (ObjectId spineId in ev.Spines)
            {
                try
                {
                    var pl = tr.GetObject(spineId, OpenMode.ForRead) as Polyline;
                    if (pl == null) continue;
                    string tagHandle;
                    List<string> members;
                    ReadGroup(pl, out tagHandle, out members);
                    var verts = new Point3d[pl.NumberOfVertices];
                    for (int i = 0; i < verts.Length; i++) verts[i] = pl.GetPoint3dAt(i);
                    if (verts.Length >= 2)
                        ghosts.Add(new WireGhost { Verts = verts, TagHandle = tagHandle, Members = members });
                }
                catch { }
            }
            foreach (ObjectId wireId in ev.Wires)
            {
                try
                {
                    var pl = tr.GetObject(wireId, OpenMode.ForRead) as Polyline;
                    if (pl == null) continue;
                    var verts = new Point3d[pl.NumberOfVertices];
                    for (int i = 0; i < verts.Length; i++) verts[i] = pl.GetPoint3dAt(i);
                    if (verts.Length >= 2)
                        ghosts.Add(new WireGhost { Verts = verts });
                }
                catch { }
            }

            if (!string.Equals(path, _wireMemDoc, StringComparison.OrdinalIgnoreCase))
            {
                _wireMemPrev = new List<WireGhost>();
                _wireMemDoc = path;
            }
            else
            {
                _wireMemPrev = _wireMemCur;
            }
            _wireMemCur = ghosts;
        }

        /// <summary>
        /// Searches the current memory, then the previous one, for a remembered polyline with any
        /// vertex within Tol of the arrow. The first match wins and its vertices are returned. Tag
        /// handle and members are filled only for spines; for wires they stay null. Returns null
        /// when the drawing path differs from the remembered one.
        /// </summary>
        internal static Point3d[] RememberedWireAt(Database db, Point3d arrow, out string tagHandle, out List<string> members)
        {
            tagHandle = null;
            members = null;
            string path;
            try
            {
                path = DrawingOf.Path(db);
            }
            catch
            {
                path = "";
            }
            if (!string.Equals(path, _wireMemDoc, StringComparison.OrdinalIgnoreCase)) return null;

            foreach (List<WireGhost> memory in new[] { _wireMemCur, _wireMemPrev })
            {
                foreach (WireGhost ghost in memory)
                {
                    foreach (Point3d v in ghost.Verts)
                    {
                        if (Math.Abs(arrow.X - v.X) < Tol && Math.Abs(arrow.Y - v.Y) < Tol)
                        {
                            tagHandle = ghost.TagHandle;
                            members = ghost.Members;
                            return ghost.Verts;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the callout's arrow point and searches by it; a callout without an arrow gives
        /// null.
        /// </summary>
        internal static Point3d[] RememberedWireAt(Database db, MLeader ml, out string tagHandle, out List<string> members)
        {
            tagHandle = null;
            members = null;
            Point3d? arrow = ReadCalloutArrow(ml);
            if (!arrow.HasValue) return null;
            return RememberedWireAt(db, arrow.Value, out tagHandle, out members);
        }

        /// <summary>
        /// Walks model space and appends to the caller's collections without clearing them. A
        /// polyline that reads as a group adds its tag handle to spineTags, if it has one. Group
        /// and clump-wire polylines add all their vertices to gverts. A read failure on one entity
        /// skips only that piece of work.
        /// </summary>
        public static void CollectGroupClaims(Database db, Transaction tr, HashSet<string> spineTags, List<Point3d> gverts)
        {
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                Polyline pl;
                try
                {
                    pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                }
                catch
                {
                    continue;
                }
                if (pl == null || pl.IsErased) continue;

                bool isGroup = false;
                try
                {
                    string tagHandle;
                    List<string> members;
                    if (ReadGroup(pl, out tagHandle, out members))
                    {
                        isGroup = true;
                        if (!string.IsNullOrEmpty(tagHandle)) spineTags.Add(tagHandle);
                    }
                }
                catch { }
                if (!isGroup)
                {
                    try
                    {
                        isGroup = IsClumpWire(pl);
                    }
                    catch { }
                }
                if (isGroup)
                {
                    try
                    {
                        for (int i = 0; i < pl.NumberOfVertices; i++) gverts.Add(pl.GetPoint3dAt(i));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns true only for a count tag that has no member list, no LSUITE_HTAG xdata and a
        /// quantity of at least 2. Its handle must also not be claimed by a spine, and its arrow
        /// must not sit on any group vertex. For example, quantity "3" with the arrow at (100, 50)
        /// and no vertex within 0.001 gives true. If the arrow cannot be read, the vertex test is
        /// skipped.
        /// </summary>
        public static bool GrouplessCountTag(MLeader ml, Transaction tr, HashSet<string> spineTags, List<Point3d> gverts)
        {
            if (ml == null) return false;
            try
            {
                if (ml.GetXDataForApplication("LSUITE_HTAG") != null) return false;
            }
            catch { }
            if (ReadTagMembers(ml).Count > 0) return false;

            bool isCount = false;
            try
            {
                isCount = IsCountTag(ml);
            }
            catch { }
            if (!isCount) return false;

            int qty;
            // An unparsable quantity, or one below 2, means this is not a ×N bubble, so it cannot
            // be groupless.
            if (!ParseCount(ReadCalloutQty(ml), out qty) || qty < 2) return false;

            try
            {
                if (spineTags.Contains(ml.Handle.ToString())) return false;
            }
            catch { }

            Point3d? arrow = ReadCalloutArrow(ml);
            if (arrow.HasValue)
            {
                foreach (Point3d v in gverts)
                {
                    if (Math.Abs(arrow.Value.X - v.X) < Tol && Math.Abs(arrow.Value.Y - v.Y) < Tol)
                        return false;
                }
            }
            return true;
        }
    }
}
