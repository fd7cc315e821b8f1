/*
 * Lets the user pick the plot outline and the building outlines on it, and stores them through
 * SitePicks. Each command needs an active document and a DrawingLock pass, then calls PickClosed,
 * which prompts again until a closed curve is picked, the prompt is cancelled or the keyword is
 * chosen. The pick becomes a point loop through SiteLoops.OfCurve, the store runs through
 * CommandBridge.RunInDocument, and its result picks the message shown. Area gives that message the
 * loop's size in the user's area unit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Drawing.SiteUse {
	public static class SitePickCommand {
		public const string Boundary = "LSSITEBOUNDARY";
		public const string Building = "LSSITEBUILDING";

		/// <summary>
		/// A failed message is swallowed, so it can never end a command halfway.
		/// </summary>
		static void Say(Editor ed, string s) {
			try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + s); } catch { }
		}

		public static void TypedBoundary() {
			Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			if (doc == null) return;
			if (DrawingLock.Refuse(Boundary)) return;
			Editor ed = doc.Editor;
			string handle; List<LayPt> loop;
			if (!PickClosed(ed, doc.Database, "\nSelect the Site Boundary, the plot's closed outline: ", null, out handle, out loop)) return;
			bool kept = CommandBridge.RunInDocument((d, tr) => SitePicks.SetPlot(d.Database, tr, handle, loop));
			// An empty handle marks a nested pick, stored as a fixed outline, so the message warns
			// that it is not read again.
			Say(ed, kept ? "Site Boundary kept: " + Area(doc.Database, loop) + (handle.Length == 0 ? ", from the xref as it is now (it is not read again if the architect moves it)" : "") + ". Site Figures and the Site Use targets measure against it. One Ctrl+Z takes it back."
				: "the Site Boundary was not kept (the line above says why).");
		}

		public static void TypedBuilding() {
			Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			if (doc == null) return;
			if (DrawingLock.Refuse(Building)) return;
			Editor ed = doc.Editor;
			string handle; List<LayPt> loop; bool clear;
			if (!PickClosed(ed, doc.Database, "\nSelect a building outline, or [Clear]: ", "Clear", out handle, out loop, out clear)) return;
			if (clear) {
				bool cleared = CommandBridge.RunInDocument((d, tr) => SitePicks.ClearBuildings(d.Database, tr));
				Say(ed, cleared ? "The building outlines are forgotten; the open space is the whole plot. One Ctrl+Z brings them back."
					: "Nothing was cleared (the line above says why).");
				return;
			}
			int n = 0;
			// The count is taken in the same run, after AddBuilding, so it includes the new
			// outline; if the run fails, n stays 0 and is not shown.
			bool kept = CommandBridge.RunInDocument((d, tr) => { SitePicks.AddBuilding(d.Database, tr, handle, loop); n = System.Linq.Enumerable.Count(SitePicks.Read(d.Database, tr), p => p.Kind == SitePicks.KindBuilding); });
			Say(ed, kept ? "Building outline kept: " + Area(doc.Database, loop) + " (" + n + (n == 1 ? " building" : " buildings") + "). The open space is the plot less the buildings in it. One Ctrl+Z takes it back."
				: "the building outline was not kept (the line above says why).");
		}

		// One pick of a closed curve, standing in the drawing or nested in a block or an xref.
		// False when nothing was named; clear says the keyword was chosen instead. A nested
		// pick is carried into the drawing's space and keeps no handle.
		static bool PickClosed(Editor ed, Database db, string prompt, string keyword, out string handle, out List<LayPt> loop) { bool c; return PickClosed(ed, db, prompt, keyword, out handle, out loop, out c); }
		/// <summary>
		/// Choosing the keyword returns true with an empty handle and a null loop, so callers must
		/// test clear before using loop.
		/// </summary>
		static bool PickClosed(Editor ed, Database db, string prompt, string keyword, out string handle, out List<LayPt> loop, out bool clear) {
			handle = ""; loop = null; clear = false;
			for (;;) {
				PromptNestedEntityOptions opts = new PromptNestedEntityOptions(prompt) { AllowNone = false };
				if (keyword != null) { opts.Keywords.Add(keyword); opts.AppendKeywordsToMessage = false; }
				PromptNestedEntityResult pr = ed.GetNestedEntity(opts);
				if (pr.Status == PromptStatus.Keyword) { clear = true; return true; }
				if (pr.Status != PromptStatus.OK) { Say(ed, "nothing picked — nothing kept."); return false; }
				double mmPerU = 1;
				// The sagitta is one over ThumbnailService.MmPerUnitOf(db), with the divisor
				// floored at 1e-9; if it returns 1000, the sagitta is 0.001.
				try { mmPerU = 1 / Math.Max(1e-9, ThumbnailService.MmPerUnitOf(db)); } catch { mmPerU = 1; }
				using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
					List<LayPt> got = null; string h = "";
					Curve c = tr.GetObject(pr.ObjectId, OpenMode.ForRead) as Curve;
					// A polyline counts as closed without its flag when it has more than two
					// vertices and its ends meet within 1e-9.
					if (c != null && (c.Closed || c is Circle || (c is Polyline && ((Polyline)c).NumberOfVertices > 2 && c.StartPoint.DistanceTo(c.EndPoint) < 1e-9)))
						got = SiteLoops.OfCurve(c, mmPerU);
					// A pick inside a block or xref is moved into the drawing's space by
					// pr.Transform and keeps no handle.
					if (got != null && pr.GetContainers() != null && pr.GetContainers().Length > 0) {
						Matrix3d m = pr.Transform;
						got = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(got, p => { Point3d q = new Point3d(p.X, p.Y, 0).TransformBy(m); return new LayPt(q.X, q.Y); }));
					} else if (got != null) h = c.Handle.ToString();
					tr.Commit();
					// An open curve, a non-curve, or a loop under three points falls through to
					// the message below and prompts again.
					if (got != null && got.Count >= 3) { handle = h; loop = got; return true; }
				}
				Say(ed, "that is not a closed outline (a closed polyline or a circle).");
			}
		}

		static string Area(Database db, List<LayPt> loop) {
			// The shoelace sign follows winding, so its absolute value is taken.
			double mm2 = Math.Abs(SiteFigures.Shoelace(loop));
			double factor = 1; string unit = "m²";
			// If any call fails, the factor drops to 1 while the unit word stays "m²"; the format
			// turns 1234.56 into "1,234.6".
			try { factor = CountEngine.JobAreaPerUnitOf(db) * BillUnits.AreaFactor(); unit = BillUnits.AreaWord(); } catch { factor = 1; }
			return (mm2 * factor).ToString("#,##0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + unit;
		}
	}
}
