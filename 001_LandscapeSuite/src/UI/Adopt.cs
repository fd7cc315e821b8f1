/*
 * MergeOne copies one guest item into the user's library. It finds a shelf, files the drawing
 * there unless the item is a data card, registers the item, then adds a thumbnail and a copy of
 * the photo; a failure in either of those last two is only noted. AdoptWindow lists, as ticked
 * boxes, the guest items whose ids the user's library lacks. Merge calls MergeOne for each ticked
 * one; merged boxes are unticked and disabled, so pressing Merge again retries only the refused
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A guest item (from a project library opened to merge from) made the user's own: its
    /// drawing filed on the shelf of the same name in the user's library, recorded under its
    /// own id with its words and values, its thumbnail drawn and its photo kept.
    /// </summary>
    internal static class Adopt
    {
        /// <summary>The user's copy of the guest item, or null with the reason in <paramref name="why"/>.</summary>
        public static BlockDef MergeOne(BlockDef def, out string why)
        {
            why = null;
            if (def == null) { why = "Nothing to merge."; return null; }
            try
            {
                // Merged before: the user's own record is the one to use.
                if (Db.BlockIdExists(def.Id)) return Db.Library.Item(def.Id) ?? def;
                var mine = Db.GetCategoriesFlat();
                var theirs = ProjectLibrary.Cats.FirstOrDefault(c => c != null && c.Id == def.CategoryId);
                // A user shelf with the same id wins; otherwise the guest shelf's name is matched
                // ignoring case, so a guest "Trees" finds the user's "TREES". With no match the
                // item is refused, and no shelf is made.
                Category shelf = mine.FirstOrDefault(c => c.Id == def.CategoryId)
                    ?? (theirs == null ? null : mine.FirstOrDefault(c => string.Equals(c.Name, theirs.Name, StringComparison.OrdinalIgnoreCase)));
                if (shelf == null)
                {
                    why = "\"" + def.Name + "\" was not merged: your library has no shelf named "
                          + (theirs == null ? "like its own" : "\"" + theirs.Name + "\"") + " — make the shelf, then merge again.";
                    return null;
                }
                // The root name is used twice: for filing the drawing and for picking the photo
                // folder.
                string root = Domain.RootName(shelf.Id, mine) ?? "";
                string rel = null;
                // A data card has no drawing, so rel stays null and the thumbnail step below is
                // skipped.
                if (!def.IsDataCard)
                {
                    // A relative source path is resolved through LibraryHome; a rooted one is used
                    // as it stands.
                    string src = Path.IsPathRooted(def.SourceRelPath) ? def.SourceRelPath : LibraryHome.Full(def.SourceRelPath);
                    if (string.IsNullOrEmpty(src) || !File.Exists(src))
                    {
                        why = "\"" + def.Name + "\" was not merged: its drawing did not come out of " + (ProjectLibrary.OpenName ?? "the project library") + ".";
                        return null;
                    }
                    rel = BlockHarvester.FileIntoLibrary(new BlockHarvester.Harvest { SourcePath = src, DetectedUnits = def.Units },
                                                         root, shelf.Name, def.Name, def.Units, false);
                }
                // The guest's own id goes in as the last argument. The id returned here is the one
                // the thumbnail, the photo and the final lookup use.
                string id = Db.RegisterBlock(shelf.Id, def.Name, rel, null, def.Description, def.Tags, def.IsDynamic,
                                             new Dictionary<string, string>(def.Attrs ?? new Dictionary<string, string>()), def.Units, def.Id);
                if (rel != null)
                {
                    try { string thumb = ThumbnailService.GetBest(LibraryHome.Full(rel), id); if (thumb != null) Db.SetBlockThumb(id, thumb); }
                    catch (Exception ex) { Fault.Note("Adopt — the merged item's thumbnail", ex); }
                }
                if (!string.IsNullOrEmpty(def.PhotoPath) && File.Exists(def.PhotoPath))
                {
                    try
                    {
                        string dir = LibraryHome.PhotoDir(root, Path.Combine(Db.LibraryRoot, "Photos"));
                        Directory.CreateDirectory(dir);
                        // Names that are taken are stepped past: if "Oak.jpg" exists, "Oak
                        // (2).jpg" is tried, then "Oak (3).jpg", so an existing photo is never
                        // copied over.
                        string dest = Path.Combine(dir, BlockHarvester.Sanitize(def.Name) + Path.GetExtension(def.PhotoPath));
                        for (int n = 2; File.Exists(dest); n++)
                            dest = Path.Combine(dir, BlockHarvester.Sanitize(def.Name) + " (" + n + ")" + Path.GetExtension(def.PhotoPath));
                        File.Copy(def.PhotoPath, dest);
                        Db.AddBlockPhoto(id, dest, 0);
                    }
                    catch (Exception ex) { Fault.Note("Adopt — the merged item's photo", ex); }
                }
                // When the fresh record cannot be read back, a definition is built from the
                // registered values so the caller still sees a success; it carries no attributes
                // or photo.
                return Db.Library.Item(id) ?? new BlockDef { Id = id, CategoryId = shelf.Id, Name = def.Name, SourceRelPath = rel,
                                                             Description = def.Description, Tags = def.Tags, IsDynamic = def.IsDynamic, Units = def.Units };
            }
            catch (Exception ex)
            {
                Fault.Note("Adopt.MergeOne — " + def.Name, ex);
                why = "\"" + def.Name + "\" was not merged: " + ex.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// Merge from a project library: the items it holds that the user's library does not, each
    /// ticked; Merge makes the ticked ones the user's own. <see cref="Took"/> says whether any was.
    /// </summary>
    internal sealed class AdoptWindow : AskWindow
    {
        /// <summary>
        /// Each check box is paired with the guest item it stands for, in name order.
        /// </summary>
        private readonly List<KeyValuePair<CheckBox, BlockDef>> _ticks = new List<KeyValuePair<CheckBox, BlockDef>>();
        private readonly TextBlock _said;

        /// <summary>Whether an item was merged.</summary>
        public bool Took { get; private set; }

        public AdoptWindow()
            : base((ResourceDictionary)null, "Merge From " + (ProjectLibrary.OpenName ?? "a Project Library"),
                   "Each merged item is filed on the shelf of the same name in your library, as your own.", "Merge")
        {
            // Items already in the user's library (same id) are left out, and the rest are sorted
            // by name ignoring case.
            var guests = ProjectLibrary.Items.Where(d => d != null && !Db.BlockIdExists(d.Id))
                                            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Para(guests.Count == 0
                ? "Every item in " + (ProjectLibrary.OpenName ?? "it") + " is in your library already."
                : guests.Count + " item" + (guests.Count == 1 ? "" : "s") + " of " + (ProjectLibrary.OpenName ?? "it") + " are not in your library.");
            var list = new StackPanel();
            foreach (var d in guests)
            {
                var shelf = ProjectLibrary.Cats.FirstOrDefault(c => c != null && c.Id == d.CategoryId);
                // Every box starts ticked, so pressing Merge without changes takes them all.
                var cb = new CheckBox { Content = d.Name + (shelf == null ? "" : "  · " + shelf.Name), IsChecked = true,
                    Margin = new Thickness(0, 2, 0, 2), Foreground = Hn.Br(this, "HnInk") };
                cb.Checked += (s, e) => Regate();
                cb.Unchecked += (s, e) => Regate();
                _ticks.Add(new KeyValuePair<CheckBox, BlockDef>(cb, d));
                list.Children.Add(cb);
            }
            Body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            _said = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 6, 0, 0) };
            Body.Children.Add(_said);
            BeforeGo = MergeTicked;
            Regate();
        }

        private void Regate()
        {
            bool any = _ticks.Any(t => t.Key.IsChecked == true);
            // Merge is enabled only while a box is ticked; the message differs when the list was
            // empty from the start.
            Gate(any, _ticks.Count == 0 ? "Nothing to merge." : "Tick an item to merge it.");
        }

        private bool MergeTicked()
        {
            var refused = new List<string>();
            int n = 0;
            foreach (var t in _ticks.Where(t => t.Key.IsChecked == true))
            {
                string why;
                // Unticking a merged box raises Unchecked, which calls Regate; disabling it keeps
                // it out of any later pass.
                if (Adopt.MergeOne(t.Value, out why) != null) { n++; t.Key.IsChecked = false; t.Key.IsEnabled = false; }
                else refused.Add(why);
            }
            // Took stays true once any pass has merged something, even if a later pass merges
            // nothing.
            Took = Took || n > 0;
            if (refused.Count == 0) return true;
            // For example, two merged and one refused gives "2 merged. " followed by that item's
            // reason.
            _said.Text = (n > 0 ? n + " merged. " : "") + string.Join(" ", refused.ToArray());
            Regate();
            return false;
        }
    }
}
