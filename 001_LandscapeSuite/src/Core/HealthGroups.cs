using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// One group of Health's rows: its family, its rows, its notes and the
    /// drawings and items it covers.
    /// </summary>
    public sealed class HealthGroup
    {
        public string Key = "";
        public string Family;
        public int Tier;
        public string Act = "";
        public string Hue = HealthPlan.Grey;
        public readonly List<HealthRow> Rows = new List<HealthRow>(), Notes = new List<HealthRow>(), Kept = new List<HealthRow>();
        public readonly List<string> Paths = new List<string>();
        public readonly List<string> Items = new List<string>();
        public bool Batch;
        public int Things;
    }

    public sealed class HealthRow
    {
        public Problem P;
        public string Path;
        public DeltaLeg Leg;
        public LandscapeSuite.Core.Comments.HealthComment.Hold Hold;
        /// <summary>
        /// A delta leg's count wins, floored at zero; a problem naming drawings is counted by
        /// HealthPlan.Times, otherwise by its own Times, floored at zero.
        /// </summary>
        public int Count => Leg != null ? Math.Max(0, Leg.Count) : (P != null ? ((P.Drawings != null && P.Drawings.Count > 0) ? HealthPlan.Times(P) : Math.Max(0, P.Times)) : 0);
        public string Id => (P != null ? (P.Key ?? "") : "") + "\u0002" + Path;
        public override string ToString() => Id;
    }

    /// <summary>A drawing's verdict at reading time.</summary>
    public sealed class HealthVerdict
    {
        public int Stops, CouldNotRun;
        public string Title = "", Line = "", Hex = HealthPlan.Grey;
        public string State = "unchecked";
    }

    /// <summary>Where a landing row came from: one row, a group, a drawing
    /// or an item.</summary>
    public sealed class HealthLanding
    {
        /// <summary>The exact row a card belongs to.</summary>
        public string Key;
        /// <summary>The drawing it belongs to.</summary>
        public string Path;
        /// <summary>The item it belongs to.</summary>
        public string ItemId;

        public static HealthLanding Row(string key) => new HealthLanding { Key = key };
        public static HealthLanding OnGroup(string group) => new HealthLanding { Group = group };
        public static HealthLanding OnDrawing(string path) => new HealthLanding { Path = path };
        public static HealthLanding OnItem(string itemId) => new HealthLanding { ItemId = itemId };
        /// <summary>The whole group it belongs to.</summary>
        public string Group;
        /// <summary>
        /// A landing with no target set at all points nowhere.
        /// </summary>
        public bool IsEmpty => String.IsNullOrEmpty(Key) && String.IsNullOrEmpty(Group)
            && String.IsNullOrEmpty(Path) && String.IsNullOrEmpty(ItemId);
    }
}
