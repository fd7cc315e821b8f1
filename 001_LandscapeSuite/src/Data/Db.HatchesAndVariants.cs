using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// The master database. A real SQLite file replacing the Access
    /// CalculationLoader. It holds the project Rules Library, the maintainable price lists, a
    /// project-number counter, project registry, and user preferences — and, for materials,
    /// an OPTION library: every material keeps a rate per calculation type, only the one
    /// typed onto a project's layer schedule (Build-up) counts there, and all the others are
    /// on hand to compare or switch into. On disk a material is depth X per unit, so
    /// a material's cost is rate x X, and any project's schedule of the same type prices off
    /// the switched-on rates.
    /// </summary>
    public static partial class Db
    {
        /// <summary>
        /// Reads one block's fill rows from one tier: the project table when projectId is non-null,
        /// else the library table. Rows come back in slot order, and the paper tier is appended
        /// after them into the same list.
        /// </summary>
        static void ReadHatchTier(SqliteConnection c, string projectId, string blockId,
                                  string variantKey, List<AllocatedHatch> list)
        {
            using (var cm = c.CreateCommand())
            {
                // A null projectId selects the library tier. An empty string is not null, so it
                // would query project_hatches with an empty project id.
                cm.CommandText = projectId != null
                    ? @"SELECT slot,pattern,scale,angle,color,transparency,origin_x,origin_y
                        FROM project_hatches
                        WHERE project_id=$p AND block_id=$b AND variant_key=$vk ORDER BY slot;"
                    : @"SELECT slot,pattern,scale,angle,color,transparency,origin_x,origin_y
                        FROM block_hatches
                        WHERE block_id=$b AND variant_key=$vk ORDER BY slot;";
                if (projectId != null)
                {
                    cm.Parameters.AddWithValue("$p", projectId);
                }

                cm.Parameters.AddWithValue("$b", blockId);
                // A null variant key reads as the base slot, stored as the empty string. It never
                // reads as a NULL key, which no row would match.
                cm.Parameters.AddWithValue("$vk", variantKey ?? "");
                using (var r = cm.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // NULL columns fall back to a scale of 1 and zero for angle, transparency
                        // and origin. A NULL pattern or colour stays null for the caller to
                        // handle.
                        list.Add(new AllocatedHatch
                        {
                            Slot = r.GetInt32(0),
                            Pattern = r.IsDBNull(1) ? null : r.GetString(1),
                            Scale = r.IsDBNull(2) ? 1 : r.GetDouble(2),
                            Angle = r.IsDBNull(3) ? 0 : r.GetDouble(3),
                            Color = r.IsDBNull(4) ? null : r.GetString(4),
                            Transparency = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                            OriginX = r.IsDBNull(6) ? 0 : r.GetDouble(6),
                            OriginY = r.IsDBNull(7) ? 0 : r.GetDouble(7),
                        });
                    }
                }
            }

            // The paper tier is read after the hatch rows on every call, so the list holds paper
            // entries even when no hatch rows matched.
            ReadPaperTier(c, projectId, blockId, variantKey, list);
        }

        /// <summary>
        /// Every block that owns at least one persisted fill hatch. Plan
        /// synchronisation sweeps these so a hatch left on the drawing after its block was
        /// unplanned is removed server-side instead of becoming an orphan another workstation could
        /// still see. Covers the library tier and, when a project is open, its project rows and the
        /// job overlay — the same two places ReadHatchTier reads from.
        /// </summary>
        public static HashSet<string> PlanHatchOwners()
        {
            // The set is case-sensitive (Ordinal). Block ids differing only in case count as
            // separate owners.
            EnsureCreated();
            var set = new HashSet<string>(StringComparer.Ordinal);
            string jp = ScopeId();
            using (var c = Open())
            using (var cm = c.CreateCommand())
            {
                // Only the base variant ('') and slot 0 count as ownership. A block whose only
                // fills sit on a named variant or on slots 1 and 2 is not in this set. UNION
                // de-duplicates a block that owns rows in more than one tier.
                cm.CommandText = jp.Length > 0
                    ? @"SELECT DISTINCT block_id FROM block_hatches
                        WHERE variant_key='' AND slot=0
                          AND pattern IS NOT NULL AND pattern<>''
                        UNION
                        SELECT DISTINCT block_id FROM project_hatches
                        WHERE project_id=$p AND variant_key='' AND slot=0
                          AND pattern IS NOT NULL AND pattern<>''
                        UNION
                        SELECT DISTINCT block_id FROM proj.job_block_hatches
                        WHERE variant_key='' AND slot=0
                          AND pattern IS NOT NULL AND pattern<>'';"
                    : @"SELECT DISTINCT block_id FROM block_hatches
                        WHERE variant_key='' AND slot=0
                          AND pattern IS NOT NULL AND pattern<>'';";
                // $p is bound only on the project branch. The library-only query has no $p
                // placeholder, so adding it unconditionally would have nothing to bind to.
                if (jp.Length > 0)
                {
                    cm.Parameters.AddWithValue("$p", jp);
                }

                using (var r = cm.ExecuteReader())
                {
                    while (r.Read())
                    {
                        set.Add(r.GetString(0));
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Pattern usage COUNTS — every library + effective project hatch row, grouped by pattern,
        /// in one scan (the picker badges each with "used in N blocks"). The effective-row rule
        /// mirrors HatchPatternUsers (a project override supersedes its library twin — without
        /// that, every overridden block would count twice). A failure leaves the picker
        /// withOUT badges.
        /// </summary>
        public static Dictionary<string, int> HatchPatternUses()
        {
            EnsureCreated();
            // Counts are keyed case-insensitively, so "GRASS" and "grass" share one badge. The
            // last row read for such a pair overwrites the earlier count instead of adding to it.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string pid = ScopeId();
                using (var c = Open())
                using (var cm = c.CreateCommand())
                {
                    // A library row is dropped when the open project has a row for the same block,
                    // variant and slot. UNION ALL then adds every project row. For example, a
                    // block with library slot 0 = GRASS, overridden in the project by slot 0 =
                    // GRAVEL, counts once for GRAVEL and zero times for GRASS.
                    cm.CommandText = pid.Length > 0
                        ? @"SELECT pattern, COUNT(*) FROM (
                              SELECT pattern FROM block_hatches h
                               WHERE pattern IS NOT NULL AND pattern<>''
                                 AND NOT EXISTS (SELECT 1 FROM project_hatches p
                                                  WHERE p.project_id=$p
                                                    AND p.block_id=h.block_id
                                                    AND p.variant_key=h.variant_key
                                                    AND p.slot=h.slot)
                              UNION ALL
                              SELECT pattern FROM project_hatches
                               WHERE project_id=$p AND pattern IS NOT NULL AND pattern<>''
                            ) GROUP BY pattern;"
                        : @"SELECT pattern, COUNT(*) FROM block_hatches
                             WHERE pattern IS NOT NULL AND pattern<>''
                             GROUP BY pattern;";
                    if (pid.Length > 0)
                    {
                        cm.Parameters.AddWithValue("$p", pid);
                    }

                    using (var r = cm.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // GROUP BY can still yield a NULL group in principle. Skipping it
                            // keeps GetString from throwing and losing every badge.
                            if (!r.IsDBNull(0))
                            {
                                counts[r.GetString(0)] = r.GetInt32(1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.HatchPatternUses — the picker shows no usage badges", ex); }

            return counts;
        }

        /// <summary>
        /// Which blocks use each pattern — one scan of the library + effective project hatch
        /// rows, so the picker's "browse all patterns" window paints the lot from memory instead
        /// of asking the question once per pattern. Slot-labelled so "used by Verge / Median
        /// Grass / …" is legible. A failure returns an empty map, so the window opens withOUT
        /// user lines rather than not opening.
        /// </summary>
        public static Dictionary<string, List<string>> HatchPatternUsers()
        {
            EnsureCreated();
            // Keyed case-insensitively like HatchPatternUses, so the two views agree on which
            // spellings are one pattern.
            var users = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            Action<string, string> add = (pat, who) =>
            {
                // Blank patterns and nameless blocks are dropped. A blank key would otherwise
                // collect users under an empty pattern name.
                if (string.IsNullOrWhiteSpace(pat) || string.IsNullOrWhiteSpace(who))
                {
                    return;
                }
                if (!users.TryGetValue(pat, out var l))
                {
                    l = new List<string>();
                    users[pat] = l;
                }
                // The label already carries the slot word, so this only removes an exact repeat.
                // It is a linear scan, which is fine for the handful of users per pattern.
                if (!l.Contains(who))
                {
                    l.Add(who);
                }
            };
            try
            {
                string pid = ScopeId();
                using (var c = Open())
                using (var cm = c.CreateCommand())
                {
                    // Uses the same override rule as HatchPatternUses. UNION (not ALL) removes
                    // duplicate (pattern, name, slot) triples, for example two variants of one
                    // block on the same slot.
                    cm.CommandText = pid.Length > 0
                        ? @"SELECT h.pattern, b.name, h.slot FROM block_hatches h
                                  JOIN blocks b ON b.id = h.block_id
                                 WHERE h.pattern IS NOT NULL AND h.pattern<>''
                                   AND NOT EXISTS (SELECT 1 FROM project_hatches p
                                                    WHERE p.project_id=$p
                                                      AND p.block_id=h.block_id
                                                      AND p.variant_key=h.variant_key
                                                      AND p.slot=h.slot)
                                UNION
                                SELECT h.pattern, b.name, h.slot FROM project_hatches h
                                  JOIN blocks b ON b.id = h.block_id
                                 WHERE h.project_id=$p
                                   AND h.pattern IS NOT NULL AND h.pattern<>'';"
                        : @"SELECT h.pattern, b.name, h.slot FROM block_hatches h
                                  JOIN blocks b ON b.id = h.block_id
                                 WHERE h.pattern IS NOT NULL AND h.pattern<>'';";
                    if (pid.Length > 0)
                    {
                        cm.Parameters.AddWithValue("$p", pid);
                    }

                    using (var r = cm.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            if (!r.IsDBNull(0) && !r.IsDBNull(1))
                            {
                                // The label is the block name, two spaces, then the slot word in
                                // brackets, e.g. "Verge  (Overlay Hatch)". A NULL slot is labelled
                                // as slot 0.
                                add(r.GetString(0), r.GetString(1) + "  (" + SlotWord((r.IsDBNull(2)
                                    ? 0
                                    : r.GetInt32(2))) + ")");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.HatchPatternUsers — the browse window lists no users", ex); }

            return users;
        }

        /// <summary>
        /// 1 maps to Overlay, 2 to Section, and every other value, including 0 and out-of-range
        /// slots, to Background.
        /// </summary>
        static string SlotWord(int slot) =>
            slot == 1 ? "Overlay Hatch" : slot == 2 ? "Section hatch" : "Background Hatch";

        /// <summary>
        /// Wipe THIS project's whole hatch layer of one block — the recipe's hatch, peg and
        /// section-fill rows of it. For when a recipe's pattern is edited: those fills are the
        /// GENERATED kind (one agreed recipe, regenerated on every space's plan), not a
        /// per-workstation marker, so editing one has to replace the whole recipe, else an
        /// old slot of the new shape survives BESIDE it and every replan repaints both. Library
        /// changes are a deliberate maintainer act (the buttons sit behind the maintainer gate).
        /// Project-scoped and value-identified like the rest of the store — no CAD handle
        /// enters here; the mapper owns removing the DRAWN fills, this owns the record.
        /// A block is never on two projects at once (the roster holds it on one workstation
        /// only), so the per-project delete cannot reach another space's planned work.
        /// </summary>
        public static void ClearProjectHatches(string blockId, string variantKey)
        {
            // With no project open there is nothing project-scoped to wipe. The library rows are
            // never touched from here.
            string pid = ScopeId();
            if (pid.Length == 0)
            {
                return;
            }

            EnsureCreated();
            using (var c = Open())
            {
                // Removes every slot of this block and variant for the project in one statement. A
                // null variant key targets the base slot ''.
                ExecParam(c, @"DELETE FROM project_hatches
                               WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                    "$p", pid, "$b", blockId, "$vk", variantKey ?? "");
            }
        }

        /// <summary>
        /// Assign or CLEAR the hatch of one block's recipe. The recipe is a layer stack shared by
        /// every project; the ONLY per-project thing in it is a centred hatch's PLACEMENT (offset +
        /// rotation) — the region is hatched, never replaced, and its SIZE is the type's
        /// calculation-driven extent, not a hand-set value. Each layer's fill pattern is a recipe
        /// property too and is NEVER an override: the palette writes it to the recipe row here.
        /// Projects keep ONLY their own placement (onto the project_hatch* tables), which falls back
        /// to the recipe where a project has not placed that layer.
        /// </summary>
        public static void SetBlockHatch(string blockId, string variantKey, int slot,
                                         string pattern, double scale, double angle,
                                         string color, int transparency = 0)
        {
            // The scope is read once per call, so every statement below targets the same tier even
            // if the active project changes mid-call.
            EnsureCreated();
            using (var c = Open())
            {
                string pid = ScopeId();
                bool proj = pid.Length > 0;

                // The job copy is seeded only for the base variant. Named variants have no job
                // overlay row to keep in step.
                if (proj && string.IsNullOrEmpty(variantKey))
                {
                    // The job overlay's provenance copy follows the same "edit the wanted position
                    // even across the base seed row" rule as the library tier below: a palette
                    // edit of the Background hatch (or its colour/transparency) must edit the
                    // COPY, or it is invisible on the drawing — the copy is the tier P1 uses for
                    // this block. Base stays pristine; library- and plain-project-seeded copies
                    // are left exactly as delivered.
                    SeedJobHatchCopy(c, pid, blockId);
                }

                using (var cm = c.CreateCommand())
                {
                    // A null variant key is written as '' so it lands on the same row
                    // ReadHatchTier reads for a null key.
                    cm.Parameters.AddWithValue("$vk", variantKey ?? "");
                    cm.Parameters.AddWithValue("$b", blockId);
                    cm.Parameters.AddWithValue("$s", slot);
                    if (proj)
                    {
                        cm.Parameters.AddWithValue("$pid", pid);
                    }

                    // A blank or whitespace pattern means clear. In project scope only the project
                    // row goes, so the library row underneath shows through again.
                    if (string.IsNullOrWhiteSpace(pattern))
                    {
                        cm.CommandText = proj
                            ? @"DELETE FROM project_hatches WHERE project_id=$pid
                                AND block_id=$b AND variant_key=$vk AND slot=$s;"
                            : @"DELETE FROM block_hatches
                                WHERE block_id=$b AND variant_key=$vk AND slot=$s;";
                    }
                    else
                    {
                        // The upsert keys on the table's unique columns. origin_x and origin_y are
                        // left out of the SET list, so a re-pick keeps any offset placed earlier.
                        cm.CommandText = proj
                            ? @"INSERT INTO project_hatches(project_id,block_id,variant_key,slot,pattern,scale,angle,color,transparency)
                                VALUES($pid,$b,$vk,$s,$p,$sc,$a,$col,$tr)
                                ON CONFLICT(project_id,block_id,variant_key,slot) DO UPDATE SET
                                  pattern=$p, scale=$sc, angle=$a, color=$col, transparency=$tr;"
                            : @"INSERT INTO block_hatches(block_id,variant_key,slot,pattern,scale,angle,color,transparency)
                                VALUES($b,$vk,$s,$p,$sc,$a,$col,$tr)
                                ON CONFLICT(block_id,variant_key,slot) DO UPDATE SET
                                  pattern=$p, scale=$sc, angle=$a, color=$col, transparency=$tr;";
                        // The pattern is trimmed so " GRASS" and "GRASS" are stored as one name.
                        // Scale and angle are stored exactly as passed, with no range check here.
                        cm.Parameters.AddWithValue("$p", pattern.Trim());
                        cm.Parameters.AddWithValue("$sc", scale);
                        cm.Parameters.AddWithValue("$a", angle);
                        // A null colour is stored as SQL NULL, which ReadHatchTier returns as
                        // null.
                        cm.Parameters.AddWithValue("$col", (object)color ?? DBNull.Value);
                        cm.Parameters.AddWithValue("$tr", transparency);
                    }

                    cm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reposition one block's hatch layer. The provenance copy written when a project seeds
        /// takes a not-yet-planned area's position for its own, and each project otherwise owns
        /// a private copy of the position too — so the library cannot change it along the way.
        /// The copy's row is exactly the tier-P1 fill ResolvePattern will draw next time, so the
        /// move lands even where copies already exist (the swap back to pure tiered resolution
        /// happens on the first CHANGE to the area; a never-changed offset sits in both rows,
        /// still positioned the same, until a recipe change re-seeds it). Empty before an open.
        /// The offset is the ONE odd recipe property that stays per-project — a background layer
        /// centred on its own region needs a private nudge. Written to the caller's scope: the
        /// library row as the default, the ACTIVE PROJECT's row when one is open — so, once the
        /// project carries an offset row, ITS placement is everywhere that resolves the hatch
        /// (library fallback, plan rebuilds, every switched-on project).
        /// </summary>
        public static void SetBlockHatchOrigin(string blockId, string variantKey, int slot,
                                               double originX, double originY)
        {
            // An empty block id would match nothing useful, so it returns before opening a
            // connection.
            if (string.IsNullOrEmpty(blockId))
            {
                return;
            }

            EnsureCreated();
            using (var c = Open())
            {
                string pid = ScopeId();
                bool proj = pid.Length > 0;
                // Seeds the copy first so the UPDATE below has a row to hit.
                if (proj && string.IsNullOrEmpty(variantKey))
                {
                    SeedJobHatchCopy(c, pid, blockId);
                }

                using (var cm = c.CreateCommand())
                {
                    // This is an UPDATE, not an upsert: when no row exists for this scope and
                    // slot, the offset is silently not stored. The pattern has to be assigned
                    // first.
                    cm.CommandText = proj
                        ? @"UPDATE project_hatches SET origin_x=$ox, origin_y=$oy
                            WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=$s;"
                        : @"UPDATE block_hatches SET origin_x=$ox, origin_y=$oy
                            WHERE block_id=$b AND variant_key=$vk AND slot=$s;";
                    if (proj)
                    {
                        cm.Parameters.AddWithValue("$pid", pid);
                    }

                    cm.Parameters.AddWithValue("$b", blockId);
                    cm.Parameters.AddWithValue("$vk", variantKey ?? "");
                    cm.Parameters.AddWithValue("$s", slot);
                    cm.Parameters.AddWithValue("$ox", originX);
                    cm.Parameters.AddWithValue("$oy", originY);
                    cm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True if an "overlay box" hatch (the strokes traced inset from the region edge) is
        /// assigned to this block+variant.
        /// </summary>
        public static bool HasOverlayHatch(string blockId, string variantKey)
        {
            // Only slots 0 and 1 count as overlay. A section fill (slot 2) alone returns false.
            foreach (var h in GetBlockHatches(blockId, variantKey))
            {
                if (h.Slot == 0 || h.Slot == 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True if ANY variant of this Block carries an overlay box. The planner uses this to
        /// treat a block as one with outlines it owes a redraw on cancel / Re-plan — a block
        /// whose library entry holds overlays must be in the plan outcome's unplan pass even when
        /// a particular hatch scan missed it (available-pool hatch found through a different
        /// variant tier, detached copy read only after a POR wiped properties). One scan instead
        /// of many, so the caller buffers the block id.
        /// </summary>
        public static bool HasAnyOverlayHatch(string blockId)
        {
            EnsureCreated();
            // EFFECTIVE rows, like GetBlockHatches — a project hatch of slot 0/1 overrides; the
            // library twin under it is no longer this block's hatch.
            string pid = ScopeId();
            using (var c = Open())
            using (var cm = c.CreateCommand())
            {
                // In project scope both the library half and the project half match any
                // variant. LIMIT 1 applies to the whole UNION ALL, so the
                // first hit ends the scan.
                cm.CommandText = pid.Length > 0
                    ? @"SELECT 1 FROM block_hatches
                        WHERE block_id=$b AND slot IN (0,1)
                        UNION ALL
                        SELECT 1 FROM project_hatches
                        WHERE project_id=$p AND block_id=$b AND slot IN (0,1)
                        LIMIT 1;"
                    : @"SELECT 1 FROM block_hatches
                        WHERE block_id=$b AND slot IN (0,1) LIMIT 1;";
                // A null block id is bound as '' and so matches no row. It does not throw.
                cm.Parameters.AddWithValue("$b", blockId ?? "");
                if (pid.Length > 0)
                {
                    cm.Parameters.AddWithValue("$p", pid);
                }

                // SELECT 1 yields a non-null scalar on any hit. ExecuteScalar returns null when
                // there are no rows.
                return cm.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Declare that "(default)" and this name are DIFFERENT calculations for this block.
        /// They are simply independent, each with its own stack and scales — there is no
        /// inheritance to sever, so this only records the variant as known.
        /// </summary>
        public static void AddBlockVariant(string blockId, string variantKey)
        {
            EnsureCreated();
            // The base slot ('') is never recorded here; only named variants are declared.
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(variantKey))
            {
                return;
            }

            using (var c = Open())
            {
                // INSERT OR IGNORE leaves an existing row, its created date and its scope
                // untouched when the variant is declared again.
                ExecParam(c, @"INSERT OR IGNORE INTO
                                 block_variants(block_id,variant_key,created,project_id)
                               VALUES($b,$vk,$t,$p);",
                    "$b", blockId, "$vk", variantKey,
                    "$t", Core.Iso.Today(), "$p", ScopeId());
            }

            // Minting mutates block_variants — every cached variant lookup must re-read,
            // or a just-split variant key would read as unknown and be filtered out.
            Core.CountEngine.VariantMapChanged();
        }

        /// <summary>
        /// A library-shape change: bumps both the library stamp and the card stamp.
        /// </summary>
        public static void LibraryChanged()
        {
            // Both stamps move together. A library-shape change invalidates the layers caches and
            // the card cache alike.
            _libStamp++;
            _cardStamp++;
        }

        /// <summary>
        /// The variant-layers resolver cache, keyed on this — any layers-shaped write
        /// (library import, variant inherit, project apply, variant drop) bumps it so an
        /// object captured off the returned snapshot is never served stale. Read-through caches
        /// of configuration elsewhere go by the project.StateStamp serial (coarser — any project
        /// edit also moves it); this stamp is for caches that only ever depend on layers/hatch/
        /// variant state. Value identity plus this stamp is how the scan cache and the picker's
        /// identity-keyed cache (SyncPalette) revalidate without holding CAD objects.
        /// </summary>
        public static int LibraryStamp => _libStamp;

        /// <summary>
        /// The cards-shaped cache stamp: bumped exactly where
        /// the library writers call LibraryChanged, so the activity tab's card cache rides
        /// the half that precise invalidation had already named — zero PRAGMAs per
        /// per-block fetch.
        /// </summary>
        public static int CardStamp => _cardStamp;

        /// <summary>
        /// A card- or library-SHAPE change with no single writer to hang it on (the cache-warm
        /// backfills; future manifest/tax/extent accessors).
        /// </summary>
        internal static void CardEdited() => _cardStamp++;

        /// <summary>
        /// The blocking.stats cache stamp: bumped by the decorated-name writers (SetDescription,
        /// EditBlocking, DeleteBlock, IsolateBlock) so the cache never serves a retired name.
        /// </summary>
        public static int NameStamp => _nameStamp;

        /// <summary>
        /// Callers compare the stored stamp against NameStamp. Any difference means re-read, so
        /// wraparound after int overflow still registers as a change.
        /// </summary>
        public static void NamesChanged() { _nameStamp++; }

        // ---------- stable variant identities (SERVER migration 0013) ----------

        /// <summary>
        /// The immortal id of this variant SLOT — mints one on first request so a slot nothing
        /// touched yet still has an identity, stored keyless so the slot's first EDIT promotes
        /// the row instead of orphaning it under a fresh key. COALESCE-first read order (the
        /// row may sit under another scope until migrated; a project-scoped mint would hide a
        /// library row forever — COALESCE(project_id,'') holds no NULLs). Null on an empty
        /// block id: callers keep their by-key behaviour on an empty id, so an unmigrated
        /// workstation lights nothing different. Keyless (block,'') is the base SLOT — slot
        /// zero, never "default": 'default' is a genuine mintable name.
        /// </summary>
        public static string VariantIdFor(string blockId, string variantKey)
        {
            // Reads and mints inside one connection, but not inside one transaction. The
            // conditional upsert below settles a concurrent mint.
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId))
            {
                return null;
            }

            // The base slot is the empty key. A null variant key is the same slot as ''.
            string vk = variantKey ?? "";
            using (var c = Open())
            {
                // Matches a row in the active scope or in the library scope. LIMIT 1 with no ORDER
                // BY means either may answer when both exist.
                string found = ScalarTextParam(c,
                    @"SELECT variant_id FROM block_variants
                      WHERE block_id=$b AND variant_key=$vk
                        AND (COALESCE(project_id,'')=$p OR COALESCE(project_id,'')='')
                      LIMIT 1;",
                    "$b", blockId, "$vk", vk, "$p", ScopeId());
                if (!string.IsNullOrEmpty(found))
                {
                    return found;
                }

                // A 32-character hex id with no hyphens, the "N" format.
                string minted = System.Guid.NewGuid().ToString("N");
                // CONDITIONAL on blank: two workstations that first-touched the same old
                // variant at the same moment would otherwise EACH mint, and the later write
                // would silently replace the earlier id — detaching the scheduled code off
                // whichever workstation's stamps loaded the loser between the two mints
                // (2026-07-08; durable since 0014, which hardened the lottery's last arm).
                ExecParam(c, @"INSERT INTO
                                 block_variants(block_id,variant_key,created,project_id,variant_id)
                               VALUES($b,$vk,$t,$p,$i)
                               ON CONFLICT(block_id,variant_key)
                               DO UPDATE SET variant_id=$i
                               WHERE COALESCE(block_variants.variant_id,'')='';",
                    "$b", blockId, "$vk", vk, "$t", Core.Iso.Today(),
                    "$p", ScopeId(), "$i", minted);
                // The re-read is not scope-filtered, so it also sees an id stored under another
                // scope.
                string winner = ScalarTextParam(c,
                    @"SELECT variant_id FROM block_variants
                      WHERE block_id=$b AND variant_key=$vk LIMIT 1;",
                    "$b", blockId, "$vk", vk);
                // The map changed (possibly a race-winner's id under another scope) — drop
                // the cached rows or the card wave cannot see the identity this call reports.
                Core.CountEngine.VariantMapChanged();
                // The freshly minted id is returned only when the re-read finds nothing.
                return string.IsNullOrEmpty(winner) ? minted : winner;
            }
        }

        /// <summary>
        /// Every (variant_id → variant_key) pair the roster knows, one query. The scan prepass
        /// grows its index by these rows so a renamed variant still answers under its stamps
        /// (old unstamped drawings bind by the drawing engine's IDMAP). Empty on failure.
        /// </summary>
        public static Dictionary<string, string> VariantKeysById()
        {
            EnsureCreated();
            // Ids are matched case-insensitively. When two rows share an id, the last one read
            // wins the key.
            var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var c = Open())
                using (var cm = c.CreateCommand())
                {
                    cm.CommandText = @"SELECT variant_id, variant_key FROM block_variants
                          WHERE COALESCE(variant_id,'')<>'';";
                    using (var r = cm.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The WHERE clause already excludes NULL ids. This guard only protects
                            // GetString.
                            if (!r.IsDBNull(0))
                            {
                                // A NULL key maps to '', the base slot.
                                ids[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                            }
                        }
                    }
                }
            }
            catch { /* leave the prepass on its by-key behaviour */ }

            return ids;
        }

        /// <summary>
        /// The per-workstation PROMISING words for every variant that has one — variant_id →
        /// {code, label} from light_variants. Exists so the picker's standard/TYPE_A form list
        /// follows a block's CURRENT names: the accepted blob a light was minted against is
        /// the by-key path's source and goes stale the moment the promising words are
        /// changed ("Extra Heavy Duty" kept listing after "EXTRA" was saved). Keyed on the id
        /// alone — promising words belong to the SLOT across renames, exactly like the
        /// threshold numbers. Empty on failure: callers keep the blob word.
        /// </summary>
        public static Dictionary<string, string[]> LightVariantWordsById()
        {
            EnsureCreated();
            var words = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var c = Open())
                using (var cm = c.CreateCommand())
                {
                    // IFNULL makes both words non-null, so each entry is always a two-element
                    // array of strings, possibly empty.
                    cm.CommandText = @"SELECT id, IFNULL(code,''), IFNULL(label,'') FROM light_variants
                          WHERE COALESCE(id,'')<>'';";
                    using (var r = cm.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            if (!r.IsDBNull(0))
                            {
                                words[r.GetString(0)] = new[] { r.GetString(1), r.GetString(2) };
                            }
                        }
                    }
                }
            }
            catch { /* the picker keeps the accepted blob's words */ }

            return words;
        }

        public static string VariantIdKey(string blockId, string variantKey) =>
            blockId + "\u0001" + variantKey;

        /// <summary>(block,variant_key) → variant id for EVERY minted variant — one query per
        /// resolver snapshot, so a count scan can stamp the drawing without per-variant reads.
        /// Empty on failure.</summary>
        public static Dictionary<string, string> VariantIdsByKey()
        {
            EnsureCreated();
            // This map is ordinal (case-sensitive), unlike VariantKeysById, so lookups must use
            // the exact stored spelling.
            var ids = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using (var c = Open())
                using (var cm = c.CreateCommand())
                {
                    cm.CommandText = @"SELECT block_id, variant_key, variant_id FROM block_variants
                          WHERE COALESCE(variant_id,'')<>'';";
                    using (var r = cm.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // When the same block and key are stored under two scopes, the last
                            // row read wins.
                            ids[VariantIdKey(S(r, 0), S(r, 1))] = S(r, 2);
                        }
                    }
                }
            }
            catch { /* empty map: scan_rows pins mean nothing — the resolver fallback binds */ }
            return ids;
        }

        /// <summary>
        /// The edit path's rename: moves a block_variants row to a new key under the SAME id,
        /// keeping the block's other rows where they are. Refuses (false) when the new key
        /// already carries an id — the caller composes an identity-preserving undo instead of
        /// merging, and dirt/badge consumers treat a false as "fall to the full card fetch".
        /// Stamp-bumping (VariantMapChanged) — the next snapshot picks the new key up.
        /// </summary>
        public static bool RenameVariant(string blockId, string oldKey, string newKey)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId))
            {
                return false;
            }

            // Null keys are treated as the base slot '', and renaming a key to itself reports
            // success with no write.
            string ok = oldKey ?? "", nk = newKey ?? "";
            if (string.Equals(ok, nk, StringComparison.Ordinal))
            {
                return true;
            }

            using (var c = Open())
            {
                // Any row under the new key with a non-blank id blocks the move. A row there
                // without an id does not, and the UPDATE below then hits the unique key.
                if (!string.IsNullOrEmpty(ScalarTextParam(c,
                        "SELECT variant_id FROM block_variants WHERE block_id=$b AND variant_key=$nk LIMIT 1;",
                        "$b", blockId, "$nk", nk)))
                {
                    return false;                // would merge two identities — let the caller decide
                }

                // The move rides a transaction. The stamp bump lives here, not at the call
                // site: every rename path (edit, retag, adopt) must drop the cached resolver
                // rows or card-wave retags miss below-cap renames.
                using (var tx = c.BeginTransaction())
                {
                    // Moves every row under the old key, across all scopes, for this block. When
                    // no row exists it changes nothing and still returns true.
                    ExecParam(c, @"UPDATE block_variants SET variant_key=$nk
                                   WHERE block_id=$b AND variant_key=$ok;",
                        "$b", blockId, "$ok", ok, "$nk", nk);
                    tx.Commit();
                }
            }

            // Runs only after a successful commit. The refusal and no-op paths return before it.
            Core.CountEngine.VariantMapChanged();
            return true;
        }

        /// <summary>
        /// Follow a variant SLOT across its key rename: the gated, FORWARD-ONLY half of the
        /// edit path. Moves key-keyed per-variant state (the typed Code override, its RATE
        /// line) to the NEW key and — only when nothing else still depends on it — lets
        /// the old key's row go, so a drawing's stamped old key resolves to nothing instead
        /// of mis-binding to a different variant. Total-tolerant like every honour — failures
        /// are noted, never propagated.
        /// </summary>
        public static void MoveVariantAncillary(string blockId, string blockName, string oldKey, string newKey, bool keepOld)
        {
            // Each numbered step has its own try, so one failure does not stop the later moves.
            if (string.IsNullOrEmpty(blockId))
            {
                return;
            }

            EnsureCreated();

            // (1) Typed Code override — keyed CodeOverrideKey(block, variant key). Move it to the
            //     new key, and only lose the old one when nothing still depends on it.
            try
            {
                string oldCk = CodeOverrideKey(blockId, oldKey ?? "");
                string newCk = CodeOverrideKey(blockId, newKey ?? "");
                // Only a non-empty code moves. A blank or missing override leaves both keys
                // untouched.
                string code = GetSetting(oldCk);
                if (!string.IsNullOrEmpty(code))
                {
                    SetSetting(newCk, code);
                    if (!keepOld)
                    {
                        // With keepOld the old key keeps its code, so both names resolve to the
                        // same one.
                        ClearProjectOverride(oldCk);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.MoveVariantAncillary - the typed code override did not follow the rename; the variant falls back to the preference code", ex); }

            // (2) RATE — keyed CountEngine.ItemKey(block + variant key), which is exclusively
            //     bound to (block,variant), so it always follows the variant. Move it to the new
            //     key — or, when the old key survives, copy it there too so that name keeps its
            //     rate.
            try
            {
                // Rates are project-scoped. With no current project there is nothing to move, and
                // step 2 ends quietly.
                string proj = GetSetting(CurrentProjectKey) ?? "";
                if (proj.Length > 0)
                {
                    // Plain concatenation with no separator, so a null variant key adds nothing.
                    string oldIk = blockId + oldKey;   // CountEngine.ItemKey
                    string newIk = blockId + newKey;
                    // The rate may sit under either key form (see RateForItem) — FOLLOW
                    // BOTH ARMS, or an edited variant's rate strands under the legacy key
                    // and the BOQ shows it unrated while the user thinks it did not move.
                    var oldKeys = new List<string> { oldIk };
                    string legacyOld = null;
                    // A throwing legacy mapping is swallowed so the plain key still moves.
                    try { legacyOld = CountEngine.LegacyItemKey(oldIk); } catch { }
                    if (!string.IsNullOrEmpty(legacyOld) && !oldKeys.Contains(legacyOld))
                    {
                        oldKeys.Add(legacyOld);
                    }

                    // (3) Tie a BLOCK-name change to its variant keys: the block's own independent
                    //     (default) rate keys on the BLOCK NAME (key = blockName + variantKey, variant part
                    //     empty for default) — not the block id — so a block rename alone stranded it. Move it
                    //     alongside the variant key, so a block rename that retires the name both follow drops
                    //     the rate (pruning its now-unreachable stack), while a real key rename still follows.
                    if (!string.IsNullOrEmpty(blockName))
                    {
                        string oldByName = blockName + oldKey;
                        if (!oldKeys.Contains(oldByName))
                        {
                            oldKeys.Add(oldByName);
                        }
                    }

                    // Each old key form is applied in turn to the same new key. With OR IGNORE,
                    // the first form that lands holds the new key, and later forms stay behind
                    // under their old keys.
                    using (var c = Open())
                    {
                        foreach (string ok in oldKeys)
                        {
                            if (keepOld)
                            {
                                // The OLD key keeps its rate + scale stack UNTOUCHED, and the
                                // NEW key COPIES them — unless the new key already holds a
                                // scale (then it keeps what it already has). So never delete
                                // the rate and never clobber a new key that has one.
                                ExecParam(c, @"INSERT OR IGNORE INTO boq_rates
                                               (project_id,item_key,rate,unit,note,updated)
                                               SELECT project_id,$n,rate,unit,note,updated
                                               FROM boq_rates
                                               WHERE project_id=$p AND item_key=$o;",
                                    "$n", newIk, "$p", proj, "$o", ok);
                            }
                            else
                            {
                                // Move — but never clobber a rate the new key already has.
                                ExecParam(c, @"UPDATE OR IGNORE boq_rates SET item_key=$n
                                               WHERE project_id=$p AND item_key=$o;",
                                    "$n", newIk, "$p", proj, "$o", ok);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.MoveVariantAncillary — the typed RATE did not follow the rename; the BOQ line is now unrated", ex); }

            // (4) CODE ASSIGNMENT, which keys on the variant too — its own identity
            //     move, plus the re-keying of any scheduled lines against it (a line whose
            //     variant no longer exists reads as a different scheme to the drift check).
            try { MoveCodeAssignment(blockId, oldKey, newKey, keepOld); }
            catch (Exception ex) { Fault.Note("Db.MoveVariantAncillary - the code assignment did not follow the rename; the variant will take the next free number", ex); }

            // (5) THIS PROJECT'S OWN of the renamed variant — keyed (block, variant) all
            //     the way down, absent to the ancillaries above (a renamed variant lost
            //     its arguments). Without the move, the drawing's
            //     stamps — which carry the UNCHANGED variant id — resolve to a project
            //     whose own schedule column is empty and get intent-retagged away: the
            //     scheduled line ends up at its abstract rate. keepOld MIRRORS, like (2)
            //     and the layers move — the old name keeps its columns too. Owned keys
            //     only: library rows belong to siblings and never follow a rename.
            try { MoveOwnValues(blockId, oldKey, newKey, keepOld); }
            catch (Exception ex) { Fault.Note("Db.MoveVariantAncillary — this project's own columns did not follow the rename", ex); }

            // (6) TYPED build-up — keyed (project, block, VariantKey) with no per-variant
            //     id, so the rename left the layer stack behind under the OLD key: the
            //     fold resolved the new key to zero layers and re-index thickness wrote
            //     0 over every composite variant's scheduled mm. keepOld mirrors (2) and
            //     MoveCodeAssignment — move, or copy-and-keep.
            try
            {
                // An empty current project matches only rows with an empty project_id. It does not
                // match library rows that are NULL.
                string proj = GetSetting(CurrentProjectKey) ?? "";
                using (var c = Open())
                {
                    if (keepOld)
                    {
                        // Build-up links and layer rows are copied separately. A failure between
                        // the two leaves a link without layers, since no transaction spans them.
                        ExecParam(c, @"INSERT OR IGNORE INTO block_build_ups
                                       (block_id,variant_key,project_id,build_up_id)
                                       SELECT block_id,$n,project_id,build_up_id
                                       FROM block_build_ups
                                       WHERE block_id=$b AND variant_key=$o
                                         AND project_id=$p;",
                            "$n", newKey ?? "", "$b", blockId, "$o", oldKey ?? "", "$p", proj);
                        // Each copied layer gets a fresh 32-hex id so it cannot collide with the
                        // source row's id.
                        ExecParam(c, @"INSERT OR IGNORE INTO variant_layers
                                       (id,block_id,variant_key,project_id,sort,kind,
                                        is_item,name,function,thickness_mm,pattern,scale,
                                        angle,color,linetype,global_width,description,
                                        shapes,origin_x,origin_y,
                                        stack,stack_name,material_id,paper_mm)
                                       SELECT lower(hex(randomblob(16))),block_id,$n,
                                              project_id,sort,kind,is_item,name,function,
                                              thickness_mm,pattern,scale,angle,color,
                                              linetype,global_width,description,shapes,
                                              origin_x,origin_y,
                                              stack,stack_name,material_id,paper_mm
                                       FROM variant_layers
                                       WHERE block_id=$b AND variant_key=$o
                                         AND project_id=$p;",
                            "$n", newKey ?? "", "$b", blockId, "$o", oldKey ?? "", "$p", proj);
                    }
                    else
                    {
                        // As in step 2, OR IGNORE leaves a colliding row under the old key instead
                        // of overwriting the new key's row.
                        ExecParam(c, @"UPDATE OR IGNORE block_build_ups SET variant_key=$n
                                       WHERE block_id=$b AND variant_key=$o
                                         AND project_id=$p;",
                            "$n", newKey ?? "", "$b", blockId, "$o", oldKey ?? "", "$p", proj);
                        ExecParam(c, @"UPDATE OR IGNORE variant_layers SET variant_key=$n
                                       WHERE block_id=$b AND variant_key=$o
                                         AND project_id=$p;",
                            "$n", newKey ?? "", "$b", blockId, "$o", oldKey ?? "", "$p", proj);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.MoveVariantAncillary — the typed BUILD-UP did not follow the rename; its layer stack is now unreachable under the old variant key", ex); }
        }

        /// <summary>
        /// Follow an ITEM (sub-area) NAME change, so a typed ITEM RATE rides the rename.
        /// A rate key that starts with the old item name is re-prefixed to the new one;
        /// the variant suffix rides unchanged.
        /// </summary>
        public static void MoveItemAncillary(string blockId, string oldName, string newName)
        {
            // Empty names have no prefix to match. Without this check an empty old name would
            // re-prefix every key of the project.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
            {
                return;
            }

            if (string.Equals(oldName, newName, StringComparison.Ordinal))
            {
                return;
            }

            EnsureCreated();
            try
            {
                string proj = GetSetting(CurrentProjectKey) ?? "";
                if (proj.Length == 0)
                {
                    return;
                }

                // Re-prefix the ITEM segment of every rate key that starts with the old name.
                // Match on the prefix STRING with a boundary — the char after is end-of-key or
                // the 0x01 tail separator — so another item sharing the leading span is never
                // hit. Whole-string `=` and boundary `substr` keep the prefix intact.
                using (var c = Open())
                {
                    ExecParam(c, @"UPDATE OR IGNORE boq_rates
                                      SET item_key = $n || substr(item_key, length($o)+1)
                                    WHERE project_id=$p
                                      AND (item_key = $o
                                           OR substr(item_key, 1, length($o)+1)
                                              = $o || char(1));",
                        "$n", newName, "$o", oldName, "$p", proj);
                }
            }
            catch (Exception ex) { Fault.Note("Db.MoveItemAncillary — the typed RATE did not follow the item rename; that BOQ line is now unrated", ex); }
        }

        /// <summary>Scalar TEXT read with $-params — null when the query yields no row or a
        /// null column. The identity paths need "no row" to stay distinguishable from "" (a
        /// legitimately blank value), which the String helper cannot say.</summary>
        static string ScalarTextParam(SqliteConnection c, string sql, params string[] kv)
        {
            using (var cm = c.CreateCommand())
            {
                cm.CommandText = sql;
                // Arguments come as name/value pairs. An odd-length list throws on the last name.
                for (int i = 0; i < kv.Length; i += 2)
                {
                    cm.Parameters.AddWithValue(kv[i], (object)kv[i + 1] ?? DBNull.Value);
                }

                object o = cm.ExecuteScalar();
                // No row and a NULL column both return null. A stored '' comes back as ''.
                return o == null || o == DBNull.Value ? null : o.ToString();
            }
        }
    }
}
