using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // Many Seats: whether this seat works bound to the shared project. The
    // control is a per-machine key in the settings, so one office can run some
    // seats bound and others on their own file.
    public static class ManySeats
    {
        // The setting name for THIS machine, e.g. "seat_many.DESK-01".
        public static string Key
        {
            get
            {
                string m;
                // MachineName can throw when the name cannot be read; the fallback keeps Key
                // usable, so all such machines then share "seat_many.seat".
                try { m = System.Environment.MachineName ?? "seat"; }
                catch { m = "seat"; }
                return "seat_many." + m;
            }
        }

        // Reads the Key back. A seat that has never answered the question reads
        // Off, so only a machine that was actually bound ever reads On.
        public static bool On
        {
            get
            {
                // Only the exact string "1" reads On; "0", a missing value or a read that throws
                // all read Off.
                try { return System.String.Equals(Db.GetSetting(Key), "1", System.StringComparison.Ordinal); }
                catch { return false; }
            }
        }

        public static void Set(bool on) => Db.SetSetting(Key, on ? "1" : "0");
    }
}
