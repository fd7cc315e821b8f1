using System;
using System.Collections.Generic;
using System.IO;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public sealed partial class NumbersRulesWindow
    {
        /// <summary>
        /// The door of a Sheet Numbers check (Project Health, Sheets, the issue): the current
        /// project's rules on The Number, with the check said in the page's note. No project, no
        /// window.
        /// </summary>
        public static NumbersRulesWindow OpenFromHealth(string check)
        {
            Project p = Db.GetCurrentProject();
            if (p == null) return null;
            NumbersRulesWindow w = Open(p, "number");
            if (w != null && !string.IsNullOrEmpty(check))
            {
                w._note = SheetNumberHealth.Subject(check) + ": the rules below decide it.";
                w.RenderRight();
            }
            return w;
        }

        /// <summary>
        /// Writes the project's naming: the stored naming, as <paramref name="change"/> leaves it,
        /// goes back to the store and becomes the saved baseline; then every sheet of the set
        /// whose layout tab the new naming names otherwise is renamed in its drawing (a refused
        /// rename waits for the next Save). <paramref name="written"/> says what was written, for
        /// the foot; empty when the naming was already so.
        /// </summary>
        internal static void WriteNaming(List<ProjectSheet> set, SheetSet.Ctx saved, Action<SheetSet.Naming> change, out string written)
        {
            written = "";
            SheetSet.Naming naming = SheetSet.LoadNaming();
            bool first = !naming.Saved;
            string before = SheetSet.NamingJson(naming, true);
            if (change != null) change(naming);
            if (!first && string.Equals(before, SheetSet.NamingJson(naming, true), StringComparison.Ordinal)) return;

            SheetSet.SaveNaming(naming);
            naming.Saved = true;
            if (saved != null) saved.Nm = naming;
            var parts = new List<string> { "the numbering" };

            if (saved != null)
            {
                int done = 0;
                var stuck = new List<string>();
                foreach (ProjectSheet s in SheetSet.TabRenames(set ?? saved.Sheets, saved))
                {
                    bool can;
                    string why = SheetOps.RenameTab(s, saved, out can);
                    if (can) done++;
                    else stuck.Add(Path.GetFileName(s.Path ?? "") + " · " + why);
                }
                if (done > 0) parts.Add(done + " tab" + (done == 1 ? "" : "s") + " renamed");
                if (stuck.Count > 0) parts.Add(stuck.Count + " tab" + (stuck.Count == 1 ? "" : "s") + " at the next Save (" + string.Join("; ", stuck.ToArray()) + ")");
            }
            written = string.Join(" · ", parts.ToArray());
        }
    }
}
