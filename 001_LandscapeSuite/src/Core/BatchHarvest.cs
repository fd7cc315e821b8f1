/*
 * Registers each .dwg and .dxf drawing in a folder as a block under an existing library category
 * and reports what happened to every file. Run checks the folder and category, lists the candidate
 * files (sub-folders too when asked), sets recovery copies aside, sorts them, then skips any name
 * already registered under that category. Each remaining file is harvested, filed into the library
 * under its category's top-level ancestor, registered and given a thumbnail. Problems are noted
 * with Fault and counted in the Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LandscapeSuite.Data;
#nullable enable
namespace LandscapeSuite.Core
{
    public static class BatchHarvest
    {
        /// <summary>
        /// The tallies of one run, with Lines holding a readable note for each file or problem in
        /// the order they came up.
        /// </summary>
        public class Result
        {
            public int Registered;
            public int Skipped;
            public int Failed;
            public List<string> Lines = new List<string>();
            /// <summary>The NEW blocks this run registered — not every block the category has.</summary>
            public List<string> NewIds = new List<string>();
        }
        /// <summary>folder = the drop-down folder; categoryId = an existing category to draw it into; recurse = look in sub-folders.</summary>
        public static Result Run(string folder, string categoryId, bool recurse, Action<string>? progress)
        {
            var r = new Result();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { r.Lines.Add("that folder is not there: " + folder); return r; }
            var cat = FindCat(categoryId);
            if (cat == null) { r.Lines.Add("that category is not in the library any more."); return r; }
            // Worked out once here and used for every file as the top-level folder name the
            // drawings are filed under.
            string rootName = RootNameOf(cat);
            var files = new List<string>();
            try
            {
                var opt = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                files.AddRange(Directory.GetFiles(folder, "*.dwg", opt));
                files.AddRange(Directory.GetFiles(folder, "*.dxf", opt));
            }
            catch (Exception ex) { Fault.Note("BatchHarvest.list", ex); r.Lines.Add("could not read that folder: " + ex.Message); return r; }
            // A RECOVERY COPY is not a candidate, and is NAMED rather than registered.
            files.RemoveAll(f => { if (!SafeDwg.IsRecoveryCopy(f)) return false; r.Skipped++; r.Lines.Add(SafeDwg.RecoveryCopyNote(f)); return true; });
            // Sorting by full path gives a fixed alphabetical order, so progress, report lines and
            // which of two same-named files wins do not depend on how the folder is enumerated.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            if (files.Count == 0) { r.Lines.Add("no .dwg or .dxf files in there."); return r; }
            // blocks already registered under THIS category (their names), to avoid a duplicate row
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are compared without case, and a block with no name is held as "".
            try { foreach (var b in Db.GetAllBlocks()) if (b != null && string.Equals(b.CategoryId, categoryId, StringComparison.Ordinal)) taken.Add(b.Name ?? ""); }
            catch (Exception ex) { Fault.Note("BatchHarvest.taken", ex); }
            foreach (var file in files)
            {
                string name = Path.GetFileNameWithoutExtension(file) ?? "";
                if (progress != null) progress(name);
                if (name.Length == 0) { r.Failed++; r.Lines.Add("(a file with no name) — skipped"); continue; }
                // Names registered earlier in this run count too, since each success is added to
                // taken.
                if (taken.Contains(name)) { r.Skipped++; r.Lines.Add(name + " — already registered here, left alone"); continue; }
                if (!SafeDwg.LooksLikeDrawing(file)) { r.Failed++; r.Lines.Add(name + " — not a readable drawing file, skipped"); continue; }
                try
                {
                    var hv = BlockHarvester.FromFile(file);
                    // A drawing whose units were not detected is filed and registered as
                    // "unitless".
                    string units = hv.DetectedUnits ?? "unitless";
                    string rel = BlockHarvester.FileIntoLibrary(hv, rootName, cat.Name, name, units, false);
                    string id = Db.RegisterBlock(cat.Id, name, rel, null, "", "", false, hv.Attrs, units, null);
                    // a thumbnail when one can be made; a failure here does not undo the registration
                    try { string p = ThumbnailService.GetBest(Path.Combine(Db.LibraryRoot, rel.Replace('/', '\\')), id); if (p != null) Db.SetBlockThumb(id, p); }
                    catch (Exception ex) { Fault.Note("BatchHarvest.thumb - " + name, ex); }
                    // Example: with Oak.dwg and Oak.dxf, "Oak.dwg" sorts first ('w' before 'x'),
                    // so it is registered and Oak.dxf is then skipped as already registered.
                    taken.Add(name); r.Registered++; r.NewIds.Add(id);
                    r.Lines.Add(name + " — registered (" + units + ")" + (hv.Attrs != null && hv.Attrs.Count > 0 ? ", " + hv.Attrs.Count + " attribute(s)" : ""));
                }
                catch (Exception ex) { Fault.Note("BatchHarvest - " + name, ex); r.Failed++; r.Lines.Add(name + " — FAILED: " + ex.Message); }
            }
            return r;
        }
        private static Category? FindCat(string id)
        {
            // Returns the first category whose id matches exactly, or null when none does or the
            // list cannot be read.
            try { foreach (var c in Db.Library.Categories()) if (c != null && string.Equals(c.Id, id, StringComparison.Ordinal)) return c; }
            catch (Exception ex) { Fault.Note("BatchHarvest.FindCat", ex); }
            return null;
        }
        private static string RootNameOf(Category cat)
        {
            // Walks up the parents at most 12 steps, stopping at a category with no parent or
            // whose parent is not found. For example, Trees under the top-level Plants gives
            // "Plants". A chain deeper than that falls back to the category's own name.
            try { var all = Db.Library.Categories(); var c = cat; for (int i = 0; i < 12 && c != null; i++) { if (string.IsNullOrEmpty(c.ParentId)) return c.Name; Category? up = null; foreach (var a in all) if (a != null && string.Equals(a.Id, c.ParentId, StringComparison.Ordinal)) { up = a; break; } if (up == null) return c.Name; c = up; } }
            catch (Exception ex) { Fault.Note("BatchHarvest.RootNameOf", ex); }
            return cat.Name;
        }
    }
}
