using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Drawing.Access;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Walkways
{
	/// <summary>
	/// Static entry points for editing a drawn walkway. An act chosen from a window or menu is held
	/// in a pending slot, then carried out by the LSWALKWAYEDIT command so each edit runs as its
	/// own command.
	/// </summary>
	public static class WalkwayEdit
	{
		/// <summary>
		/// One queued request: the act, the selection at the time, the document name and the UTC
		/// time it was made. The command reads it at most once.
		/// </summary>
		private sealed class Pending { public string Act = ""; public ObjectId[] Ids = new ObjectId[0]; public string Doc = ""; public DateTime At; }
		private static Pending _p;

		/// <summary>
		/// Queues an act for LSWALKWAYEDIT. Any failure here is swallowed, so a right-click menu is
		/// never broken by it.
		/// </summary>
		public static void Ask(string act)
		{
			try
			{
				Document doc = Application.DocumentManager.MdiActiveDocument;
				if (doc == null) return;
				ObjectId[] ids = new ObjectId[0];
				try
				{
					// The implied selection is the one already made before the ask. If there is
					// none, or reading it throws, the id list stays empty and the command prompts
					// for a pick instead.
					PromptSelectionResult sel = doc.Editor.SelectImplied();
					if (sel.Status == PromptStatus.OK && sel.Value != null) ids = sel.Value.GetObjectIds();
				}
				catch { ids = new ObjectId[0]; }
				_p = new Pending { Act = act, Ids = ids, Doc = doc.Name, At = DateTime.UtcNow };
				QueuedCommand.Mark();
				// The two leading Ctrl+C characters cancel any command still running, so the
				// queued command starts clean.
				doc.SendStringToExecute("\x03\x03_.LSWALKWAYEDIT ", true, false, false);
			}
			catch { }
		}

		private static string Unit(Database db) { return ThumbnailService.UnitShortOf(db) ?? "mm"; }

		/// <summary>The car park and walkway a picked object belongs to; false when it is not part of one.</summary>
		public static bool Find(Database db, Transaction tr, ObjectId oid, out string cp, out string wk)
		{
			cp = "";
			wk = "";
			if (oid.IsNull || oid.IsErased) return false;
			WalkwayIdentity.Tag tag = WalkwayIdentity.Read(tr.GetObject(oid, OpenMode.ForRead));
			if (tag == null) return false;
			cp = tag.CarParkId;
			wk = tag.WalkwayId;
			return cp.Length > 0;
		}

		/// <summary>LSWALKWAYEDIT — what the user actually did. An act picked in the window asks nothing more.</summary>
		public static void Typed()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if (doc == null) return;
			Editor ed = doc.Editor;
			Database db = doc.Database;
			if (DrawingLock.Refuse("LSWALKWAYEDIT")) return;
			// The pending request is taken and cleared straight away, so it is used once at most.
			// A later typed LSWALKWAYEDIT never inherits a stale act.
			Pending pd = _p;
			_p = null;
			string act = "";
			ObjectId picked = ObjectId.Null;
			// A pending act only counts if it came from this same document and is no more than 10
			// seconds old. Otherwise the user is asked from scratch.
			if (pd != null && string.Equals(pd.Doc, doc.Name, StringComparison.OrdinalIgnoreCase)
				&& (DateTime.UtcNow - pd.At).TotalSeconds <= 10)
			{
				act = pd.Act;
				// Only the first selected object is used. Any other objects in the selection are
				// ignored.
				if (pd.Ids.Length > 0) picked = pd.Ids[0];
			}
			if (picked.IsNull)
			{
				PromptEntityResult r = ed.GetEntity("\nSelect a walkway (its line, outline, an edge, a crossing or a cut): ");
				if (r.Status != PromptStatus.OK) return;
				picked = r.ObjectId;
			}
			Walkway wk = null;
			CarParkEdits ed0 = null;
			string cp = "";
			string cpName = "";
			using (Transaction tr = db.TransactionManager.StartTransaction())
			{
				string wkId;
				// Find returns false for untagged or erased objects. In that case, and when the
				// car park has no edits or no walkway with that id, wk stays null.
				if (Find(db, tr, picked, out cp, out wkId))
				{
					ed0 = CarParkRelay.ReadEdits(db, tr, cp);
					CarParkRecord rec = CarParkRecord.Read(db, tr, cp);
					if (rec != null) cpName = rec.Name;
					if (ed0 != null) wk = ed0.Walkways.FirstOrDefault(x => x.Id == wkId);
				}
				tr.Commit();
			}
			if (wk == null)
			{
				Say(ed, "that is not part of a walkway — draw one with LSWALKWAY.");
				return;
			}
			if (act.Length == 0)
			{
				var pko = new PromptKeywordOptions("\n" + wk.Name + " [Own settings/Type/Passing place/Levels/Cut refuge/Relay/Remove] <Own settings>: ");
				pko.AppendKeywordsToMessage = false;
				pko.Keywords.Add("Own"); pko.Keywords.Add("Type"); pko.Keywords.Add("Passing");
				pko.Keywords.Add("Levels"); pko.Keywords.Add("Cut"); pko.Keywords.Add("Relay"); pko.Keywords.Add("Remove");
				pko.AllowNone = true;
				PromptResult ki = ed.GetKeywords(pko);
				// Pressing Enter takes the default, Own settings.
				if (ki.Status == PromptStatus.None) act = "own";
				else if (ki.Status != PromptStatus.OK) return;
				else act = ki.StringResult.ToLowerInvariant();
			}
			List<WalkwayType> types = WalkwayTypes.ForJob();
			switch (act)
			{
				case "own":
					UI.WalkwayWindow.OpenOwn(cp, cpName, wk, null);
					break;
				case "type":
					UI.WalkwayWindow.OpenType(wk.TypeOf(types), null);
					break;
				case "passing":
					AddPassing(doc, cp, wk);
					break;
				case "cut":
				// "refuge" and "level" are accepted alongside the keyword forms because a queued
				// act from the window may use either word.
				case "refuge":
					Refuge(doc, cp, wk);
					break;
				case "level":
				case "levels":
					Levels(doc, cp, wk);
					break;
				case "relay":
					// An empty change still runs the relay, so the walkway is laid again from its
					// stored line with nothing else altered.
					Change(cp, wk.Id, delegate(Walkway x) { }, "laid again along " + wk.Name + "'s line", false);
					break;
				case "remove":
				{
					// A walkway painted as a strip has nothing of its own to remove — its colour is in the
					// strip under it (its A Path Inside type). Saying so beats erasing it anyway, which would
					// leave that path behind with nothing to say what type it is.
					if (wk.IsStrip)
					{
						Say(ed, wk.Name + " runs inside its strips (A Path Inside, on the strip's type) — right-click "
							+ "a strip ▸ No Path Here takes it out of that strip; Edit Type ▸ Path Inside ▸ None "
							+ "takes them all. Nothing changed.");
						break;
					}
					var hk = new PromptKeywordOptions("\nRemove " + wk.Name + " (" + wk.TypeIn(types).Name + ")? "
						+ "Its crossings, cuts and edging go and the rows take their bays back [Yes/No] <No>: ");
					hk.AppendKeywordsToMessage = false;
					hk.Keywords.Add("Yes"); hk.Keywords.Add("No"); hk.AllowNone = true;
					PromptResult hke = ed.GetKeywords(hk);
					// Anything other than an explicit Yes, including Enter, Esc or No, leaves the
					// walkway in place.
					if (hke.Status != PromptStatus.OK || hke.StringResult != "Yes") { Say(ed, "nothing changed."); break; }

					string wkId = wk.Id;
					string wkName = wk.Name;
					// The crossing list is copied before the change runs. The Edits delegate
					// removes the walkway, so its list cannot be read afterwards.
					List<string> crossings = new List<string>(wk.Crossings);
					CarParkChange ch = new CarParkChange();
					ch.Edits = delegate(CarParkEdits e) { e.Walkways.RemoveAll(x => x.Id == wkId); };
					List<string> said = new List<string>();
					CarParkRelayed done = null;
					int gone = 0;
					// Erasing the crossings and replacing the car park share one transaction, so
					// the whole removal is a single undo step.
					bool got = CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
					{
						// Its crossings, cuts and edging go with it.
						gone = WalkwayCrossingStub.EraseCrossings(d.Database, tr, crossings);
						done = CarParkRelay.Replace(d.Database, tr, cp, ch, said);
					});
					CarParkRelay.Report(ed, done, said, wkName + " removed — the rows take its bays back"
						+ (crossings.Count > 0 ? ", its " + crossings.Count + " crossing" + (crossings.Count == 1 ? "" : "s") + " gone" : "")
						+ " · one Ctrl+Z",
						ThumbnailService.MmPerUnitOf(db), Unit(db));
					// The result is only mirrored when the transaction ran and the relay reported
					// success.
					if (got && done != null && done.Ok) CarParkRelay.Mirror(doc, cp, done.Result);
					break;
				}
			}
		}

		/// <summary>A passing place on a path — its own stretch of path-only colour across it.</summary>
		private static void AddPassing(Document doc, string cp, Walkway wk)
		{
			Editor ed = doc.Editor;
			double mmPerU = ThumbnailService.MmPerUnitOf(doc.Database);
			string unit = Unit(doc.Database);
			string why;
			CarParkProfile prof = CarParkProfile.Resolve(out why);
			// A profile value of zero or below means it is not set, so the fallbacks of 1800 ×
			// 2000 mm are used.
			double w = prof["walk_pass_w"] > 0 ? prof["walk_pass_w"] : 1800;
			double l = prof["walk_pass_l"] > 0 ? prof["walk_pass_l"] : 2000;
			PromptPointResult pr = ed.GetPoint("\nClick on " + wk.Name + " where the passing place goes ("
				+ CarParkPlacer.Len(w, mmPerU, unit, true) + " × " + CarParkPlacer.Len(l, mmPerU, unit, true) + "): ");
			if (pr.Status != PromptStatus.OK) return;
			Point3d wc = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
			// The pick is turned from UCS into world coordinates, then into millimetres. All
			// walkway geometry is held in mm.
			LayPt p = new LayPt(wc.X * mmPerU, wc.Y * mmPerU);
			WalkwayLine line = WalkwayLine.Of(wk.Path);
			double s = Walkway.Nearest(line, p);
			LayPt at = line.PointAt(s);
			// The pick must land within 3000 mm of the path, or within twice the path's width if
			// that is larger. For example, a 2000 mm path allows 4000 mm.
			if (CarParkGeom.Dist(at, p) > Math.Max(3000, wk.Width(WalkwayTypes.Known, prof) * 2))
			{
				Say(ed, "that is not on " + wk.Name + " — click on the path. Nothing changed.");
				return;
			}
			Change(cp, wk.Id, delegate(Walkway x) { x.Passing.Add(at); },
				"a passing place on " + wk.Name + " at " + CarParkPlacer.Len(s, mmPerU, unit, true) + " along", false);
		}

		/// <summary>Keep and draw one change to a walkway.</summary>
		public static void Change(string cp, string wkId, Action<Walkway> change, string word, bool queued, bool remove = false)
		{
			CarParkChange ch = new CarParkChange();
			ch.Edits = delegate(CarParkEdits e)
			{
				Walkway w = e.Walkways.FirstOrDefault(x => x.Id == wkId);
				if (w == null) return;
				if (remove) { e.Walkways.Remove(w); return; }
				if (change != null) change(w);
			};
			if (queued)
				ActCommands.Run("LSWALKWAYSAVE", delegate { CarParkRelay.RelayNow(cp, ch, word); });
			else
				CarParkRelay.RelayNow(cp, ch, word);
		}

		/// <summary>The type's Save: kept, and the car parks' paths drawn again to track it.</summary>
		public static void SaveType(WalkwayType t, Action after)
		{
			// The type is copied first, so later edits in the window cannot change what gets
			// saved.
			WalkwayType copy = t.Copy();
			// Deferred off the palette's own message — the command saves, then `after` repaints it.
			ActCommands.Run("LSWALKWAYSAVE", delegate
			{
				Document doc = Application.DocumentManager.MdiActiveDocument;
				if (doc == null) return;
				if (!WalkwayTypes.Save(copy)) { Say(doc.Editor, "no project is open — a walkway type is kept by a project. Nothing changed."); return; }
				List<string> said = new List<string>();
				int paths = 0, parks = 0;
				List<KeyValuePair<string, CarParkResult>> done = new List<KeyValuePair<string, CarParkResult>>();
				bool found = CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
				{
					foreach (CarParkRecord p in CarParkRecord.ReadAll(d.Database, tr))
					{
						CarParkEdits ed = CarParkRelay.ReadEdits(d.Database, tr, p.Id);
						if (ed == null) continue;
						// Only the paths that follow the type — one with its own settings stands where it is.
						int n = ed.Walkways.Count(x => x.TypeId == copy.Id && x.Own == null);
						if (n == 0) continue;
						// A null change re-lays the car park from its stored edits, which now pick
						// up the saved type.
						CarParkRelayed rr = CarParkRelay.Replace(d.Database, tr, p.Id, null, said);
						if (rr == null || !rr.Ok) continue;
						paths += n; parks++;
						done.Add(new KeyValuePair<string, CarParkResult>(p.Id, rr.Result));
					}
				});
				Say(doc.Editor, copy.Name + " saved" + (found && paths > 0
					? " · " + paths + " path" + (paths == 1 ? "" : "s") + " laid again in " + parks + " car park" + (parks == 1 ? "" : "s") : " · no path of it in this drawing (the next one drawn takes it)") + " · one Ctrl+Z");
				foreach (string m in said) Say(doc.Editor, m);
				foreach (string g in CarParkRelay.LastWalkNotes) Say(doc.Editor, g);
				if (found) foreach (KeyValuePair<string, CarParkResult> d in done) CarParkRelay.Mirror(doc, d.Key, d.Value);
				// The refresh callback runs last and any failure in it is only logged, so the save
				// and the redraw still stand.
				try { if (after != null) after(); } catch (Exception ex) { Fault.Note("WalkwayEdit.SaveType — the window did not refresh", ex); }
			});
		}

		/// <summary>Save a walkway's own settings (null = its type's again) and lay it once.</summary>
		public static void SaveOwn(string cp, string wkId, WalkwayType own, double widthMm, string word)
		{
			// A copy is held, so the caller's object is never changed. A null value clears the own
			// settings and goes back to the type.
			WalkwayType o = own == null ? null : own.Copy();
			Change(cp, wkId, delegate(Walkway w)
			{
				w.Own = o;
				if (o != null)
				{
					// Own settings keep the type's id and say so by their name.
					o.Id = w.TypeId;
					o.Name = "Own Settings";
				}
				w.WidthMm = widthMm;
			}, word, true);
		}

		/// <summary>
		/// Read a walkway's polyline back into its record and report whether it was
		/// different — the record follows its own drawing line, so grips moved there
		/// are told back to it rather than forgotten.
		/// </summary>
		public static bool ReadLineBack(Database db, Transaction tr, Walkway wk, double mmPerU, List<string> said)
		{
			// A walkway with no line handle has no polyline to follow, so there is nothing to read
			// back.
			if (wk == null || string.IsNullOrEmpty(wk.LineHandle)) return false;
			try
			{
				ObjectId id = CarParkRelay.IdOfHandle(db, wk.LineHandle);
				if (id.IsNull || id.IsErased) return false;
				Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
				if (pl == null || pl.NumberOfVertices < 2) return false;
				CarParkWalkPath p = new CarParkWalkPath();
				p.Width = wk.Path.Width;
				p.Closed = pl.Closed;
				for (int i = 0; i < pl.NumberOfVertices; i++)
				{
					Point2d v = pl.GetPoint2dAt(i);
					// Vertices are converted from drawing units to mm, using the same scale as the
					// stored path.
					p.Pts.Add(new LayPt(v.X * mmPerU, v.Y * mmPerU));
					p.Bulges.Add(pl.GetBulgeAt(i));
				}
				// Small numeric drift does not count as a move. This avoids a needless re-lay
				// every time the record is read.
				if (Same(p, wk.Path)) return false;
				wk.Path = p;
				if (said != null) said.Add(wk.Name + "'s line was moved by its grips: laid again along it.");
				return true;
			}
			catch (Exception x) { Fault.Note("WalkwayEdit.ReadLineBack " + wk.Name, x); return false; }
		}

		public static bool Same(CarParkWalkPath a, CarParkWalkPath b)
		{
			// Paths with different vertex counts or different open and closed states are never the
			// same. A null on either side also counts as different.
			if (a == null || b == null || a.Pts.Count != b.Pts.Count || a.Closed != b.Closed) return false;
			for (int i = 0; i < a.Pts.Count; i++)
			{
				// Points may be up to 1 mm apart and still match. A missing bulge counts as 0, so
				// a shorter bulge list matches straight segments.
				if (CarParkGeom.Dist(a.Pts[i], b.Pts[i]) > 1) return false;
				double ba = i < a.Bulges.Count ? a.Bulges[i] : 0;
				double bb = i < b.Bulges.Count ? b.Bulges[i] : 0;
				if (Math.Abs(ba - bb) > 1e-6) return false;
			}
			return true;
		}

		internal static void Say(Editor ed, string s)
		{
			try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSWALKWAY › " + s); } catch { }
		}

		/// <summary>
		/// A point picked on a kerb cut, or on the walkway under a cut the project laid:
		/// <c>asType</c> opens the look that kind of thing takes;
		/// <c>from</c> is where the ask came from, so a picked cut edits itself.
		/// False when the pick was neither — the caller lets the crossings tell it.
		/// </summary>
		public static bool RouteDoor(Document doc, ObjectId[] picked, bool asType, string from = "kerbcut")
		{
			if (doc == null || picked == null || picked.Length == 0) return false;
			Database db = doc.Database;
			Editor ed = doc.Editor;
			double mmPerU = ThumbnailService.MmPerUnitOf(db);
			// This guards against a zero, negative or NaN scale, which would otherwise spread into
			// the pick-centre arithmetic.
			if (!(mmPerU > 0)) mmPerU = 1;
			string cp = "", wkId = "", role = "";
			bool isCut = false;
			LayPt mid = new LayPt(0, 0);
			Walkway walk = null;
			string cpName = "";
			using (Transaction tr = db.TransactionManager.StartTransaction())
			{
				// The first of them that a project put down.
				foreach (ObjectId id in picked)
				{
					if (id.IsNull || id.IsErased) continue;
					Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
					if (e == null) continue;
					// A kerb cut that the project placed takes precedence over a walkway tag. The
					// loop stops at the first one found.
					if (KerbCutPlacer.IdOf(e).Length > 0) { isCut = true; break; }
					WalkwayIdentity.Tag tag = WalkwayIdentity.Read(e);
					if (tag == null) continue;
					cp = tag.CarParkId; wkId = tag.WalkwayId; role = tag.Role ?? "";
					// Where the pick was — the cut it runs across is the nearest filed one to it.
					try { Extents3d x = e.GeometricExtents; mid = new LayPt((x.MinPoint.X + x.MaxPoint.X) / 2 * mmPerU, (x.MinPoint.Y + x.MaxPoint.Y) / 2 * mmPerU); }
					catch { }
					CarParkEdits edits = CarParkRelay.ReadEdits(db, tr, cp);
					walk = edits == null ? null : edits.Walkways.FirstOrDefault(x => x.Id == wkId);
					CarParkRecord rec = CarParkRecord.Read(db, tr, cp);
					if (rec != null) cpName = rec.Name;
					break;
				}
				tr.Commit();
			}
			if (isCut)
			{
				// A picked cut is only handled here when its type is asked for. Otherwise false
				// hands it to the caller's crossing handling.
				if (!asType) return false;
				// The one type a kerb cut's look is set by — the part of the Code Profile every cut starts from.
				CodeProfileWindow.Open("kerb");
				Say(ed, "the Code Profile's Kerb Cuts part — the look every kerb cut starts from (Override… for this project).");
				return true;
			}
			if (walk == null) return false;
			// Tag roles that begin with "cut" mark pieces that lie across a kerb cut.
			bool crossing = role.StartsWith("cut", StringComparison.Ordinal);
			if (asType)
			{
				if (crossing) { CodeProfileWindow.Open("kerb"); Say(ed, "the Code Profile's Kerb Cuts part — the look " + walk.Name + "'s cuts start from (Override… for this project)."); }
				else UI.WalkwayWindow.OpenType(walk.TypeOf(WalkwayTypes.ForJob()), null);
				return true;
			}
			// A cut picked in the drawing is edited at once, landing on THAT cut.
			if (crossing && from == "kerbcut")
			{
				EditCut(doc, cp, cpName, walk, mid);
				return true;
			}
			return false;
		}

		/// <summary>
		/// One cut's own window — the kerb cut's, pointed at the record the project kept for that cut and
		/// laid again through the walkway that carries it. A cut that still matches the profile returns to
		/// it; one that does not is kept with its own settings.
		/// </summary>
		private static void EditCut(Document doc, string cp, string cpName, Walkway wk, LayPt near)
		{
			Editor ed = doc.Editor;
			Database db = doc.Database;
			double mmPerU = ThumbnailService.MmPerUnitOf(db);
			string unit = Unit(db);
			List<KerbCutRecord> cuts = wk.Facts != null ? wk.Facts.CutRecs : new List<KerbCutRecord>();
			if (cuts.Count == 0)
			{
				Say(ed, wk.Name + "'s cuts were laid before they were kept — Re-Lay From Its Line, then Edit This Kerb Cut… again.");
				return;
			}
			// The filed cut nearest the pick is the one edited. The list is known to be non-empty
			// at this point.
			KerbCutRecord r = cuts.OrderBy(x => CarParkGeom.Dist(x.Site.At, near)).First();
			// A round trip through JSON gives a separate copy, so edits in the window never touch
			// the stored record until Lay is pressed.
			KerbCutRecord keep = KerbCutRecord.FromJson(r.ToJson());
			keep.Place = wk.Name + (cpName.Length > 0 ? " in " + cpName : "");
			keep.MmPerUnit = mmPerU; // measured in this drawing's own unit
			string why;
			CarParkProfile pr = CarParkProfile.Resolve(out why);
			KerbCutCells profCells = KerbCutCells.FromProfile(pr);
			string cpId = cp, wkId = wk.Id;
			LayPt at = keep.Site.At;
			KerbCutWindow win = new KerbCutWindow(keep, pr, r.Place == "own" ? "its own settings" : "picked by where", unit, mmPerU, true);
			win.LayIt = delegate(KerbCutRecord c)
			{
				ActCommands.Run("LSWALKWAYSAVE", delegate
				{
					// The window is modeless and may be used after a switch to another drawing.
					// The lay is refused unless the window's own drawing is active.
					if (Application.DocumentManager.MdiActiveDocument != doc)
					{
						Document cur = Application.DocumentManager.MdiActiveDocument;
						if (cur != null) Say(cur.Editor, "the Kerb Cut window belongs to " + System.IO.Path.GetFileName(doc.Name) + " — switch back to it and press Lay the Kerb Cut again.");
						return;
					}
					// A cut that differs from the profile in no cell is not stored, so it follows
					// the profile again.
					bool asProfile = c.Cells.OffProfile(profCells).Count == 0;
					KerbCutRecord fresh = KerbCutRecord.FromJson(c.ToJson());
					// The cut's site is pinned to where it was filed, whatever the window may have
					// changed.
					fresh.Site.At = at;
					Change(cpId, wkId, delegate(Walkway w)
					{
						// Own cuts within 1500 mm of this site are taken to be this cut and are
						// replaced, which keeps one own record per cut.
						w.CutOwn.RemoveAll(x => CarParkGeom.Dist(x.Site.At, at) < 1500);
						if (!asProfile) w.CutOwn.Add(fresh);
					}, asProfile ? wk.Name + "'s cut back to the profile's look (its kind picked by where again)"
						: wk.Name + "'s cut laid with its own settings (" + KerbCutKinds.Word(c.Cells.Kind) + ")", false);
					try { win.Laid(); } catch { }
				});
			};
			win.Show();
			Say(ed, keep.Name + "'s window is open — Lay the Kerb Cut keeps this cut's own settings and lays " + wk.Name + " again (one Ctrl+Z). "
				+ "Its surface and tactile follow the walkway's type.");
		}

		/// <summary>The last level typed this session — the next prompt offers it.</summary>
		private static double _lastLevelMm = double.NaN;

		/// <summary>
		/// Tell a walkway's grades where its ground is, and let the label say it — so the next one issued gets
		/// ramps by where they go. Picked spots each take over the path from there; the Gentle/Ramp/Steps on
		/// each change is taken as it is set.
		/// </summary>
		private static void Levels(Document doc, string cp, Walkway wk)
		{
			Editor ed = doc.Editor;
			Database db = doc.Database;
			double mmPerU = ThumbnailService.MmPerUnitOf(db);
			string unit = Unit(db);
			Func<double, string> len = delegate(double v) { return CarParkPlacer.Len(v, mmPerU, unit, true); };
			string why;
			CarParkProfile prof = CarParkProfile.Resolve(out why);
			List<WalkwayType> reals = WalkwayTypes.ForJob();
			double fullW = wk.Width(reals, prof);
			WalkwayLine line = WalkwayLine.Of(wk.Path);
			// Copy out the saved ground the walkway came with, so the prompt opens on what is there already.
			List<WalkwayLevel> now = wk.Levels.Select(x => WalkwayLevel.Parse(x.ToWord())).Where(x => x != null).ToList();
			bool touched = false;
			// How far round the pick a label is looked for, in the drawing's own unit.
			double mpu = 1;
			try { mpu = Ink.FactorOf(db); } catch { mpu = 1; }
			// The search radius is at least 5 times the ink factor, and never less than 300 mm
			// turned into drawing units. For example, at 1 mm per unit with a factor of 1, R is
			// 300.
			double R = Math.Max(5 * (mpu > 0 ? mpu : 1), 300 / mmPerU);

			while (true)
			{
				var lo = new PromptPointOptions("\nClick on " + wk.Name + " where a level is (" + now.Count + " so far) [Pick/Remove] <Done>: ");
				lo.AppendKeywordsToMessage = false;
				lo.AllowNone = true;
				lo.Keywords.Add("Pick"); lo.Keywords.Add("Remove");
				PromptPointResult pr2 = ed.GetPoint(lo);
				if (pr2.Status == PromptStatus.None) break;
				if (pr2.Status == PromptStatus.Keyword && pr2.StringResult == "Remove")
				{
					if (now.Count == 0) { Say(ed, wk.Name + " has no levels."); continue; }
					var rk = new PromptKeywordOptions("\nRemove " + wk.Name + "'s " + now.Count + " level" + (now.Count == 1 ? "" : "s") + " and the changes picked between them [Yes/No] <No>: ");
					rk.AppendKeywordsToMessage = false;
					rk.Keywords.Add("Yes"); rk.Keywords.Add("No"); rk.AllowNone = true;
					PromptResult rke = ed.GetKeywords(rk);
					if (rke.Status == PromptStatus.OK && rke.StringResult == "Yes") { now.Clear(); touched = true; }
					continue;
				}
				if (pr2.Status == PromptStatus.Keyword)
				{
					// Pick: every change along the path is asked in turn.
					List<WalkwayLevel> all = Ordered(line, now);
					// Esc at any change leaves the whole command. Nothing has been saved by then,
					// so no level edits are kept.
					for (int i = 1; i < all.Count; i++) if (!AskPick(ed, line, all, i, fullW, prof, len, true)) return;
					touched = touched || all.Count > 1;
					continue;
				}
				// Anything other than a point, a keyword or Enter, such as Esc, ends the command
				// without saving.
				if (pr2.Status != PromptStatus.OK) { Say(ed, "nothing changed."); return; }
				Point3d wc = pr2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
				LayPt p = new LayPt(wc.X * mmPerU, wc.Y * mmPerU);
				double s = Walkway.Nearest(line, p);
				LayPt at = line.PointAt(s);
				if (CarParkGeom.Dist(at, p) > Math.Max(3000, fullW * 2))
				{
					Say(ed, "that is not on " + wk.Name + " — click on the path.");
					continue;
				}
				// A level set beside the path — a contour label is the whole of it. Read where it was picked.
				string why2;
				double mm;
				using (Transaction tr = db.TransactionManager.StartTransaction())
				{
					mm = LabelAt(db, tr, ed, wc, R, mmPerU, out why2);
					tr.Commit();
				}

				// A label's level is in the drawing's unit unless it names its own; a typed one is in the drawing's unit.
				WalkwayLevel lv = new WalkwayLevel { At = at };
				if (!double.IsNaN(mm))
				{
					lv.LevelMm = mm;
					lv.From = "label";
					lv.Label = why2;
					Say(ed, "level " + WalkwayLevels.LevelWord(mm, mmPerU, unit) + " read from the label \"" + why2
						+ "\" (in the drawing's unit unless it names its own).");
				}
				else
				{
					var name = new PromptDoubleOptions("\nNo level label there — type the level, in " + unit
						+ (double.IsNaN(_lastLevelMm) ? "" : " <" + WalkwayLevels.LevelWord(_lastLevelMm, mmPerU, unit) + ">") + ": ");
					name.AllowNone = !double.IsNaN(_lastLevelMm);
					name.AllowNegative = true;
					name.AllowZero = true;
					PromptDoubleResult pd = ed.GetDouble(name);
					// At a typed prompt, Enter repeats the last level. Typed values are in drawing
					// units and are stored in mm.
					if (pd.Status == PromptStatus.None && !double.IsNaN(_lastLevelMm)) lv.LevelMm = _lastLevelMm;
					else if (pd.Status == PromptStatus.OK) lv.LevelMm = pd.Value * mmPerU;
					else { Say(ed, "no level there — nothing added (a level is never guessed)."); continue; }
					_lastLevelMm = lv.LevelMm;
				}
				// A spot picked again on the same ground takes the earlier one's place and keeps its Gentle/Ramp/Steps.
				WalkwayLevel dup = now.FirstOrDefault(x => Math.Abs(Walkway.Nearest(line, x.At) - s) < 500);
				if (dup != null) { lv.Pick = dup.Pick; now.Remove(dup); }
				now.Add(lv);
				touched = true;
				// The changes on either side of the new level are asked for their Gentle/Ramp/Steps now.
				List<WalkwayLevel> order = Ordered(line, now);
				int at2 = order.IndexOf(lv);
				// The change into the new level is asked with no default. The change out of it
				// keeps its earlier pick only when it replaced an existing level.
				if (at2 > 0 && !AskPick(ed, line, order, at2, fullW, prof, len, false)) return;
				if (at2 >= 0 && at2 + 1 < order.Count && !AskPick(ed, line, order, at2 + 1, fullW, prof, len, dup != null)) return;
			}
			if (!touched) { Say(ed, "nothing changed."); return; }
			// Everything set is kept, each as it reads back from its words.
			List<WalkwayLevel> keep = now.Select(x => WalkwayLevel.Parse(x.ToWord())).Where(x => x != null).ToList();
			WalkwayLevelPlan plan = WalkwayLevels.Plan(line, keep, fullW, prof, len);
			Change(cp, wk.Id, delegate(Walkway x) { x.Levels = keep.Select(v => WalkwayLevel.Parse(v.ToWord())).ToList(); },
				keep.Count == 0 ? wk.Name + "'s levels removed" : wk.Name + "'s levels: " + (plan.Changes.Count == 0 ? keep.Count + " level" + (keep.Count == 1 ? "" : "s") : plan.Words(len)), false);
		}

		/// <summary>Levels lined up along the path, in order — where each is, is where it's read off.</summary>
		private static List<WalkwayLevel> Ordered(WalkwayLine line, List<WalkwayLevel> levels)
		{
			// Levels are sorted by their distance along the path, not by the order they were
			// added.
			return levels.OrderBy(l => Walkway.Nearest(line, l.At)).ToList();
		}

		/// <summary>
		/// The gap between two levels read off the path — Gentle/Ramp/Steps on the change it makes, taken as
		/// it is issued rather than remembered. False when the picker backed out (Esc ends the setting-up).
		/// </summary>
		private static bool AskPick(Editor ed, WalkwayLine line, List<WalkwayLevel> order, int i, double W, CarParkProfile prof, Func<double, string> len, bool keepable)
		{
			WalkwayLevel lo = order[i - 1], hi = order[i];
			double ds = Walkway.Nearest(line, lo.At), de = Walkway.Nearest(line, hi.At);
			// A difference under 1 mm is treated as flat and marked gentle, without asking.
			if (Math.Abs(hi.LevelMm - lo.LevelMm) < 1) { hi.Pick = "gentle"; Say(ed, "level between " + Lv(lo.LevelMm, len) + " and " + Lv(hi.LevelMm, len) + " — nothing to pick."); return true; }
			Say(ed, "from " + Lv(lo.LevelMm, len) + " to " + Lv(hi.LevelMm, len) + " over " + len(de - ds) + " — " + WalkwayLevels.Try(ds, de, lo.LevelMm, hi.LevelMm, W, prof, len));
			string say = WalkwayLevels.Word(hi.Pick);
			var ko = new PromptKeywordOptions("\nThis change is [Gentle/Ramp/Steps]" + (keepable && hi.Pick.Length > 0 ? " <" + say + ">" : " <not picked>") + ": ");
			ko.AppendKeywordsToMessage = false;
			ko.Keywords.Add("Gentle"); ko.Keywords.Add("Ramp"); ko.Keywords.Add("Steps"); ko.AllowNone = true;
			PromptResult ki = ed.GetKeywords(ko);
			if (ki.Status == PromptStatus.Cancel) { Say(ed, "nothing changed."); return false; }
			if (ki.Status == PromptStatus.OK) hi.Pick = WalkwayLevels.PickWord(ki.StringResult);
			else if (!keepable) hi.Pick = "";
			WalkwayLevelChange ch = WalkwayLevels.Change(ds, de, lo.LevelMm, hi.LevelMm, hi.Pick, W, prof, len);
			Say(ed, ch.Why + ".");
			return true;
		}

		private static string Lv(double mm, Func<double, string> len)
		{
			// Values within ±0.5 mm are shown with ±. Outside that, the sign is written out and
			// the size is shown as a plain number.
			return (mm > 0.5 ? "+" : mm < -0.5 ? "-" : "±") + len(Math.Abs(mm));
		}

		/// <summary>
		/// The level a label set beside a path says — in the drawing's own unit unless it says otherwise,
		/// or NaN where there is none. A label that cannot be read is left unread rather than stopping a
		/// walkway being laid.
		/// </summary>
		public static double LabelAt(Database db, Transaction tr, Editor ed, Point3d at, double radius, double mmPerU, out string word)
		{
			word = "";
			try
			{
				// A level label is TEXT, MTEXT or a block's attribute; a path has none. Looked for in a square
				// round the pick, the nearest readable one winning.
				Matrix3d ucsToWorld = ed.CurrentUserCoordinateSystem;
				// SelectCrossingWindow takes UCS points, so the world square around the pick is
				// turned into UCS before the search.
				Matrix3d worldToUcs = ucsToWorld.Inverse();
				Point3d c0 = new Point3d(at.X - radius, at.Y - radius, at.Z).TransformBy(worldToUcs);
				Point3d c1 = new Point3d(at.X + radius, at.Y + radius, at.Z).TransformBy(worldToUcs);
				SelectionFilter flt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT,MTEXT,INSERT") });
				PromptSelectionResult r = ed.SelectCrossingWindow(c0, c1, flt);
				if (r.Status != PromptStatus.OK || r.Value == null) return double.NaN;
				double best = double.MaxValue, val = double.NaN;
				foreach (ObjectId id in r.Value.GetObjectIds())
				{
					Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
					if (e == null) continue;
					List<KeyValuePair<string, Point3d>> texts = new List<KeyValuePair<string, Point3d>>();
					DBText dt = e as DBText;
					if (dt != null) texts.Add(new KeyValuePair<string, Point3d>(dt.TextString, dt.Position));
					MText mt = e as MText;
					if (mt != null) texts.Add(new KeyValuePair<string, Point3d>(mt.Text, mt.Location));
					BlockReference br = e as BlockReference;
					if (br != null)
						foreach (ObjectId aid in br.AttributeCollection)
						{
							AttributeReference ar = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
							// An attribute is measured from its block's insertion point, not its
							// own position. Hidden attributes are skipped.
							if (ar != null && !ar.Invisible) texts.Add(new KeyValuePair<string, Point3d>(ar.TextString, br.Position));
						}
					foreach (KeyValuePair<string, Point3d> tv in texts)
					{
						double mmv;
						if (!LevelLabel.Mm(tv.Key, mmPerU, out mmv)) continue;
						Point3d p = tv.Value;
						double dist = p.DistanceTo(at);
						// The closest text that reads as a level wins. Text that cannot be read as
						// a level is never a candidate.
						if (dist < best) { best = dist; val = mmv; word = tv.Key.Trim(); }
					}
				}
				return val;
			}
			catch (Exception e) { Fault.Note("WalkwayEdit.LabelAt", e); return double.NaN; }
		}

		private static void Refuge(Document doc, string cp, Walkway wk)
		{
			Editor ed = doc.Editor;
			Database db = doc.Database;
			double mmPerU = ThumbnailService.MmPerUnitOf(db);
			string unit = Unit(db);
			Func<double, string> len = delegate(double v) { return CarParkPlacer.Len(v, mmPerU, unit, true); };
			string why;
			CarParkProfile prof = CarParkProfile.Resolve(out why);
			List<WalkwayType> real = WalkwayTypes.ForJob();
			double w = wk.Width(real, prof);
			double gap = WalkwayRefuges.GapOf(w);
			WalkwayLine line = WalkwayLine.Of(wk.Path);
			List<LayPt> cuts = wk.Facts != null ? wk.Facts.Narrow : new List<LayPt>();

			var po = new PromptPointOptions("\nClick the narrow island on " + wk.Name + " to cut a " + len(gap) + " refuge through"
				+ (cuts.Count > 0 ? " (" + cuts.Count + " too short to go up and over)" : "") + " [All/Remove]" + (cuts.Count > 0 ? " <All>" : "") + ": ");
			po.AppendKeywordsToMessage = false;
			// Enter means All only when there are short islands to cut. Otherwise Enter is not
			// accepted.
			po.AllowNone = cuts.Count > 0;
			po.Keywords.Add("All"); po.Keywords.Add("Remove");
			PromptPointResult pr = ed.GetPoint(po);

			List<LayPt> chosen = new List<LayPt>();
			if (pr.Status == PromptStatus.Keyword && pr.StringResult == "Remove")
			{
				if (wk.Refuges.Count == 0) { Say(ed, wk.Name + " has no refuge — nothing changed."); return; }
				var rk = new PromptKeywordOptions("\nRemove " + wk.Name + "'s " + wk.Refuges.Count + " refuge" + (wk.Refuges.Count == 1 ? "" : "s")
					+ "? The islands are made whole again [Yes/No] <No>: ");
				rk.AppendKeywordsToMessage = false;
				rk.Keywords.Add("Yes"); rk.Keywords.Add("No"); rk.AllowNone = true;
				PromptResult rke = ed.GetKeywords(rk);
				if (rke.Status != PromptStatus.OK || rke.StringResult != "Yes") { Say(ed, "nothing changed."); return; }
				Change(cp, wk.Id, delegate(Walkway x) { x.Refuges.Clear(); }, wk.Name + "'s refuges removed — the islands whole again", false);
				return;
			}
			if (pr.Status == PromptStatus.None || (pr.Status == PromptStatus.Keyword && pr.StringResult == "All"))
			{
				if (cuts.Count == 0) { Say(ed, wk.Name + " meets no island too short to go up and over — nothing changed."); return; }
				chosen.AddRange(cuts);
			}
			else if (pr.Status == PromptStatus.OK)
			{
				Point3d wc = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
				LayPt p = new LayPt(wc.X * mmPerU, wc.Y * mmPerU);
				double s = Walkway.Nearest(line, p);
				LayPt at = line.PointAt(s);
				if (CarParkGeom.Dist(at, p) > Math.Max(3000, w * 2))
				{
					Say(ed, "that is not on " + wk.Name + " — click the island where the path crosses it. Nothing changed.");
					return;
				}
				chosen.Add(at);
			}
			else { Say(ed, "nothing changed."); return; }

			// Spots within 500 mm of an existing refuge are dropped, so the same refuge is never
			// cut twice.
			List<LayPt> keep = chosen.Where(a => !wk.Refuges.Any(r => CarParkGeom.Dist(r, a) < 500)).ToList();
			if (keep.Count == 0) { Say(ed, "a refuge is already cut there — nothing changed."); return; }
			Change(cp, wk.Id, delegate(Walkway x) { x.Refuges.AddRange(keep); },
				keep.Count + " refuge" + (keep.Count == 1 ? "" : "s") + " cut on " + wk.Name + " (" + len(gap) + " at aisle level"
					+ (w > gap + 0.5 ? ", the path pinches " + len(w) + " → " + len(gap) : "") + ")", false);
		}
	}
}
