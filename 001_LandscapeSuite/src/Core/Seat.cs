using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Licence;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// This seat: one person at one PC. Its id is made from the PC's own machine id and the
    /// Windows user, so it is the same in every session on this PC for this person and differs
    /// for anyone else; its label is what others are shown ("user@machine"). It also remembers
    /// the projects it has lately written its claim on.
    /// </summary>
    public static class Seat
    {
        private static string _id;
        private static string _label;
        private static readonly Dictionary<string, DateTime> _seen = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>This seat's id: 16 hex characters.</summary>
        public static string Id
        {
            get
            {
                if (_id == null)
                {
                    string pc;
                    try { pc = PcParts.This.MachineGuid; } catch { pc = null; }
                    if (string.IsNullOrEmpty(pc)) pc = Environment.MachineName ?? "PC";
                    _id = PcParts.Sha(pc + "|" + User().ToLowerInvariant()).Substring(0, 16);
                }
                return _id;
            }
        }

        /// <summary>What others see of this seat: the Windows user and the machine name.</summary>
        public static string Label
        {
            get
            {
                if (_label == null)
                {
                    string m;
                    try { m = Environment.MachineName; } catch { m = null; }
                    _label = User() + "@" + (string.IsNullOrEmpty(m) ? "machine" : m);
                }
                return _label;
            }
        }

        static string User()
        {
            try
            {
                string u = Environment.UserName;
                return string.IsNullOrWhiteSpace(u) ? "user" : u.Trim();
            }
            catch { return "user"; }
        }

        /// <summary>Whether a seat id is this seat's.</summary>
        public static bool IsMe(string seatId)
        {
            return !string.IsNullOrEmpty(seatId) && string.Equals(seatId.Trim(), Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Notes that this seat has just written its claim on a project.</summary>
        public static void RecordSeen(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return;
            lock (_seen) _seen[projectId] = SeatClock.UtcNow;
        }

        /// <summary>Forgets what this seat noted, so the next read of a claim is taken fresh (the
        /// holder changed, or the project did).</summary>
        public static void ForgetSeen()
        {
            lock (_seen) _seen.Clear();
        }
    }
}
