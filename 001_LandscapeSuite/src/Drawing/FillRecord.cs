/*
 * Keeps each fill as one xrecord in a named dictionary under the drawing's named-objects
 * dictionary, and reads it back. Write flattens the fill in a fixed order: the key=value words,
 * then each loop as an Int16 marker followed by its points, then the plant ids as soft pointers.
 * Read walks that buffer in the same order and adds each point to the loop opened by the most
 * recent marker. Holding, All and Remove look up the same dictionary, and every method needs the
 * caller's open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// A fill — its boundary's pieces and the rule it placed them by —
    /// as an xrecord under the drawing's named-objects dictionary.
    /// Keyed by name; the plants it placed travel as soft pointers (330).
    /// Pure DB I/O; no window or timer.
    /// </summary>
    internal sealed class FillRecord
    {
        /// <summary>
        /// Key of the dictionary under the named-objects dictionary; each static lookup below opens
        /// it by this name.
        /// </summary>
        public const string Dict = "LS_FILLS";

        public string Name;
        /// <summary>
        /// Read splits each text entry at its first '=', so a key holding '=' comes back cut short
        /// at that sign, while a value may hold any number of them.
        /// </summary>
        public readonly Dictionary<string, string> Words = new Dictionary<string, string>(StringComparer.Ordinal);

        public readonly List<List<LayPt>> Outers = new List<List<LayPt>>();
        public readonly List<List<LayPt>> Islands = new List<List<LayPt>>();
        public readonly List<ObjectId> Plants = new List<ObjectId>();

        public string this[string key]
        {
            // A missing key reads as null. The setter stores null as "", so a key set to null
            // reads back as an empty string.
            get { string v; return Words.TryGetValue(key, out v) ? v : null; }
            set { Words[key] = value ?? ""; }
        }

        /// <summary>
        /// Number-to-text under the invariant culture — the record's
        /// numbers are written and read on any machine.
        /// </summary>
        public static string Num(double d)
        {
            // Keeps up to six decimals and drops trailing zeros: 2.5 gives "2.5", 3.0 gives "3",
            // and 0.12345678 rounds to "0.123457".
            return d.ToString("0.######", CultureInfo.InvariantCulture);
        }

        public void Write(Database db, Transaction tr)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary dict;
            if (nod.Contains(Dict))
            {
                dict = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
            }
            else
            {
                // The named-objects dictionary was opened for read, so it must be upgraded before
                // the new dictionary can be set into it.
                nod.UpgradeOpen();
                dict = new DBDictionary();
                nod.SetAt(Dict, dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }

            // The order matters. A point is kept only when a loop marker has come before it, so
            // each loop's points must directly follow its own marker.
            var rb = new ResultBuffer();
            foreach (var kv in Words)
            {
                rb.Add(new TypedValue((int)DxfCode.Text, kv.Key + "=" + kv.Value));
            }
            foreach (var l in Outers)
            {
                Loop(rb, 1, l);
            }
            foreach (var l in Islands)
            {
                Loop(rb, 2, l);
            }
            foreach (var pid in Plants)
            {
                // Null ids are left out, so a record read back never lists a null plant.
                if (!pid.IsNull)
                {
                    rb.Add(new TypedValue((int)DxfCode.SoftPointerId, pid));
                }
            }

            var xr = new Xrecord { Data = rb };
            if (string.IsNullOrEmpty(Name))
            {
                // A nameless fill gets "F" plus the first 12 hex digits of a new GUID, in upper
                // case. The name stays on this object, so a later Write of the same object
                // replaces the same entry.
                Name = "F" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            }
            // SetAt under a name already in the dictionary puts the new xrecord in that entry's
            // place.
            dict.SetAt(Name, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        private static void Loop(ResultBuffer rb, short kind, List<LayPt> l)
        {
            // Kind 1 marks an outer loop and kind 2 an island. Each point is written as a 3D point
            // with z set to 0, so only X and Y are kept.
            rb.Add(new TypedValue((int)DxfCode.Int16, kind));
            foreach (var p in l)
            {
                rb.Add(new TypedValue((int)DxfCode.XCoordinate, new Point3d(p.X, p.Y, 0)));
            }
        }

        public static FillRecord Read(string name, Xrecord x)
        {
            var r = new FillRecord { Name = name };
            // With no xrecord or no data, the result holds only the name, with empty words, loops
            // and plants.
            if (x == null || x.Data == null)
            {
                return r;
            }
            List<LayPt> loop = null;
            ResultBufferEnumerator e = x.Data.GetEnumerator();
            while (e.MoveNext())
            {
                TypedValue tv = e.Current;
                switch (tv.TypeCode)
                {
                    case (int)DxfCode.Text:
                    {
                        var s = tv.Value as string ?? "";
                        int q = s.IndexOf('=');
                        // q > 0 skips text that has no '=' or that starts with it, so an entry
                        // with an empty key is dropped.
                        if (q > 0)
                        {
                            r.Words[s.Substring(0, q)] = s.Substring(q + 1);
                        }
                        break;
                    }
                    case (int)DxfCode.Int16:
                        loop = new List<LayPt>();
                        // Any marker value other than 2 counts as an outer loop.
                        if (Convert.ToInt32(tv.Value) == 2)
                        {
                            r.Islands.Add(loop);
                        }
                        else
                        {
                            r.Outers.Add(loop);
                        }
                        break;
                    case (int)DxfCode.XCoordinate:
                        // Points that come before any marker have no loop and are dropped.
                        if (loop != null)
                        {
                            var p = (Point3d)tv.Value;
                            loop.Add(new LayPt(p.X, p.Y));
                        }
                        break;
                    case (int)DxfCode.SoftPointerId:
                        r.Plants.Add((ObjectId)tv.Value);
                        break;
                }
            }
            return r;
        }

        /// <summary>
        /// The first fill record whose plant list holds this plant
        /// (the records are scanned, nothing is stored per plant).
        /// </summary>
        public static FillRecord Holding(Database db, Transaction tr, ObjectId plant)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(Dict))
            {
                return null;
            }
            var dict = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForRead);
            foreach (DBDictionaryEntry e in dict)
            {
                var x = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                if (x == null || x.Data == null)
                {
                    continue;
                }
                // Only the soft pointers are scanned here. A record is parsed in full only once it
                // matches, and the first match in dictionary order wins.
                var hit = false;
                ResultBufferEnumerator it = x.Data.GetEnumerator();
                while (it.MoveNext())
                {
                    TypedValue tv = it.Current;
                    if (tv.TypeCode == (int)DxfCode.SoftPointerId && (ObjectId)tv.Value == plant)
                    {
                        hit = true;
                        break;
                    }
                }
                if (hit)
                {
                    return Read(e.Key, x);
                }
            }
            return null;
        }

        /// <summary>
        /// Every record in the dictionary (empty where there is none),
        /// keyed by its name.
        /// </summary>
        public static List<FillRecord> All(Database db, Transaction tr)
        {
            var list = new List<FillRecord>();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(Dict))
            {
                return list;
            }
            var dict = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForRead);
            foreach (DBDictionaryEntry e in dict)
            {
                var x = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                // Entries that are not xrecords are skipped rather than failing the list.
                if (x != null)
                {
                    list.Add(Read(e.Key, x));
                }
            }
            return list;
        }

        /// <summary>
        /// Erase a record (no-op where it is not there).
        /// </summary>
        public static void Remove(Database db, Transaction tr, string name)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(Dict))
            {
                return;
            }
            var dict = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
            if (!dict.Contains(name))
            {
                return;
            }
            ObjectId id = dict.GetAt(name);
            // The entry leaves the dictionary first. If the erase that follows throws, the
            // exception is swallowed, so the name is gone either way.
            dict.Remove(name);
            try
            {
                tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
            catch
            {
            }
        }

        public FillArea Area()
        {
            var a = new FillArea();
            // AddRange copies references to the same inner point lists, so the FillArea and this
            // record share them, and a change made through one shows in the other.
            a.Outers.AddRange(Outers);
            a.Islands.AddRange(Islands);
            return a;
        }
    }
}
