using System;
using System.Collections.Generic;
using System.IO;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing.Laying;
using LandscapeSuite.Data;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing {
	/// <summary>
	/// Every health check that can give its answer for a drawing that is CLOSED on disk.
	///
	/// Two sources, kept apart because they run in different places:
	/// <list type="bullet">
	/// <item><description><b>From a file</b> - a check whose truth lives inside the drawing. It is run against a
	/// background copy of the file.</description></item>
	/// <item><description><b>From the project</b> - a check whose truth is the project rather than the file. It is run
	/// over the project, given the drawing's name and path.</description></item>
	/// </list>
	/// A check that has no judge here is reported as one that cannot be answered, never as clean.
	/// </summary>
	public static class ClosedJudges {
		// One judge per check that only a background copy can answer, keyed by the check name.
		static readonly Dictionary<string, Func<Database, string, List<Problem>>> _fromFile =
			new Dictionary<string, Func<Database, string, List<Problem>>>(StringComparer.Ordinal) {
				{ "hatchsite", HatchSiteHealth.Closed },
				{ "secold", SectionOldHealth.Closed },
				{ "shapes", ShapeHealth.Closed },
			};

		// One judge per check whose truth is the project, not a single drawing.
		static readonly Dictionary<string, Action<ProblemList, string, string>> _fromProject =
			new Dictionary<string, Action<ProblemList, string, string>>(StringComparer.Ordinal) {
				{ "oldkind", delegate(ProblemList l, string name, string path){ OldKindHealth.Problems(l, name, path); } },
				{ "typeprops", delegate(ProblemList l, string name, string path){ Core.Types.TypePropsHealth.Problems(l, name, path); } },
				{ "flightpaving", delegate(ProblemList l, string name, string path){ FlightAsPavingHealth.Closed(l, name, path, Db.GetDrawingCounts(path)); } },
			};

		// The project checks whose result is about the project as a whole rather than any one drawing.
		static readonly HashSet<string> _meta = new HashSet<string>(StringComparer.Ordinal) { "oldkind", "typeprops" };

		/// <summary>True when a check's problems are about the project rather than about any drawing - so the
		/// project-wide result stands for every drawing next to it.</summary>
		public static bool IsMeta(string check) { return !string.IsNullOrEmpty(check) && _meta.Contains(check); }

		/// <summary>Whether this check can be answered for a CLOSED drawing at all.</summary>
		public static bool CanJudgeClosed(string check) {
			return !string.IsNullOrEmpty(check) && (_fromFile.ContainsKey(check) || _fromProject.ContainsKey(check));
		}

		/// <summary>
		/// A project-wide check's own problems, asked with the drawing name taken from <c>path</c>.
		/// A check that is not project-wide gives an empty list.
		/// </summary>
		public static List<Problem> Meta(string check, string path, IEnumerable<string> muted) {
			ProblemList list = new ProblemList(muted ?? new string[0]);
			Action<ProblemList, string, string> ask;
			// A project check outside the meta set is not asked here, so it gives the empty list.
			if (IsMeta(check) && _fromProject.TryGetValue(check, out ask)) {
				// A null path gives an empty drawing name, and the judge still receives the null
				// path itself.
				try { ask(list, Path.GetFileNameWithoutExtension(path ?? ""), path); }
				catch (Exception ex) { Fault.Note("ClosedJudges.Meta — " + check + " · " + path, ex); }
			}
			return list.All();
		}

		/// <summary>
		/// One pass answering every check asked about <c>path</c>. Checks judged from the file share a single read of
		/// a background copy; checks judged from the project run over the project. A check asked for but without a
		/// judge, or whose judge failed, is listed as <i>cannot</i>, never as clean.
		/// </summary>
		public static ClosedRows.ReadResult Read(string path, IEnumerable<string> families, IEnumerable<string> muted) {
			ClosedRows.ReadResult result = new ClosedRows.ReadResult();
			// The muted items are copied once here and the same copy is handed to every list in
			// this pass.
			List<string> asked = new List<string>(muted ?? new string[0]);
			List<string> files = new List<string>();
			string name = Path.GetFileNameWithoutExtension(path ?? "");
			foreach (string check in families ?? new string[0]) {
				// A name present in both tables would be judged from the file only; the file table
				// is looked up first.
				if (_fromFile.ContainsKey(check)) { files.Add(check); continue; }
				Action<ProblemList, string, string> project;
				if (_fromProject.TryGetValue(check, out project)) {
					// Judged over the project, not over the file.
					ProblemList list = new ProblemList(asked);
					// The row is stored only when the judge returns, so a throwing judge leaves no
					// partial row behind.
					try { project(list, name, path); result.Rows[check] = list.All(); }
					catch (Exception ex) { Fault.Note("ClosedJudges — " + check + " on " + path, ex); result.Cannot.Add(check); }
					continue;
				}
				// Asked for but with no judge in either table, so reported as cannot rather than
				// as clean.
				result.Cannot.Add(check);
			}
			// No file checks were asked for, so no background copy is opened at all.
			if (files.Count == 0) return result;
			// A failure reading the file records Error and returns the rows gathered so far; file
			// checks that never got a row are not added to Cannot.
			try {
				using (Database db = new Database(false, true)) {
					SafeRead.Read(db, path, FileOpenMode.OpenForReadAndAllShare);
					// Closing input once the read is done detaches the file on disk, so the judges
					// below work on the memory copy alone and nothing stays locked while they run.
					db.CloseInput(true);
					foreach (string check in files) {
						ProblemList list = new ProblemList(asked);
						try {
							// A judge that returns null counts as no problems. Each problem passes
							// through the list so the muted items are honoured.
							foreach (Problem p in _fromFile[check](db, path) ?? new List<Problem>()) list.Add(p);
							result.Rows[check] = list.All();
						} catch (Exception ex) { Fault.Note("ClosedJudges — " + check + " on " + path, ex); result.Cannot.Add(check); }
					}
				}
			} catch (Exception ex) { result.Error = ex.Message; Fault.Note("ClosedJudges — " + path + " was not read", ex); }
			return result;
		}
	}
}
