using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>The drawing's own record of a set-out: the <c>LS_SETOUT</c> dictionary keeps the drawing's
    /// <b>high-water</b> number — the last <c>SP:n</c> issued — and its shows. It lives in the drawing
    /// so it travels with it.
    /// A setting-out point also carries its own number and where it was set out from as XData on the entity
    /// (<c>LS_PLANT</c>, or <c>LS_SETOUT</c>), so it travels with the point whatever block holds it.</summary>
    public static class SetOutStore
    {
        public const string Dict = "LS_SETOUT";
        public const string HighKey = "SPHW";
        public const string ShowsKey = "SHOWS";

        private static string ReadText(Database db, Transaction tr, string key)
        {
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(Dict)) return null;
                var d = tr.GetObject(nod.GetAt(Dict), OpenMode.ForRead) as DBDictionary;
                if (d == null || !d.Contains(key)) return null;
                var x = tr.GetObject(d.GetAt(key), OpenMode.ForRead) as Xrecord;
                if (x == null || x.Data == null) return null;
                // Only the first string in the record counts; any other values in it are passed
                // over.
                foreach (var v in x.Data)
                    if (v.Value is string s) return s;
            }
            catch (Exception ex) { Fault.Note("SetOutStore — " + key + " could not be read", ex); }
            return null;
        }

        private static void WriteText(Database db, Transaction tr, string key, string value)
        {
            // The named-objects dictionary opens for read and is upgraded only when LS_SETOUT must
            // be created, so a drawing that already has it never opens the root for write.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary d;
            if (nod.Contains(Dict)) d = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
            else
            {
                nod.UpgradeOpen();
                d = new DBDictionary();
                nod.SetAt(Dict, d);
                tr.AddNewlyCreatedDBObject(d, true);
            }
            Xrecord x;
            if (d.Contains(key)) x = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForWrite);
            else
            {
                x = new Xrecord();
                d.SetAt(key, x);
                tr.AddNewlyCreatedDBObject(x, true);
            }
            // Each write replaces the whole record with a single text value; a null value is
            // stored as an empty string, which HighWater reads back as 0 and which goes to
            // Shows.Parse as it stands.
            x.Data = new ResultBuffer(new TypedValue(1, value ?? ""));
        }

        /// <summary>The drawing's high-water mark — the last <c>SP:n</c> it issued, <c>0</c> if none yet.</summary>
        public static int HighWater(Database db, Transaction tr)
        {
            var t = ReadText(db, tr, HighKey);
            int n;
            // Text that is missing, not an integer, zero or negative all read as 0, so the next
            // number issued starts again from 1.
            return int.TryParse(t ?? "", NumberStyles.Integer, Inv, out n) && n > 0 ? n : 0;
        }

        /// <summary>Record the drawing's high-water mark (never below zero).</summary>
        public static void SetHighWater(Database db, Transaction tr, int n)
            => WriteText(db, tr, HighKey, Math.Max(0, n).ToString(Inv));

        /// <summary>The drawing's shows of a set-out.</summary>
        public static SetOutShows ShowsOf(Database db, Transaction tr)
            => Shows.Parse(ReadText(db, tr, ShowsKey));

        /// <summary>Record the drawing's shows.</summary>
        public static void SetShows(Database db, Transaction tr, SetOutShows s)
            => WriteText(db, tr, ShowsKey, Shows.Encode(s));

        // ---- a setting-out point's own mark — its number and its origin are written ON the entity
        // as application XData, so they travel with the point whatever block holds it. ----

        /// <summary>The strings stamped on <paramref name="o"/> under an application — empty if none.</summary>
        internal static List<string> Words(DBObject o, string app)
        {
            var ws = new List<string>();
            if (o == null) return ws;
            try
            {
                using (var rb = o.GetXDataForApplication(app))
                {
                    if (rb == null) return ws;
                    foreach (var tv in rb)
                        if (tv.TypeCode == 1000) ws.Add(tv.Value as string ?? "");
                }
            }
            catch { }
            return ws;
        }

        /// <summary>
        /// Unlike Words, a null object is not checked here; the exception it raises is caught and
        /// reported as false.
        /// </summary>
        internal static bool Has(DBObject o, string app)
        {
            try { using (var rb = o.GetXDataForApplication(app)) return rb != null; } catch { return false; }
        }

        /// <summary>Set the strings on <paramref name="o"/> under an application — registering the
        /// app if it is new, writing the thing through the guard.</summary>
        internal static bool SetWords(Database db, Transaction tr, DBObject o, string app,
            IList<string> words, string what)
        {
            // The app must be registered in the RegApp table before XData naming it can be set on
            // an entity.
            EnsureApp(db, tr, app);
            // The 1001 app name must lead the buffer; the words follow as 1000 strings in the
            // order given.
            var rb = new ResultBuffer(new TypedValue(1001, app));
            foreach (var w in words) rb.Add(new TypedValue(1000, w ?? ""));
            return XDataGuard.Set(o, rb, what);
        }

        internal static void EnsureApp(Database db, Transaction tr, string app)
        {
            var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(app)) return;
            t.UpgradeOpen();
            var r = new RegAppTableRecord { Name = app };
            t.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        // ---- access for the wizard's listing and its taking away ----

        internal static int NumberOf(DBObject o)
        {
            // LS_PLANT is read first; LS_SETOUT is read only when it gives no positive number.
            var n = SpWords.ReadNumber(Words(o, "LS_PLANT"));
            if (n > 0) return n;
            return SpWords.ReadNumber(Words(o, "LS_SETOUT"));
        }

        internal static bool SetNumber(Database db, Transaction tr, DBObject o, int n)
        {
            if (!o.IsWriteEnabled) o.UpgradeOpen();
            // The number is written beside the words already under LS_PLANT when the point has
            // them, so a plant keeps its plant XData in one place; otherwise it goes under
            // LS_SETOUT.
            if (Has(o, "LS_PLANT"))
                return SetWords(db, tr, o, "LS_PLANT", SpWords.WithNumber(Words(o, "LS_PLANT"), n), "a setting-out number (SP:)");
            return SetWords(db, tr, o, "LS_SETOUT", SpWords.WithNumber(Words(o, "LS_SETOUT"), n), "a setting-out number (SP:)");
        }

        /// <summary>What this setting-out point was set out FROM (SO:), so the row traces back.
        /// <c>null</c> if none.</summary>
        internal static string FromOf(DBObject o)
            => SpWords.ReadFrom(Words(o, "LS_PLANT")) ?? SpWords.ReadFrom(Words(o, "LS_SETOUT"));

        /// <summary>Stamp the origin source on the point.</summary>
        internal static bool SetFrom(Database db, Transaction tr, DBObject o, string from)
        {
            if (!o.IsWriteEnabled) o.UpgradeOpen();
            if (Has(o, "LS_PLANT"))
                return SetWords(db, tr, o, "LS_PLANT", SpWords.WithFrom(Words(o, "LS_PLANT"), from), "what it was set out from (SO:)");
            return SetWords(db, tr, o, "LS_SETOUT", SpWords.WithFrom(Words(o, "LS_SETOUT"), from), "what it was set out from (SO:)");
        }

        /// <summary>Take a setting-out point out of the set-out — strip its SP number from whichever app
        /// carries it. Returns whether anything changed.</summary>
        internal static bool TakeOut(Database db, Transaction tr, DBObject o)
        {
            var changed = false;
            // Dict is LS_SETOUT, so both apps that can carry an SP number are checked, and a point
            // marked under both loses it from both.
            foreach (var app in new[] { "LS_PLANT", Dict })
            {
                if (!Has(o, app)) continue;
                var ws = Words(o, app);
                if (!SpTakeOut.Carries(ws)) continue;
                // The object is opened for write only when a number is actually there to strip, so
                // unmarked points stay read-only.
                if (!o.IsWriteEnabled) o.UpgradeOpen();
                var left = SpTakeOut.Without(ws);
                // Changed reports true if either app's write succeeds, even when the other fails.
                if (SetWords(db, tr, o, app, left, "a setting-out number taken out"))
                    changed = true;
            }
            return changed;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
