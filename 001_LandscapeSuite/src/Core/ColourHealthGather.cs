using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Reads ColourHealth's Facts off the current project's items, so every caller judges
    /// the same list. Read-only. The drawing is not opened and nothing is regenerated, so
    /// this costs the reads of the work copy and the library row.
    /// </summary>
    public static class ColourHealthGather
    {
        public static List<ColourHealth.Facts> Items()
        {
            var outList = new List<ColourHealth.Facts>();
            // Each list is read once, before the loop, and not again per item.
            var cats = Db.GetCategoriesFlat();
            var members = Db.GetJobItems();
            foreach (BlockDef b in Db.GetJobBlocks())
            {
                // Only blocks on the project's own item list are judged, whatever else the job
                // holds.
                if (b == null || string.IsNullOrEmpty(b.Id) || !members.Contains(b.Id)) continue;
                // Hardscape items only
                if (!string.Equals(Domain.RootName(b.CategoryId, cats), "Hardscape", StringComparison.OrdinalIgnoreCase)) continue;
                // A failure reading one item is noted and that item left out; the other items are
                // still gathered.
                try
                {
                    var work = Db.ItemProps(b.Id);
                    string typed;
                    work.TryGetValue("colour", out typed);
                    var f = new ColourHealth.Facts
                    {
                        ItemId = b.Id,
                        Name = string.IsNullOrWhiteSpace(b.Name) ? "an item" : b.Name.Trim(),
                        Typed = typed ?? "",
                        Mine = ItemColours.Of(work)
                    };
                    BlockDef lib = Db.LibraryItem(b.Id);
                    f.InLibrary = lib != null;
                    // Library colours are read only for an item the library still has, so Library
                    // stays an empty list for one it has dropped.
                    if (f.InLibrary) f.Library = ItemColours.Of(Db.GetBlockProps(b.Id));
                    outList.Add(f);
                }
                catch (Exception ex)
                {
                    Fault.Note("ColourHealth — " + (b.Name ?? "an item") + "'s colours were not read", ex);
                }
            }
            return outList;
        }

        /// <summary>
        /// Health's producer — ColourHealth.Rows over the gathered Facts; nothing when no
        /// project is open.
        /// </summary>
        public static void Problems(ProblemList list)
        {
            // With no project open, nothing is added to the list.
            if (list == null || Db.GetCurrentProject() == null) return;
            foreach (Problem p in ColourHealth.Rows(Items())) list.Add(p);
        }
    }
}
