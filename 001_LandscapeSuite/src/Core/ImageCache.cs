/*
 * Get resolves the name through Db.ResolvePicture, reads the file's timestamp and size, and looks
 * up the map under the lock. On a miss it decodes outside the lock, then stores the result, adds
 * its bytes and may evict. Peek does the same lookup but never decodes, returning null on a miss.
 * Clear empties the map and the byte count, then clears the picture cache in Db.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core {
    // decoded pictures shared by every view: a picture is decoded once per decode width and
    // handed out frozen, so a layout pass that asks for it again costs one dictionary lookup.
    // an entry is reused only while the file's timestamp and size are unchanged; the least
    // recently used entries go once the decoded bytes pass the budget.
    public static class ImageCache {
        /// <summary>
        /// 384 MiB (402,653,184 bytes); an eviction pass trims down to 75% of it, which is 288 MiB.
        /// </summary>
        const long MaxBytes = 384L << 20;
        const double EvictTo = 0.75;
        static readonly Dictionary<string, Entry> _map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        static readonly object _lock = new object();
        /// <summary>
        /// Grows by one on each hit or store, so an entry with a smaller Used value was touched
        /// longer ago.
        /// </summary>
        static long _tick;
        static long _bytes;
        public static ImageSource Get(string path, int decodeWidth) {
            if (string.IsNullOrEmpty(path)) return null;
            path = Db.ResolvePicture(path);
            long stamp, size;
            string key;
            try {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                stamp = info.LastWriteTimeUtc.Ticks;
                size = info.Length;
            } catch { return null; }
            // The width is part of the key, so one file decoded at widths 200 and 400 makes two
            // entries.
            key = decodeWidth + "|" + path;
            lock (_lock) {
                Entry e;
                if (_map.TryGetValue(key, out e) && e.Stamp == stamp && e.Size == size) {
                    e.Used = ++_tick;
                    return e.Img;
                }
            }
            // Decoding runs outside the lock, so two threads may decode the same key at once; the
            // later store replaces the earlier one.
            BitmapImage img = null;
            try {
                Perf.CountDecode();
                img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit, and IgnoreImageCache stops WPF from
                // handing back an older decode of the same URI.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.UriSource = new Uri(path);
                if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
                img.EndInit();
                img.Freeze();
            } catch { return null; }
            long px;
            // Bytes are estimated at four per pixel, so 1600×1200 counts as 7,680,000; if the size
            // can't be read, 256 KiB is assumed.
            try { px = (long)img.PixelWidth * img.PixelHeight * 4L; } catch { px = 1L << 18; }
            lock (_lock) {
                Entry old;
                // Subtract the replaced entry's bytes first so the total counts each key only
                // once.
                if (_map.TryGetValue(key, out old)) _bytes -= old.Bytes;
                _map[key] = new Entry { Img = img, Stamp = stamp, Size = size, Used = ++_tick, Bytes = px };
                _bytes += px;
                if (_bytes > MaxBytes) Evict();
            }
            return img;
        }
        public static ImageSource Peek(string path, int decodeWidth) {
            if (string.IsNullOrEmpty(path)) return null;
            path = Db.ResolvePicture(path);
            long stamp, size;
            try {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                stamp = info.LastWriteTimeUtc.Ticks;
                size = info.Length;
            } catch { return null; }
            var key = decodeWidth + "|" + path;
            lock (_lock) {
                Entry e;
                if (_map.TryGetValue(key, out e) && e.Stamp == stamp && e.Size == size) {
                    e.Used = ++_tick;
                    return e.Img;
                }
            }
            return null;
        }
        static void Evict() {
            // The map is copied before removing entries, then sorted oldest first; the entry just
            // stored has the newest tick, so it goes last.
            var all = new List<KeyValuePair<string, Entry>>(_map);
            all.Sort(delegate(KeyValuePair<string, Entry> a, KeyValuePair<string, Entry> b) {
                return a.Value.Used.CompareTo(b.Value.Used);
            });
            long target = (long)(MaxBytes * EvictTo), before = _bytes;
            int n = 0;
            for (int i = 0; i < all.Count && _bytes > target; i++) {
                _map.Remove(all[i].Key);
                _bytes -= all[i].Value.Bytes;
                n++;
            }
            try {
                Drawing.HatchTagLog.Line("ImageCache › evicted " + n + " of " + all.Count + " image(s) · " + (before >> 20) + " MB → " + (_bytes >> 20) + " MB (budget " + (MaxBytes >> 20) + " MB)");
            } catch { }
        }
        public static void Clear() {
            lock (_lock) { _map.Clear(); _bytes = 0; }
            Db.ClearPictureCache();
        }
        class Entry {
            public BitmapImage Img;
            public long Stamp, Size, Used, Bytes;
        }
    }
}
