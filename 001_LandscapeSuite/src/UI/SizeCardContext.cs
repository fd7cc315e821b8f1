using System;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The context a şablon size card is opened in: which item it belongs to and where
    /// that item sits in its own list. Set by the card's opener, so the card can step
    /// the size editor along the next/previous item.
    /// </summary>
    public sealed class SizeCardContext
    {
        /// <summary>True when the item comes from the project's own şablonlar list.</summary>
        public bool ProjectTier;
        /// <summary>Position within the item's own list (any lists the group merges).</summary>
        public int Index;
        /// <summary>How many items are in that list.</summary>
        public int Count;
        /// <summary>The item's schedule code, for look-ups through the catalogue.</summary>
        public string ScheduleCode;
        /// <summary>How many plants hatch this item on the project's drawings.</summary>
        public double Placed;
        /// <summary>Its state on the project's list, when it has one. Caption-only.</summary>
        public string ListState;
        /// <summary>Its catalogue id, for the group's "more details" link.</summary>
        public string ItemId;
    }
}
