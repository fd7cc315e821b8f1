using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

// A sheet's remembered issue letter and the project's issue purpose, kept as settings in the
// project's work database.
namespace LandscapeSuite.Core
{
    /// <summary>
    /// Per-sheet keys are Prefix plus the sheet id. Every failure is noted and reads as "" or is
    /// dropped, so callers never see an exception.
    /// </summary>
    public static class NextLetters
    {
        public const string Prefix = "pj_nrnext_";   // per sheet, in this project's work database
        public const string PurposeKey = "pj_nrpurpose";   // per project

        public static string Choice(string sheetId, string nowRaw)
        {
            // With no sheet id there is no key, so nothing is read or kept.
            if (string.IsNullOrEmpty(sheetId)) return "";
            try { return NumbersAndRevisions.ReadChoice(Db.GetSetting(Prefix + sheetId) ?? "", nowRaw); }
            catch (Exception ex) { Fault.Note("NextLetters.Choice", ex); return ""; }
        }

        public static void Keep(string sheetId, string nowRaw, string choice)
        {
            if (string.IsNullOrEmpty(sheetId)) return;
            try { Db.SetSetting(Prefix + sheetId, NumbersAndRevisions.KeepChoice(nowRaw, choice)); }
            catch (Exception ex) { Fault.Note("NextLetters.Keep", ex); }
        }

        // Forget the letters kept for every sheet given.
        public static void Spend(IEnumerable<ProjectSheet> sheets)
        {
            // A null list does nothing, and sheets without an id are skipped; each kept entry is
            // overwritten with NumbersAndRevisions.KeepChoice("", "").
            foreach (var sh in sheets ?? new List<ProjectSheet>())
                if (sh != null && !string.IsNullOrEmpty(sh.Id))
                    Keep(sh.Id, "", "");
        }

        // The project's issue purpose, only when it is one of the known purposes.
        public static string Purpose()
        {
            try
            {
                string v = (Db.GetSetting(PurposeKey) ?? "").Trim();
                // Returns the known purpose's own spelling, not the stored case; an unknown stored
                // value reads as "".
                foreach (var p in IssueName.Purposes)
                    if (string.Equals(p[0], v, StringComparison.OrdinalIgnoreCase)) return p[0];
                return "";
            }
            catch (Exception ex) { Fault.Note("NextLetters.Purpose", ex); return ""; }
        }

        public static void KeepPurpose(string purpose)
        {
            try { Db.SetSetting(PurposeKey, (purpose ?? "").Trim()); }
            catch (Exception ex) { Fault.Note("NextLetters.KeepPurpose", ex); }
        }
    }
}
