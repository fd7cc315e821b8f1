using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>One choice on "Draw More": a way applied, or why it is not offered.</summary>
    public sealed class DrawMoreAnswer
    {
        public string WayId;
        public RunRule Rule;
        public string Why;
    }

    /// <summary>How a card is drawn in the current job — its own footprint as an area, or its plants over the bed.</summary>
    /// <remarks>
    /// The choice lives in the card's free-form properties under <see cref="Key"/>: "plants"
    /// puts plants over the bed; a card that does not carry the key draws as an area, always.
    /// </remarks>
    public static class DrawAs
    {
        /// <summary>The free-form property key.</summary>
        public const string Key = "draw_as";
        /// <summary>The second property key — the plants' own symbol when "plants" is chosen.</summary>
        public const string PlantsSymbolKey = "plants_symbol";
        public const string Area = "area";
        public const string Plants = "plants";
        /// <summary>The generic plants fallback symbol.</summary>
        public const string GenericBlock = "LS_PLANT_GENERIC";

        /// <summary>The card's choice. A missing, blank, or unread key is Area, always.</summary>
        public static string Of(IDictionary<string, string> props)
        {
            string v;
            // Only "plants", compared without case after trimming, turns the choice to Plants; any
            // other value, a null map or a missing key reads as Area.
            return props != null && props.TryGetValue(Key, out v) && string.Equals((v ?? "").Trim(), Plants, StringComparison.OrdinalIgnoreCase)
                ? Plants
                : Area;
        }

        /// <summary>True when the card is set to draw as Plants.</summary>
        public static bool IsPlants(IDictionary<string, string> props)
        {
            return Of(props) == Plants;
        }

        /// <summary>The card's choice by id. Area on any read failure.</summary>
        public static string Of(string blockId)
        {
            // Any failure reading the card is noted and falls back to Area, so drawing carries on.
            try { return Of(LandscapeSuite.Data.Db.ItemProps(blockId)); }
            catch (Exception x) { Fault.Note("DrawAs.Of — the card was not read", x); return Area; }
        }

        /// <summary>Set the choice on the job's copy only: the master card is never written.</summary>
        public static bool Set(string blockId, string drawAs)
        {
            // Any choice other than Plants is written as an empty value, and Of reads empty as
            // Area.
            return WriteCopy(blockId, Key, drawAs == Plants ? Plants : "", "DrawAs.Set");
        }

        /// <summary>One field of a job copy, written nowhere else.</summary>
        static bool WriteCopy(string blockId, string field, string value, string who)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            // Only job copies are written, so a library card's Draw As is never changed from
            // inside a project.
            if (!LandscapeSuite.Data.Db.IsJobCopy(blockId))
            {
                Fault.Note(who + " — the item has no copy on an open project; nothing written (a project's Draw As is never the library's)",
                    new System.InvalidOperationException(blockId));
                return false;
            }
            LandscapeSuite.Data.Db.SetJobItemProps(blockId, new Dictionary<string, string> { { field, value ?? "" } });
            return true;
        }

        /// <summary>The plants' own symbol from a card's props, or null when none is chosen.</summary>
        public static string PlantsSymbol(IDictionary<string, string> props)
        {
            string v;
            return props != null && props.TryGetValue(PlantsSymbolKey, out v) && !string.IsNullOrWhiteSpace(v)
                ? v.Trim()
                : null;
        }

        /// <summary>Set the plants' own symbol on the job's copy, and copy the chosen
        /// symbol into the job.</summary>
        public static bool SetPlantsSymbol(string blockId, string symbolId)
        {
            if (!WriteCopy(blockId, PlantsSymbolKey, symbolId ?? "", "DrawAs.SetPlantsSymbol")) return false;
            // Clearing the symbol writes an empty value and copies nothing into the job.
            if (!string.IsNullOrEmpty(symbolId)) LandscapeSuite.Data.Db.CopySymbolIntoJob(symbolId, false);
            return true;
        }

        /// <summary>The generic circle's diameter in mm: the plant's own mature spread from the
        /// card when one is stamped, else the spacing, else 1 m.</summary>
        public static double GenericSpreadMm(double spreadM, double spacingMm, out string why)
        {
            if (spreadM > 0d) { why = null; return spreadM * 1000d; }
            if (spacingMm > 0d)
            {
                why = "No mature spread on the card: the generic circle is drawn at the spacing.";
                return spacingMm;
            }
            why = "No mature spread on the card: the generic circle is drawn 1 m across.";
            return 1000d;
        }

        /// <summary>Plants on a bed by the PlantDensity rule, clamped between 0 and
        /// int.MaxValue so a huge area × density never overflows.</summary>
        public static int BedCount(double areaM2, double perM2)
        {
            long n = PlantDensity.CountFor(areaM2, perM2);
            // The long count is clamped into the int range, so a negative result gives 0 and a
            // huge one gives int.MaxValue.
            return (int)Math.Max(0, Math.Min(int.MaxValue, n));
        }

        /// <summary>How a cancelled chooser reads, spoken from the word actually kept.</summary>
        public static string CancelledLine(string stays)
        {
            // Names[1] is "Plants" and Names[0] is "Area", so any word other than Plants reads as
            // Area.
            return "Draw As stays " + (stays == Plants ? Names[1] : Names[0])
                + " · no Plants per m² given · nothing changed";
        }

        /// <summary>Put-back applies only when this chooser's write was undone and no
        /// bed was turned meanwhile.</summary>
        public static bool PutBackOnCancel(bool cardChanged, bool cancelled, int bedsTurned)
        {
            // Put-back is skipped once any bed has been turned, so beds already drawn under the
            // new choice are not left out of step with the card.
            return cardChanged && cancelled && bedsTurned == 0;
        }
        public static readonly string[] Names = { "Area", "Plants" };
    }

    /// <summary>The beds kept for a way in the current job, stored as one project setting.</summary>
    public static class DrawAsKept
    {
        /// <summary>The project setting the keeping is written under.</summary>
        public const string Key = "pj_drawas_kept";

        /// <summary>One stored entry: "path|id". The path is trimmed and lower-invariant,
        /// the id trimmed and upper-invariant (a handle's case is not its identity).</summary>
        public static string Entry(string path, string handle)
        {
            // Parse rebuilds each entry through this method, so stored entries and lookups are
            // normalised the same way.
            return (path ?? "").Trim().ToLowerInvariant() + "|" + (handle == null ? "" : handle.Trim().ToUpperInvariant());
        }

        /// <summary>The project's set of entries ("path|id", see Entry).</summary>
        public static HashSet<string> Parse(string raw)
        {
            var kept = new HashSet<string>(StringComparer.Ordinal);
            foreach (var ln in (raw ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string e = ln.Trim();
                // Entries with an empty path or an empty id are dropped as they are read.
                int cut = e.LastIndexOf('|');   // last: the card id is the part after it
                if (cut > 0 && cut < e.Length - 1) kept.Add(Entry(e.Substring(0, cut), e.Substring(cut + 1)));
            }
            return kept;
        }

        /// <summary>The set's stored text — sorted, one entry a line.</summary>
        public static string Join(IEnumerable<string> entries)
        {
            var list = new List<string>(entries ?? new string[0]);
            // Ordinal sorting makes the stored text the same for the same set, whatever order the
            // entries were added in.
            list.Sort(StringComparer.Ordinal);
            return string.Join("\n", list.ToArray());
        }

        /// <summary>The current job's set (empty when it cannot be read).</summary>
        public static HashSet<string> Read()
        {
            try { return Parse(LandscapeSuite.Data.Db.GetSetting(Key)); }
            catch (Exception x)
            {
                // A read failure gives an empty set, so no bed is treated as kept.
                Fault.Note("DrawAsKept.Read — the kept beds were not read; every bed is named", x);
                return new HashSet<string>(StringComparer.Ordinal);
            }
        }

        /// <summary>Is this drawing and card kept?</summary>
        public static bool IsKept(HashSet<string> kept, string path, string handle)
        {
            return kept != null && kept.Contains(Entry(path, handle));
        }

        /// <summary>
        /// Add one bed to the set — read it, add, write it back. Returns true when the
        /// setting was written.
        /// </summary>
        public static bool Keep(string path, string handle)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(handle)) return false;
            var set = Read();
            // A bed that is already kept writes nothing and returns false.
            if (!set.Add(Entry(path, handle))) return false;   // already kept
            LandscapeSuite.Data.Db.SetSetting(Key, Join(set));
            return true;
        }
    }
}
