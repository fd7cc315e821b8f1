using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>The problems row for plants drawn as areas that count in m² only because their card has no Plants per m².</summary>
    public static class PlantBedsHealth
    {
        public const string Producer = "plantsm2";
        public const string Key = "plantsm2:nodensity";

        /// <summary>The doors this module writes: open the plant's card, leave one plant in m² only, leave every listed plant in m² only.</summary>
        public const string DoorCard = "plantsm2:card:";
        public const string DoorLeave = "plantsm2:leave:";
        public const string DoorLeaveAll = "plantsm2:leaveall";

        public const string Subject = "No Plants per m²";

        public const string CardWord = "Open Its Card…";
        public const string LeaveWord = "Leave It, m² Only";
        public const string LeaveAllWord = "Leave Them, m² Only";

        /// <summary>One gathered plant.</summary>
        public sealed class Item
        {
            public double Area;
            public int Beds;
            public string ItemId = "";
            public string Code = "";
            public string Name = "";
        }

        /// <summary>The registered rows' plants with no density, one item per plant with its area and beds added; plants with a code first, by code, then by name.</summary>
        public static List<Item> Gather(IEnumerable<CountRow> rows, Func<CountRow, PlantBeds.Count> count, Func<string, string> codeOf)
        {
            var seen = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            var items = new List<Item>();
            if (rows == null || count == null) return items;
            foreach (CountRow row in rows)
            {
                // Only registered rows with an id and bed text are considered.
                if (row == null || !row.Registered || string.IsNullOrEmpty(row.Id) || string.IsNullOrEmpty(row.PlantBeds)) continue;
                PlantBeds.Count pc = count(row);
                if (pc == null || pc.State != PlantBeds.State.NoDensity) continue;
                Item it;
                // Rows are merged per item id, ignoring case, so a plant drawn in many rows is
                // listed once.
                if (!seen.TryGetValue(row.Id, out it))
                {
                    it = new Item { ItemId = row.Id, Name = row.Name ?? "", Code = codeOf != null ? (codeOf(row.Id) ?? "") : "" };
                    seen[row.Id] = it; items.Add(it);
                }
                // Area is summed in billing units across every row of the plant, and beds are
                // summed alongside it.
                it.Area += BillUnits.Area(row.AreaM2);
                it.Beds += pc.Beds;
            }
            // Plants without a code sort last. The rest sort by code, then by name, ignoring case.
            return items.OrderBy(i => i.Code.Length == 0 ? 1 : 0).ThenBy(i => i.Code, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The problem for the gathered plants: one line per plant with its card and leave doors; null when there are none.</summary>
        public static Problem Row(IList<Item> items, string areaUnit)
        {
            // With nothing gathered there is no problem row at all, rather than an empty one.
            if (items == null || items.Count == 0) return null;
            string unit = string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit;
            bool one = items.Count == 1;
            Item f = items[0];
            // A single plant names itself and carries ItemId. Several plants carry ItemIds and
            // Times, and leave ItemId null.
            var p = new Problem
            {
                Producer = Producer, Key = Key, Family = "gap", Sev = Severity.Decide, Rank = 45, Icon = "✿",
                Subject = Subject,
                What = one
                    ? Who(f) + " counts in m² only"
                    : items.Count + " plants drawn as areas count in m² only",
                Text = "No Plants per m² — " + (one
                    ? PlantBeds.HealthLine(f.Code, f.Name, f.Area, unit, 0) + "."
                    : items.Count + " plants drawn as areas have no Plants per m² on their cards, so they count in m² only: " + string.Join(", ", items.Select(i => Who(i)).ToArray()) + ".")
                  + " Put Plants per m² on the card (or set it Touching) and the schedule, the tag and the BOQ count the plants; or leave it in m² only (turf, seed).",
                Locates = Locates.Nowhere, DataOnly = true, NoLeave = true,
                Consequence = "Nothing in a drawing changes: the number goes on the project's card, or the project keeps your answer that it is counted in m² only.",
                ItemId = one ? f.ItemId : null,
                ItemIds = one ? null : items.Select(i => i.ItemId).ToList(),
                Times = one ? 0 : items.Count,
                Lines = items.Select(i => new ProblemLine { Text = PlantBeds.HealthLine(i.Code, i.Name, i.Area, unit, 0), Detail = i.Beds == 1 ? "one bed" : i.Beds + " beds",
                    Word = CardWord, Door = DoorCard + i.ItemId, Tip = "The plant's card on this project: put its Plants per m² (or set it Touching)",
                    Word2 = LeaveWord, Door2 = DoorLeave + i.ItemId, Tip2 = "Counted in m² only on this project (turf, seed): the dash and this line go" }).ToList(),
            };
            // One plant offers its card and a leave for itself. Several offer only the leave-all
            // door, and the per-line doors handle each plant.
            if (one) { p.Fix = CardWord; p.FixWord = CardWord; p.FixDoor = DoorCard + f.ItemId; p.Fix2Word = LeaveWord; p.Fix2Door = DoorLeave + f.ItemId; p.Fix2Tip = "Counted in m² only on this project (turf, seed)"; }
            else { p.Fix2Word = LeaveAllWord; p.Fix2Door = DoorLeaveAll; p.Fix2Tip = "Every plant listed counted in m² only on this project"; }
            return p;
        }

        private static string Who(Item i)
        {
            if (i == null) return "";
            return !string.IsNullOrEmpty(i.Code) ? (i.Code + (string.IsNullOrEmpty(i.Name) ? "" : " " + i.Name)) : (i.Name ?? "");
        }

        /// <summary>Split one of this module's doors: "card", "leave" + its item id, or "leaveall"; "?" for an unknown door of this module. FALSE for another module's door.</summary>
        public static bool SplitDoor(string door, out string kind, out string id)
        {
            kind = null; id = null;
            if (door == null || !door.StartsWith("plantsm2:", StringComparison.Ordinal)) return false;
            // Leave-all is tested first as an exact match. It has no "leave:" colon, so it could
            // not be taken as a leave door anyway.
            if (door == DoorLeaveAll) { kind = "leaveall"; return true; }
            if (door.StartsWith(DoorCard, StringComparison.Ordinal)) { kind = "card"; id = door.Substring(DoorCard.Length); return true; }
            if (door.StartsWith(DoorLeave, StringComparison.Ordinal)) { kind = "leave"; id = door.Substring(DoorLeave.Length); return true; }
            // Any other door with this module's prefix returns TRUE with kind "?", so the caller
            // knows it belongs here but is unknown.
            kind = "?"; return true;
        }
    }
}
