/*
 * Keeps this PC's signed licence, the server's block state and a last-seen clock, and decides
 * whether the program may run. Start loads the token file, the state file and a registry value
 * into static fields. It then starts a timer that checks in with the server every hour. LogIn,
 * MoveHere and CheckIn pass server answers to Take, which verifies the returned token before
 * adopting it. The licence fields are read and changed under Lock, and Forget and Save expect
 * their caller to hold it. State compares the clock with the last-seen time, so setting the clock
 * back is reported instead of stretching the licence.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace LandscapeSuite.Core.Licence
{
    static class Licence
    {
        static readonly object     Lock = new object();
        /// <summary>
        /// State reports ClockWrong when the clock is more than ten minutes behind the later of the
        /// licence's issue time and the last-seen time.
        /// </summary>
        static readonly TimeSpan   ClockSlack = TimeSpan.FromMinutes(10);

        static string    _token;            
        static LicencePayload _p;
        /// <summary>
        /// _seen is the latest UTC time observed. Save writes it both to the state file and to the
        /// registry, and Load takes whichever copy is later, so this time only moves forward.
        /// </summary>
        static DateTime  _seen;             
        static DateTime  _checkedIn;        
        /// <summary>
        /// Holds "ended", "unlinked", "disabled" or null, as set from a failed check-in. A non-null
        /// value overrides the dates inside the token.
        /// </summary>
        static string    _blocked;          
        static Timer     _timer;
        /// <summary>
        /// Set to 1 while a timer check-in runs, so that overlapping ticks skip.
        /// </summary>
        static int       _checking;         
        const string     SeenKey = @"Software\Torviren"; 

        /// <summary>
        /// The first timer check-in runs 20 seconds after Start, and then one runs every Every.
        /// </summary>
        public static readonly TimeSpan Every = TimeSpan.FromHours(1); 

        public static string Folder    { get { return Path.Combine(ThisPc.Root, "Licence"); } }
        static string TokenPath        { get { return Path.Combine(Folder, "torviren.lic"); } }
        static string StatePath        { get { return Path.Combine(Folder, "state.txt"); } }

        public static LicencePayload Payload    { get { lock (Lock) return _p; } }
        public static DateTime LastCheckIn      { get { lock (Lock) return _checkedIn; } }
        public static string Token              { get { lock (Lock) return _token; } }

        public static void Start()
        {
            Load();
            // Start can be called again to reload from disk, but only one timer is ever created.
            if (_timer != null) return;
            _timer = new Timer(delegate { CheckInQuietly(); }, null, TimeSpan.FromSeconds(20), Every);
        }

        public static LicenceState State()
        {
            return State(DateTime.UtcNow);
        }

        public static LicenceState State(DateTime now)
        {
            lock (Lock)
            {
                if (_p == null) return LicenceState.NoLicence;
                // A payload issued for a different PC code counts as no licence at all.
                if (!string.Equals(_p.Pc, PcParts.This.Code, StringComparison.Ordinal)) return LicenceState.NoLicence;

                var latest = _p.IssuedAt > _seen ? _p.IssuedAt : _seen;
                // Example: with _seen at 12:00 and IssuedAt earlier, a clock reading 11:45 gives
                // ClockWrong, but 11:55 passes because it is within the slack.
                if (now < latest - ClockSlack) return LicenceState.ClockWrong;
                // _seen advances in memory only and is persisted by the next Save.
                if (now > _seen) _seen = now;   

                if (_blocked == "unlinked") return LicenceState.Unlinked;
                if (_blocked == "disabled") return LicenceState.Disabled;
                if (_blocked == "ended")    return LicenceState.Ended;

                // Block states are checked before the token's own dates, and both are checked
                // before an update requirement, so the most serious reason is the one reported.
                if (now >= _p.EndsAt)        return LicenceState.Ended;
                if (now >= _p.OfflineUntil)  return LicenceState.OfflineTooLong;

                if (Updater.Required)        return LicenceState.UpdateNeeded;

                return LicenceState.Ok;
            }
        }

        public static ApiAnswer LogIn(string email, string password)
        {
            // LogIn and MoveHere change local state only through Take, which ignores unsuccessful
            // answers.
            var a = LicenceApi.LogIn(email, password, PcParts.This);
            Take(a);
            return a;
        }

        public static ApiAnswer MoveHere(string email, string password)
        {
            var a = LicenceApi.MoveHere(email, password, PcParts.This);
            Take(a);
            return a;
        }

        public static ApiAnswer CheckIn()
        {
            string token;
            lock (Lock) token = _token;
            // This answer is built locally, without contacting the server.
            if (token == null) return new ApiAnswer { Status = 401, Code = "no-licence" };

            var a = LicenceApi.CheckIn(token, PcParts.This);
            if (a.Ok) { Take(a); return a; }
            // A network failure leaves every field untouched, including _checkedIn, so offline
            // time keeps counting toward the token's OfflineUntil.
            if (a.Unreached) return a;       

            lock (Lock)
            {
                // "bad-licence" and "pc-mismatch" drop the token, so the Save below deletes the
                // token file. Unknown codes leave the licence as it is, but the attempt time is
                // still recorded.
                switch (a.Code)
                {
                    case "no-subscription":   _blocked = "ended";      break;
                    case "unlinked":          _blocked = "unlinked";   break;
                    case "account-disabled":  _blocked = "disabled";   break;
                    case "bad-licence":
                    case "pc-mismatch":       Forget();                break;
                    default:                                           break;
                }
                _checkedIn = DateTime.UtcNow;
                Save();
            }
            return a;
        }

        public static ApiAnswer AskSubscription(string email, string password)
        {
            string token;
            lock (Lock) token = _token;
            // The stored token is sent only when no email is given. With an email, the credentials
            // are sent instead.
            return LicenceApi.AskSubscription(email == null ? token : null, email, password);
        }

        internal static void UseForTest(LicencePayload p, DateTime checkedIn)
        {
            // Installs a payload with no token. _seen is left as it is, so the clock check still
            // applies.
            lock (Lock) { _p = p; _token = null; _blocked = null; _checkedIn = checkedIn; }
        }

        public static void LogOut()
        {
            lock (Lock) { Forget(); Save(); }
        }


        static void CheckInQuietly()
        {
            // Exchange returns the previous value, so a tick that arrives while a check-in is
            // still running returns at once.
            if (Interlocked.Exchange(ref _checking, 1) == 1) return;
            try
            {
                if (Token != null) CheckIn();   
                else lock (Lock) Save();         
            }
            catch (Exception ex) { Fault.Note("Licence — the hourly check-in", ex); }
            finally { Interlocked.Exchange(ref _checking, 0); }
        }

        static void Take(ApiAnswer a)
        {
            // Only a 2xx answer carrying a "licence" field is used. A token that fails
            // verification is logged, and the current licence is kept.
            if (!a.Ok || a.Body == null || a.Body["licence"] == null) return;

            var text = a.Body["licence"].AsString;
            var read = LicenceToken.Read(text);
            if (read == null)
            {
                Fault.Note("Licence — the server's file did not verify", new InvalidDataException(a.Message ?? ""));
                return;
            }

            lock (Lock)
            {
                _token = text;
                _p = read;
                // A freshly issued token clears any earlier block.
                _blocked   = null;
                _checkedIn = DateTime.UtcNow;
                if (_checkedIn > _seen) _seen = _checkedIn;
                Save();
            }

            var u = a.Body["update"];
            // The update part goes to Updater on the thread pool, after Lock has been released.
            if (u != null) System.Threading.Tasks.Task.Run(delegate { Updater.Take(u); }); 
        }

        /// <summary>
        /// Callers must hold Lock, as CheckIn and LogOut do.
        /// </summary>
        static void Forget() { _token = null; _p = null; _blocked = null; }


        static void Load()
        {
            lock (Lock)
            {
                try
                {
                    if (File.Exists(TokenPath))
                    {
                        _token = File.ReadAllText(TokenPath).Trim();
                        _p = LicenceToken.Read(_token);
                        // A token that no longer verifies is dropped in memory, and the next Save
                        // deletes its file.
                        if (_p == null) _token = null;
                    }
                    if (File.Exists(StatePath))
                    {
                        var s = File.ReadAllText(StatePath).Split('|');
                        // The state file format is "seenTicks|checkedInTicks|blocked". A file with
                        // fewer than three fields is ignored, and an empty third field means not
                        // blocked.
                        if (s.Length >= 3) { _seen = Ticks(s[0]); _checkedIn = Ticks(s[1]); _blocked = s[2].Length == 0 ? null : s[2]; }
                    }
                }
                catch (Exception ex) { Fault.Note("Licence — reading the licence folder", ex); }

                var rSeen = SeenInRegistry();
                // The registry copy wins when it is later, so deleting the licence folder does not
                // reset the clock guard.
                if (rSeen > _seen) _seen = rSeen;
            }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // With no token, any existing token file is removed, so the disk matches memory.
                if (_token != null) File.WriteAllText(TokenPath, _token);
                else if (File.Exists(TokenPath)) File.Delete(TokenPath);

                // Every save also moves the last-seen time forward to now.
                if (DateTime.UtcNow > _seen) _seen = DateTime.UtcNow;
                File.WriteAllText(StatePath, _seen.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + _checkedIn.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + _blocked);

                // The same last-seen value is mirrored under the current user's registry key,
                // where Load reads it back.
                using (var k = Registry.CurrentUser.CreateSubKey(SeenKey))
                    if (k != null) k.SetValue("Seen", _seen.Ticks.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Fault.Note("Licence — writing the licence folder", ex); }
        }

        static DateTime SeenInRegistry()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(SeenKey))
                    return k == null ? DateTime.MinValue : Ticks(k.GetValue("Seen") as string);
            }
            catch (Exception) { return DateTime.MinValue; }
        }

        static DateTime Ticks(string s)
        {
            long n;
            // Values such as "", "0", a negative number or non-numeric text all return MinValue
            // instead of throwing.
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 && n < DateTime.MaxValue.Ticks)
                return new DateTime(n, DateTimeKind.Utc);
            return DateTime.MinValue;
        }
    }
}
