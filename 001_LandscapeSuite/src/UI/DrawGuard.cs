using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>The two guards that keep the drawn count symbol and the count true:
    ///
    /// (a) CLEARING an item's record while the variant is still placed in this project is refused, with a
    ///     list of the drawings that still place it.
    /// (b) A change that other, closed drawings still show the old look for is made, never refused; those
    ///     drawings are queued to be fixed and the user is told to open each one.</summary>
    internal static class DrawGuard
    {
        /// <summary>The palette's own queueing verb; null when there is no palette.</summary>
        internal static Action<string> QueueFixOnOpen;

        /// <summary>The variant predicate: exactly ONE variant key.</summary>
        internal static Func<string, bool> Variant(string key)
        {
            string k = key ?? "";
            // Ordinal and null treated as empty, so a null key matches only null or empty variant
            // keys.
            return vk => string.Equals(vk ?? "", k, StringComparison.Ordinal);
        }

        /// <summary>The code-grain predicate: any variant of that code, and keys with no code at all.</summary>
        internal static Func<string, bool> LightCode(string code)
        {
            return vk => { CountEngine.SplitVariantKey(vk ?? "", out string c, out _, out _, out _);
                           // Keys with no code match every code, so they are always guarded.
                           return string.IsNullOrEmpty(c) || string.Equals(c, code ?? "", StringComparison.OrdinalIgnoreCase); };
        }

        /// <summary>GUARD (a). Returns true after telling the user — and only then.</summary>
        internal static bool RefuseClear(Window owner, string what, string itemName, string subject,
                                         Func<string, bool> variantMatch)
        {
            List<JobCount.PlacedFile> where;
            // An unreadable project refuses the clear with a single explanatory row, erring
            // towards keeping the record.
            try { where = JobCount.WherePlaced(itemName, variantMatch); }
            catch { where = new List<JobCount.PlacedFile>();
                    where.Add(new JobCount.PlacedFile { File = "(the project could not be read — Project tab → ⟳ re-reads it)" }); }
            // Nothing placed: the clear may go ahead, and the user is not told anything.
            if (where.Count == 0) return false;

            var msg = new StringBuilder();
            msg.Append(subject).Append(" is still placed in this project, so ").Append(what)
               .Append(" cannot be cleared — the placed ones would have nothing to draw them as.")
               .Append("\n\nStill placed in:\n").Append(Lines(where))
               .Append("\n\nErase them (the whole project, not just this drawing), or CHANGE ").Append(what)
               .Append(" instead — a change re-draws them.")
               .Append("\n\nIf a drawing above no longer has it, its stored count is out of ")
               .Append("date — Project tab → ⟳ re-reads them.");
            Show(owner, msg.ToString(), "Can't clear " + what);
            return true;
        }

        /// <summary>GUARD (b): tell the user that other, closed drawings still show the old look, and queue the
        /// item so those drawings are fixed when opened.</summary>
        internal static void AnnounceReach(Window owner, string what, string itemId, string itemName, string subject,
                                           Func<string, bool> variantMatch)
        {
            List<JobCount.PlacedFile> where;
            try { where = JobCount.WherePlaced(itemName, variantMatch); }
            catch { return; }
            var other = new List<JobCount.PlacedFile>();
            // Open drawings are left out; only closed ones need queueing and a notice.
            foreach (var w in where) if (!w.IsOpen) other.Add(w);
            if (other.Count == 0) return;

            // A failed queue call does not stop the notice.
            try { if (QueueFixOnOpen != null && !string.IsNullOrEmpty(itemId)) QueueFixOnOpen(itemId); }
            catch { }

            var msg = new StringBuilder();
            msg.Append(what).Append(" of ").Append(subject).Append(" changed.")
               .Append("\n\nThis affects the following drawings, which still show the OLD look:\n")
               .Append(Lines(other))
               .Append("\n\nOpen each one — it re-draws itself the moment it becomes the active drawing.");
            Show(owner, msg.ToString(), "Change affects other drawings");
        }

        private static string Lines(List<JobCount.PlacedFile> where)
        {
            var sb = new StringBuilder();
            foreach (var w in where)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("   • ").Append(w.File ?? "?");
                // Quantities print up to two decimals; zero or negative ones are omitted.
                if (w.Qty > 0) sb.Append("  × ").Append(w.Qty.ToString("0.##"));
                if (w.IsOpen) sb.Append("  (open now)");
            }
            return sb.ToString();
        }

        /// <summary>Owner first when it is loaded, ownerless otherwise; a thrown attempt is retried ownerless so
        /// the notice never vanishes silently.</summary>
        private static void Show(Window owner, string text, string title)
        {
            try
            {
                // An unloaded owner would make the owned box fail, so the box goes ownerless
                // instead.
                if (owner != null && owner.IsLoaded) MessageBox.Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch
            {
                MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Exclamation);   // ownerless fallback
            }
        }
    }
}
