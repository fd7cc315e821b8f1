using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core {
    /// <summary>
    /// When the drawing in front of a seat switches to another, the findings a check made
    /// about the other open drawings are kept per check and drawing, under the project and
    /// change they were found for, and given back while that change still stands.
    /// </summary>
    public static class FrontRows {
        /// <summary>
        /// The drawing's key as <c>DrawingPath.Key</c> gives it, or the lower-cased path when
        /// that gives nothing.
        /// </summary>
        public static string KeyOf(string path) {
            if (string.IsNullOrEmpty(path))
                return "";
            try {
                // DrawingPath.Key is preferred; a lower-cased path is the fallback so a key is
                // always produced for a non-empty path.
                var key = DrawingPath.Key(path);
                if (!string.IsNullOrEmpty(key))
                    return key;
            } catch { }
            // Lower-casing here makes this fallback key differ from a Key result for the same file
            // in other ways, so mixing the two may not match.
            return path.ToLowerInvariant();
        }

        /// <summary>True when any of the finding's paths is the drawing's.</summary>
        public static bool Names(Problem r, string drawingKey) {
            if (r == null || string.IsNullOrEmpty(drawingKey))
                return false;
            foreach (var p in r.AllPaths())
                if (KeyOf(p) == drawingKey)
                    return true;
            return false;
        }

        /// <summary>Keeps the rows that name a drawing, under the <paramref name="project"/> and
        /// <paramref name="change"/> they were found for. A change of 0 forgets the drawing.</summary>
        public static void Keep(string check, string project, string drawingKey, long change, IEnumerable<Problem> rows) {
            // Rows are stored per check, then per drawing key, compared case-insensitively.
            if (string.IsNullOrEmpty(check) || string.IsNullOrEmpty(drawingKey))
                return;
            lock (_kept) {
                Dictionary<string, Kept> per;
                if (!_kept.TryGetValue(check, out per))
                    _kept[check] = per = new Dictionary<string, Kept>(StringComparer.OrdinalIgnoreCase);
                // 0: the change is no longer standing, so the drawing is not held at all.
                if (change == 0) {
                    per.Remove(drawingKey);
                    return;
                }
                // Replaces whatever was held for the drawing; rows not naming this drawing are not
                // stored.
                var kept = new Kept { Project = project ?? "", Change = change };
                if (rows != null)
                    foreach (var r in rows)
                        if (Names(r, drawingKey))
                            kept.Rows.Add(r);
                per[drawingKey] = kept;
            }
        }

        /// <summary>Rows kept for drawings other than the front one whose change still stands in
        /// <paramref name="open"/> and that the check's own run did not say. A kept drawing that is
        /// no longer open, belongs to another project or whose change moved on is forgotten.</summary>
        public static List<Problem> Behind(string check, string project, string frontKey,
                                           IDictionary<string, long> open, ICollection<string> said) {
            var outRows = new List<Problem>();
            if (string.IsNullOrEmpty(check))
                return outRows;
            lock (_kept) {
                Dictionary<string, Kept> per;
                if (!_kept.TryGetValue(check, out per))
                    return outRows;
                var go = new List<string>();
                foreach (var kv in per) {
                    // The front drawing is never given back from the store, since its own run
                    // reports it.
                    if (!string.IsNullOrEmpty(frontKey) && string.Equals(kv.Key, frontKey, StringComparison.OrdinalIgnoreCase))
                        continue;
                    long change;
                    // A kept drawing missing from open, or when open is null, is forgotten.
                    if (open == null || !open.TryGetValue(kv.Key, out change)) {
                        go.Add(kv.Key);
                        continue;
                    }
                    // Project mismatch, a change of 0, or a different change number all invalidate
                    // the held rows.
                    if (!string.Equals(kv.Value.Project, project ?? "", StringComparison.Ordinal)
                        || change == 0 || change != kv.Value.Change) {
                        go.Add(kv.Key);
                        continue;
                    }
                    // Drawings the run already reported are skipped but still held for later.
                    if (said != null && said.Contains(kv.Key))
                        continue;
                    outRows.AddRange(kv.Value.Rows);
                }
                // Removal is deferred until after the loop because the dictionary cannot change
                // while it is enumerated.
                foreach (var key in go)
                    per.Remove(key);
            }
            return outRows;
        }

        /// <summary>True when the finding names at least one drawing and every path it names is
        /// this drawing's.</summary>
        public static bool OnlyAbout(Problem r, string drawingKey) {
            if (r == null || string.IsNullOrEmpty(drawingKey))
                return false;
            var paths = r.AllPaths();
            if (paths.Count == 0)
                return false;
            foreach (var p in paths)
                if (KeyOf(p) != drawingKey)
                    return false;
            return true;
        }

        /// <summary>
        /// Behind, measured against the rows a run <paramref name="gave"/>: a kept drawing the given
        /// rows do not name comes back whole; for one they do name, the given rows only about it go
        /// to <paramref name="drop"/> and the kept rows only about it come back instead. Kept
        /// drawings that are no longer open, belong to another project or whose change moved on
        /// are forgotten.
        /// </summary>
        public static List<Problem> BehindInstead(string check, string project, string frontKey,
                                                  IDictionary<string, long> open, IEnumerable<Problem> gave, out List<Problem> drop) {
            drop = new List<Problem>();
            var sets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Copied first so the given rows can be walked twice, once for keys and once per kept
            // drawing.
            var give = gave == null ? new List<Problem>() : new List<Problem>(gave);
            foreach (var r in give)
                if (r != null)
                    foreach (var p in r.AllPaths()) {
                        var k = KeyOf(p);
                        if (k.Length > 0)
                            sets.Add(k);
                    }
            var held = new List<Problem>();
            if (string.IsNullOrEmpty(check))
                return held;
            lock (_kept) {
                Dictionary<string, Kept> per;
                if (!_kept.TryGetValue(check, out per))
                    return held;
                var go = new List<string>();
                foreach (var kv in per) {
                    if (!string.IsNullOrEmpty(frontKey) && string.Equals(kv.Key, frontKey, StringComparison.OrdinalIgnoreCase))
                        continue;
                    long change;
                    if (open == null || !open.TryGetValue(kv.Key, out change)) {
                        go.Add(kv.Key);
                        continue;
                    }
                    if (!string.Equals(kv.Value.Project, project ?? "", StringComparison.Ordinal)
                        || change == 0 || change != kv.Value.Change) {
                        go.Add(kv.Key);
                        continue;
                    }
                    // Drawings the run did not name come back whole, including rows that also name
                    // other drawings.
                    if (!sets.Contains(kv.Key)) {
                        held.AddRange(kv.Value.Rows);
                        continue;
                    }
                    // For a drawing the run did name, its rows only about that drawing are swapped
                    // for the kept ones; rows naming several drawings stay.
                    foreach (var r in give)
                        if (r != null && OnlyAbout(r, kv.Key))
                            drop.Add(r);
                    foreach (var r in kv.Value.Rows)
                        if (OnlyAbout(r, kv.Key))
                            held.Add(r);
                }
                foreach (var key in go)
                    per.Remove(key);
            }
            return held;
        }

        /// <summary>The rows each check holds for a drawing under this project and change, by check.</summary>
        public static Dictionary<string, List<Problem>> HeldAt(string project, string drawingKey, long change) {
            var byCheck = new Dictionary<string, List<Problem>>(StringComparer.Ordinal);
            // Change 0 means no standing change, matching Keep, which never stores under 0.
            if (string.IsNullOrEmpty(drawingKey) || change == 0)
                return byCheck;
            lock (_kept) {
                foreach (var kv in _kept) {
                    Kept kept;
                    if (kv.Value.TryGetValue(drawingKey, out kept) && kept != null && kept.Change == change
                        && string.Equals(kept.Project, project ?? "", StringComparison.Ordinal))
                        byCheck[kv.Key] = new List<Problem>(kept.Rows);
                }
            }
            return byCheck;
        }

        /// <summary>How many drawings are kept for a check.</summary>
        public static int KeptFor(string check) {
            lock (_kept) {
                Dictionary<string, Kept> per;
                return _kept.TryGetValue(check ?? "", out per) ? per.Count : 0;
            }
        }

        public static void Clear() {
            lock (_kept) {
                _kept.Clear();
            }
        }

        private static readonly Dictionary<string, Dictionary<string, Kept>> _kept
            = new Dictionary<string, Dictionary<string, Kept>>(StringComparer.Ordinal);

        private static readonly Dictionary<string, int> _lastComplete
            = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static int _lastTotal = -1;
        private static string _countProject = "";

        /// <summary>What a check holds for one drawing: the project and change it was found
        /// under, and its rows.</summary>
        private sealed class Kept {
            public string Project = "";
            public long Change;
            public List<Problem> Rows = new List<Problem>();
        }

        public static Dictionary<string, int> Count(string project, int total, Dictionary<string, int> per,
                                                    string frontKey, bool complete, out int? showTotal) {
            var shown = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (per != null)
                foreach (var kv in per)
                    shown[kv.Key] = kv.Value;
            lock (_lastComplete) {
                // A project switch wipes the remembered counts so one project's numbers never show
                // in another.
                if (!string.Equals(_countProject, project ?? "", StringComparison.Ordinal)) {
                    _countProject = project ?? "";
                    _lastComplete.Clear();
                    _lastTotal = -1;
                }
                var key = string.IsNullOrEmpty(frontKey) ? "" : KeyOf(frontKey);
                // Keys in per may be raw paths, so each is normalised with KeyOf to find the front
                // drawing's entry.
                string own = null;
                if (key.Length > 0)
                    foreach (var k in shown.Keys)
                        if (KeyOf(k) == key) { own = k; break; }
                // A complete count, or no front drawing, is taken as is and becomes the remembered
                // picture.
                if (complete || key.Length == 0) {
                    // A real count closes the episode, and REMEMBERS what it closed on: any
                    // other time this drawing comes to the front shows the same picture first.
                    if (key.Length > 0 && shown.ContainsKey(key))
                        _lastComplete[key] = shown[key];
                    else if (key.Length > 0)
                        _lastComplete[key] = own != null ? shown[own] : 0;
                    _lastTotal = total;
                    showTotal = total;
                    return shown;
                }
                // A visit: the drawing's own previous picture until the count closes, and
                // the last complete total.
                if (own != null)
                    shown.Remove(own);            // held by exclusion, not by number
                int last;
                // A remembered 0 adds no entry, so the drawing simply shows no count during the
                // visit.
                if (!string.IsNullOrEmpty(key) && _lastComplete.TryGetValue(key, out last) && last > 0)
                    shown[key] = last;             // what last closed on, when it was more than 0
                // Null until a complete count has been seen in this project.
                showTotal = _lastTotal >= 0 ? (int?)_lastTotal : null;
                return shown;
            }
        }

        /// <summary>True when nothing is waiting and the tags have been answered: only then is
        /// the count a whole picture.</summary>
        public static bool Whole(int waiting, bool tagsAnswered) {
            // Example: 0 waiting with tags unanswered is still not whole.
            return waiting == 0 && tagsAnswered;
        }

        /// <summary>Forgets the remembered counts of drawings that are no longer open.</summary>
        public static void PruneCounts(ICollection<string> openKeys) {
            lock (_lastComplete) {
                var go = new List<string>();
                foreach (var k in _lastComplete.Keys)
                    if (openKeys == null || !openKeys.Contains(k))
                        go.Add(k);
                foreach (var k in go)
                    _lastComplete.Remove(k);
            }
        }

        public static void ClearCounts() {
            lock (_lastComplete) {
                _lastComplete.Clear();
                _lastTotal = -1;
                _countProject = "";
            }
        }
    }
}
