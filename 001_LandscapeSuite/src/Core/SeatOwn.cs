using System;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Project settings a seat keeps for itself while many seats share the job — kept under
    /// this machine's name and the project's id, falling back to the project's own.
    /// </summary>
    public static class SeatOwn
    {
        /// <summary>
        /// Example key: "seat_own.PC7.P12.pj_scale"; it is kept apart per machine and per project.
        /// </summary>
        static string Key(string pid, string pjKey)
        {
            string mach;
            try { mach = Environment.MachineName ?? "seat"; } catch { mach = "seat"; }
            return "seat_own." + mach + "." + pid + "." + pjKey;
        }

        static string Pid()
        {
            try
            {
                var p = LandscapeSuite.Data.Db.GetCurrentProject();
                return p == null ? null : p.Id;
            }
            catch { return null; }
        }

        public static string Get(string pjKey)
        {
            var pid = ManySeats.On ? Pid() : null;
            // With many seats off, or no project, the plain project setting is used directly.
            if (pid == null) return LandscapeSuite.Data.Db.GetSetting(pjKey);
            var own = LandscapeSuite.Data.Db.GetSetting(Key(pid, pjKey));
            // Any non-null value, an empty one included, hides the project's own setting.
            if (own != null) return own;
            try { return LandscapeSuite.Data.Db.GetSetting(pjKey); } catch { return null; }
        }

        public static void Set(string pjKey, string value)
        {
            var pid = ManySeats.On ? Pid() : null;
            if (pid == null) { LandscapeSuite.Data.Db.SetSetting(pjKey, value); return; }
            // Null is stored as "", and that empty value then hides the project setting in Get.
            LandscapeSuite.Data.Db.SetSetting(Key(pid, pjKey), value ?? "");
        }
    }
}
