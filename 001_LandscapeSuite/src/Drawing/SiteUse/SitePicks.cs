using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Drawing.SiteUse {
	// The outlines picked on the plan — the plot that every Site Figures area and the Site
	// Use targets measure against, and the buildings standing on it. They are kept in the
	// drawing, in the drawing's unit.
	//
	// A pick inside a block or an xref keeps no handle: the outline as read then is what is
	// measured from. A pick in the drawing itself keeps its handle and is read again from its
	// object; when that object is gone, the recorded outline is used.
	public static class SitePicks {
		public const string Dict = "LS_SITE";
		public const string Key = "PICKS";
		public const string KindPlot = "PLOT";
		public const string KindBuilding = "BLDG";

		public static List<SitePick> Read(Database db, Transaction tr, double sagitta = 0) {
			List<SitePick> list = new List<SitePick>();
			try {
				DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
				if (!named.Contains(Dict)) return list;
				DBDictionary d = tr.GetObject(named.GetAt(Dict), OpenMode.ForRead) as DBDictionary;
				if (d == null || !d.Contains(Key)) return list;
				Xrecord xr = tr.GetObject(d.GetAt(Key), OpenMode.ForRead) as Xrecord;
				if (xr == null || xr.Data == null) return list;
				SitePick cur = null; int step = 0;
				foreach (TypedValue tv in xr.Data) {
					// Each pick is its kind, then its handle, then its points, ended by the count;
					// a kind left unread reads as a plot.
					if (tv.TypeCode == 1 && step == 0) { cur = new SitePick { Kind = (tv.Value as string) ?? KindPlot }; list.Add(cur); step = 1; }
					else if (tv.TypeCode == 1 && step == 1 && cur != null) { cur.Handle = (tv.Value as string) ?? ""; step = 2; }
					else if (tv.TypeCode == 10 && cur != null) { Point3d p = (Point3d)tv.Value; cur.Loop.Add(new LayPt(p.X, p.Y)); }
					else if (tv.TypeCode == 90) step = 0;
				}
				// Picks are made live after the whole record is parsed, so one unreadable object
				// spoils no other pick.
				foreach (SitePick p in list) Live(db, tr, p, sagitta);
			}
			catch (Exception ex) {
				// An unreadable record reads as the picks gathered so far, and the failure is
				// reported once rather than passing as a clean zero.
				Fault.Note("SitePicks.Read — the drawing's plot and building picks could not be read", ex);
			}
			return list;
		}

		// A pick with a handle is read again from its object in the same transaction; what
		// cannot be found or read falls back on the recorded outline.
		static void Live(Database db, Transaction tr, SitePick p, double sagitta) {
			if (string.IsNullOrEmpty(p.Handle)) { p.Snapshot = true; return; }
			try {
				long h;
				if (!long.TryParse(p.Handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out h)) { p.Snapshot = true; return; }
				ObjectId id;
				// A handle naming no object, or an erased one, keeps the recorded outline and
				// marks it Gone.
				if (!db.TryGetObjectId(new Handle(h), out id) || id.IsErased) { p.Snapshot = true; p.Gone = true; return; }
				Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
				List<LayPt> got = SiteLoops.OfCurve(c, sagitta);
				// A live object read as fewer than three points is treated as gone, and the stored
				// outline is kept.
				if (got.Count >= 3) p.Loop = got;
				else { p.Snapshot = true; p.Gone = true; }
			}
			catch { p.Snapshot = true; p.Gone = true; }
		}

		public static void SetPlot(Database db, Transaction tr, string handle, IList<LayPt> loop) {
			// The plot is always first and there is only one: an older plot is dropped before the
			// new one goes in.
			List<SitePick> keep = Read(db, tr).Where(p => p.Kind != KindPlot).ToList();
			keep.Insert(0, new SitePick { Kind = KindPlot, Handle = handle ?? "", Loop = loop.ToList() });
			// Read, then write in the same transaction, so the picks already recorded are written
			// back with the new one.
			Write(db, tr, keep);
		}
		public static void AddBuilding(Database db, Transaction tr, string handle, IList<LayPt> loop) {
			List<SitePick> keep = Read(db, tr);
			keep.Add(new SitePick { Kind = KindBuilding, Handle = handle ?? "", Loop = loop.ToList() });
			Write(db, tr, keep);
		}
		public static void ClearBuildings(Database db, Transaction tr) => Write(db, tr, Read(db, tr).Where(p => p.Kind != KindBuilding).ToList());

		static void Write(Database db, Transaction tr, List<SitePick> picks) {
			DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
			DBDictionary d;
			if (named.Contains(Dict)) d = (DBDictionary)tr.GetObject(named.GetAt(Dict), OpenMode.ForWrite);
			else { named.UpgradeOpen(); d = new DBDictionary(); named.SetAt(Dict, d); tr.AddNewlyCreatedDBObject(d, true); }
			Xrecord xr;
			if (d.Contains(Key)) xr = (Xrecord)tr.GetObject(d.GetAt(Key), OpenMode.ForWrite);
			else { xr = new Xrecord(); d.SetAt(Key, xr); tr.AddNewlyCreatedDBObject(xr, true); }
			List<TypedValue> data = new List<TypedValue>();
			foreach (SitePick p in picks) {
				data.Add(new TypedValue((int)DxfCode.Text, p.Kind));
				data.Add(new TypedValue((int)DxfCode.Text, p.Handle ?? ""));
				foreach (LayPt q in p.Loop) data.Add(new TypedValue((int)DxfCode.XCoordinate, new Point3d(q.X, q.Y, 0)));
				data.Add(new TypedValue((int)DxfCode.Int32, p.Loop.Count));
			}
			// The whole record is rewritten every time; nothing is appended.
			xr.Data = new ResultBuffer(data.ToArray());
		}
	}

	public sealed class SitePick {
		public string Kind = SitePicks.KindPlot;
		public string Handle = "";
		public List<LayPt> Loop = new List<LayPt>();
		// The recorded outline is what is measured, not a live object; Gone says the named
		// object could not be found or read.
		public bool Snapshot;
		public bool Gone;
	}
}
