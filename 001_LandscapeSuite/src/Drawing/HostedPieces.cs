using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    // A PIECE THAT READS ANOTHER — a light that ties itself to a tree, a grille that follows one. One helper, one way
    // of reading the handle, one coordinate convention: what Read finds, what Follow moves and Show points at all
    // come from here, so they cannot fall out.
    public static class HostedPieces
    {
        /// <summary>
        /// Written into every problem this file makes, so a finding can be traced back to this
        /// check.
        /// </summary>
        public const string Producer = "hosted";

        // One piece with a host — laid, as tagged, and where its host stands now.
        public sealed class Hosted
        {
            public ObjectId Id;                 // this piece's own block reference
            public string Handle;
            public string Name;                 // its block name
            /// <summary>
            /// Hex text; HostOf parses it base 16, so any other form reads as a missing host.
            /// </summary>
            public string HostHandle;           // the host's own handle, as the tag stored it
            public string HostName;             // the host's block name — null when its host is gone
            public Point3d P;                   // where the piece stands now
            public Point3d Trunk;               // where its host stands now
            public double AimDeg;               // where the piece is aimed
            /// <summary>
            /// Millimetres, not drawing units; a positive value is counted as a grille in Judge,
            /// zero or less as a light.
            /// </summary>
            public double HostMm;               // how far off its host it stands, as it set the host down
            public bool HostFound;              // the host it goes with is still there
            /// <summary>
            /// Only meaningful when HostFound; it stays false for a piece whose host is gone.
            /// </summary>
            public bool Moved;                  // it is no longer where it went
        }

        // Every piece that names a host, and where its host stands NOW. The host is found by its handle and read
        // bare, in the drawing's own unit — nothing is opened for writing, so this is a read of the drawing and
        // nothing else.
        public static List<Hosted> Read(Database db, Transaction tr)
        {
            var list = new List<Hosted>();
            // The tag keeps millimetres and the drawing keeps its own unit, so every distance is
            // divided by this. A non-positive factor falls back to 1 so the division never blows
            // up.
            double perMm = Core.ThumbnailService.MmPerUnitOf(db);
            if (perMm <= 0) perMm = 1;
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // Model space can still list erased ids; opening one would throw.
                if (id.IsErased) continue;
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null) continue;
                var tag = PieceTag.Read(br);
                // Pieces with no tag, or a tag with no host, are not hosted and are left out
                // entirely.
                if (tag == null || !tag.HasHost) continue;

                var h = new Hosted { Id = id, Handle = br.Handle.ToString(), Name = NameOf(br),
                                     HostHandle = tag.HostHandle, HostMm = tag.HostMm,
                                     P = br.Position, AimDeg = br.Rotation * 180.0 / Math.PI };
                BlockReference host = HostOf(db, tr, tag.HostHandle);
                if (host != null)
                {
                    h.HostFound = true;
                    h.Trunk = host.Position;
                    h.HostName = NameOf(host);
                    // The millimetre distance is turned into drawing units here. With 1000 mm per
                    // unit, a 500 mm offset becomes 0.5.
                    h.Moved = RunStations.HostMoved(h.P.X, h.P.Y, h.AimDeg, h.Trunk.X, h.Trunk.Y, tag.HostMm / perMm, perMm);
                }
                // A piece is listed even when its host is missing; Judge reports that as gone.
                list.Add(h);
            }
            return list;
        }

        // The host, by its handle. A null where the handle stored is not an id in this drawing — the tree was erased.
        static BlockReference HostOf(Database db, Transaction tr, string handle)
        {
            try
            {
                // A handle that is not hex, or is empty, throws here; the catch turns that into
                // "no host", just like an erased tree.
                long hv = Convert.ToInt64(handle, 16);
                if (!db.TryGetObjectId(new Handle(hv), out ObjectId id) || id.IsNull || id.IsErased) return null;
                return tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            }
            catch { return null; }
        }

        // The nursery's name for it, then what AutoCAD calls the block — the name the card and Show show.
        static string NameOf(BlockReference br)
        {
            try
            {
                using (ResultBuffer rb = br.GetXDataForApplication("LS_PLANT"))
                    if (rb != null)
                    {
                        int ordinal = 0;
                        foreach (TypedValue v in rb)
                            if (v.TypeCode == 1000 && ordinal++ == 1 && v.Value is string name && name.Length > 0) return name;
                    }
            }
            catch { }
            // Reading the name can throw on some references, so a fixed word is kept as the last
            // fallback.
            try { return br.Name; } catch { return "a block"; }
        }

        // Where a piece belongs: off the trunk, back along the line it aims, at its own distance, at its own level.
        public static Point3d FollowedAt(Point3d trunk, double aimDeg, double distU)
        {
            double a = aimDeg * Math.PI / 180.0;
            // The piece sits on the far side of the trunk from where it aims, so it faces the
            // trunk. Aim 0° at distance 2 from (10,10) gives (8,10). Z comes from the trunk, not
            // the piece.
            return new Point3d(trunk.X - distU * Math.Cos(a), trunk.Y - distU * Math.Sin(a), trunk.Z);
        }

        public static void Problems(Project p, ProblemList list)
        {
            if (list == null) return;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Behind a held redo the card keeps what it had.
                List<Problem> kept;
                // While a redo is held, nothing is read; the last verdict for this document is
                // shown unchanged.
                if (RedoGuard.Holds())
                    lock (_last) { _last.TryGetValue(doc.Name, out kept); }
                else
                {
                    bool taken;
                    var l = _kept.Get(doc, null, null, ReadLaid, out taken);
                    // When the cache says the read was taken, the verdict is not rebuilt and the
                    // last stored one is reused. A null filename becomes "" so Row marks the
                    // finding as not locatable.
                    kept = taken ? null : Judge(l, doc.Database.Filename ?? "");
                    if (kept != null) lock (_last) _last[doc.Name] = kept;
                    else lock (_last) _last.TryGetValue(doc.Name, out kept);
                }
                if (kept != null) foreach (var k in kept) list.Add(k);
            }
            catch (Exception ex)
            {
                // The retry signal is not logged as a fault, but the card still shows that the
                // check could not run.
                if (!(ex is HealthLive.Again)) Fault.Note("HostedPieces — the drawing in front was not read", ex);
                list.Add(new Problem { Producer = Producer, Family = "fault", Key = "err:hosted", Sev = Severity.Blocks, CouldNotRun = true, Rank = 90, Icon = "⛔",
                                       Text = "the hosted fittings check could not read this drawing — " + ex.Message });
            }
        }

        // The read and its verdict, apart.
        sealed class Laid
        {
            public List<Hosted> List = new List<Hosted>();
            public string Unit = "mm";
        }

        static readonly KeptReads<Laid> _kept = new KeptReads<Laid>("hosted");
        /// <summary>
        /// Keyed by document name, ignoring case; access is always under its own lock, since
        /// Problems can run for several documents.
        /// </summary>
        static readonly Dictionary<string, List<Problem>> _last = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        // The reading done once per document, on its own read-only transaction.
        static Laid ReadLaid(Document doc)
        {
            var l = new Laid { Unit = Core.ThumbnailService.UnitShortOf(doc.Database) ?? "mm" };
            // The transaction only reads; committing it is simply cheaper than aborting.
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                l.List = Read(doc.Database, tr);
                tr.Commit();
            }
            return l;
        }

        // Turns a laid reading into findings.
        static List<Problem> Judge(Laid l, string path)
        {
            var found = new List<Problem>();
            // An empty reading gives an empty list, not null, so Problems stores it and clears any
            // old findings.
            if (l == null || l.List.Count == 0) return found;

            var moved = new List<Hosted>(); var gone = new List<Hosted>();
            int gMoved = 0, lMoved = 0, gGone = 0, lGone = 0;
            foreach (Hosted h in l.List)
            {
                // Grille or light is decided by the stored offset alone, the same test used for
                // the noun.
                bool grille = h.HostMm > 0;
                if (!h.HostFound) { gone.Add(h); if (grille) gGone++; else lGone++; }
                else if (h.Moved) { moved.Add(h); if (grille) gMoved++; else lMoved++; }
            }

            // THE HOST HAS MOVED AND THE PIECE HAS NOT FOLLOWED — Follow puts each back, Show finds it.
            if (moved.Count > 0)
            {
                // The noun follows what the list holds — grilles and lights in one sentence, not only one of them.
                string noun = TreeGrilles.Noun(gMoved, lMoved);
                string what = moved.Count == 1 ? "1 " + noun + " no longer at its tree"
                                               : moved.Count + " " + noun + "s no longer at their trees";
                // The wording changes for a grille alone, because a grille is centred on its tree
                // while a light keeps its own offset and aim.
                Problem head = Row("moved", Severity.Decide, "Host Moved: " + what + " — the tree moved and the " + noun + " stayed. Follow puts each back " + (noun == "grille" ? "round its tree, centred" : "beside its tree, at its own distance and aim") + " (one Ctrl+Z).", "Host Moved", what, path, "Follow All", "hosted:followall");
                head.Lines = new List<ProblemLine>();
                foreach (Hosted h in moved)
                {
                    string at = h.HostName != null ? h.HostName : "its tree";
                    head.Lines.Add(new ProblemLine { Text = h.Name + " at " + at, Detail = PieceReadout.Len(h.HostMm, l.Unit) + " from the trunk, aimed at it, when placed", Word = "Follow", Door = "hosted:follow:" + h.Handle, Tip = "one Ctrl+Z", Word2 = "Show", Door2 = "hosted:show:" + h.Handle });
                }
                found.Add(head);
            }

            if (gone.Count > 0)
            {
                string noun = TreeGrilles.Noun(gGone, lGone);
                string what = gone.Count == 1 ? "1 " + noun + "'s tree is gone" : gone.Count + " " + noun + "s' trees are gone";
                // No fix door is given, because a missing host has nowhere to be put back to.
                Problem head = Row("gone", Severity.Know, "Host Gone: " + what + " — the " + noun + "s stay where they are; nothing is deleted by itself. Show finds them.", "Host Gone", what, path, null, null);
                head.Lines = new List<ProblemLine>();
                foreach (Hosted h in gone)
                    head.Lines.Add(new ProblemLine { Text = h.Name, Detail = "its tree was erased", Word = "Show", Door = "hosted:show:" + h.Handle });
                found.Add(head);
            }
            return found;
        }

        static Problem Row(string kind, Severity sev, string text, string subject, string what, string path, string fix, string fixDoor)
        {
            return new Problem { Producer = Producer, Family = "fault", Key = "hosted:" + kind, Sev = sev, Rank = 45, Icon = "⚠", Text = text, Subject = subject, What = what,
                                 Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Fix = fix, FixDoor = fixDoor, FixWord = fix };
        }

        // Health's doors. Follow puts a piece back where its own tag says it goes — one command, one transaction, so
        // one Ctrl+Z undoes all of it. The host is not touched; nothing is deleted.
        public static void Door(string door)
        {
            // Only "hosted:" doors are handled; anything else is ignored.
            if (string.IsNullOrEmpty(door) || !door.StartsWith("hosted:", StringComparison.Ordinal)) return;
            string[] parts = door.Split(':');
            try
            {
                // A door without a handle part does nothing rather than being treated as "all".
                if (parts[1] == "follow" && parts.Length > 2) FollowAct(new[] { parts[2] });
                else if (parts[1] == "followall") FollowAct(null);
                else if (parts[1] == "show" && parts.Length > 2) Show(parts[2]);
            }
            catch (Exception ex) { Fault.Note("HostedPieces.Door " + door, ex); }
        }

        // Health's two Follow doors, through the one command that carries them. A null handle list is all.
        public static void FollowAct(IList<string> handles)
        {
            // The handles are copied before the deferred command runs, so later changes by the
            // caller cannot alter what is moved.
            var hs = handles == null ? null : new List<string>(handles);
            Core.ActCommands.Run("LSPIECEFOLLOW", () => Follow(hs));
        }
        /// <summary>
        /// Runs directly, outside the named command that FollowAct uses.
        /// </summary>
        public static void FollowAll() { Follow(null); }

        // Puts every piece in the list (null is all of them) back at its tree — moving only. One transaction, so
        // one Ctrl+Z undoes all of it.
        public static int Follow(IList<string> handles)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Database db = doc.Database;
            double perMm = Core.ThumbnailService.MmPerUnitOf(db);
            if (perMm <= 0) perMm = 1;
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Hosts are read again here rather than taken from the card, so only pieces that
                // are still moved are touched, using where their trees stand now.
                foreach (Hosted h in Read(db, tr))
                {
                    if (!h.HostFound) continue;
                    if (!h.Moved) continue;
                    // Contains is an exact, case-sensitive match against Handle.ToString().
                    if (handles != null && !handles.Contains(h.Handle)) continue;
                    var br = (BlockReference)tr.GetObject(h.Id, OpenMode.ForWrite);
                    br.Position = FollowedAt(h.Trunk, h.AimDeg, h.HostMm / perMm);
                    n++;
                }
                // Everything is moved in one commit, so one undo reverses all of it. Pieces that
                // did not match are never opened for writing.
                tr.Commit();
            }
            // A line in the command line, once.
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Follow · " + (n == 1 ? "1 piece is" : n + " pieces are") + " back at " + (n == 1 ? "its tree" : "their trees") + ".\n"); }
            catch { }
            return n;
        }

        static void Show(string handle)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            ObjectId target = ObjectId.Null;
            var ext = new Extents3d();
            using (UndoGroup.ReadLock(doc))
            using (Transaction trs = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // A handle that does not parse lands in the catch and leaves target null, so
                    // nothing is lit.
                    if (doc.Database.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out ObjectId sid) && !sid.IsErased)
                    {
                        target = sid;
                        var fent = trs.GetObject(sid, OpenMode.ForRead) as Entity;
                        // The extents are read but not passed to Lights.Show.
                        if (fent != null) SafeExtents.TryGet(fent, out ext);
                    }
                }
                catch { }
                trs.Commit();
            }
            // Nothing found, nothing painted and nothing reported.
            if (target.IsNull) return;
            try { Lights.Show(doc, new List<ObjectId> { target }, LightCase.HealthShow, LightLook.ShowChip("Hosted Fitting", 1), null); }
            catch (Exception ex) { Fault.Note("HostedPieces.Show", ex); }
        }
    }
}
