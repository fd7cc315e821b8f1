/*
 * Finds kerb runs whose stored detail level differs from the level the drawing's plot denominator
 * now gives, reports them as one health row, and redraws them on request. Stale collects the runs
 * inside the caller's transaction. Rows builds the report: a head with a "kerb:redraw" action and
 * one "kerb:show:" line per run. Door runs Stale again in its own committed transaction, then
 * passes each run to KerbRun.Relay, which clears the stored level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// Kerb runs whose stored detail level no longer matches the drawing's scale.
    /// </summary>
    internal static class KerbDetailHealth
    {
        /// <summary>The stale runs, each with the level it was drawn at; used by Rows and by Door.</summary>
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<RunRecord, string>> Stale(
                Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                out string now, out double den)
        {
            var stale = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<RunRecord, string>>();
            den = 0;
            // If reading the denominator throws, den stays 0 and the current level is derived from
            // 0.
            try { var vp = LandscapeSuite.Core.Ink.PlotDenominatorOf(db, out string _); den = vp; } catch { den = 0; }
            now = Core.Kerbs.KerbLevel.Of(den);
            foreach (var rec in RunRecords.ReadAll(db, tr))
            {
                if (rec.Kind != "kerb") continue;
                var rule = KerbRule.Parse(rec.Extra);
                // Runs are skipped when they have no level, when the level starts with "!", or
                // when it already equals the current level.
                if (string.IsNullOrEmpty(rule.Level) || rule.Level.StartsWith("!", StringComparison.Ordinal) || rule.Level == now) continue;
                // A run whose first piece handle no longer resolves is left out, so deleted runs
                // are not reported.
                if (rec.Pieces.Count == 0 || RunRecords.ByHandle(db, rec.Pieces[0].Handle).IsNull) continue;
                stale.Add(new System.Collections.Generic.KeyValuePair<RunRecord, string>(rec, rule.Level));
            }
            return stale;
        }

        internal static List<Problem> Rows(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, string path)
        {
            var rows = new List<Problem>();
            var stale = Stale(db, tr, out string now, out double den);
            // With nothing stale, no row is added and the caller gets an empty list.
            if (stale.Count == 0) return rows;

            // Count words follow the number: 1 gives "1 kerb run drawn at another scale", 3 gives
            // "3 kerb runs drawn at another scale".
            var head = KerbHealth.Row("detail", Severity.Decide,
                "Detail Level Out of Date · " + stale.Count + " — the drawing reads " + Core.Kerbs.KerbLevel.Words(now, den) + " now. Redraw draws " + (stale.Count == 1 ? "the run" : "them") + " so (the pieces are counted the same either way; one Ctrl+Z).",
                "Detail Level Out of Date", stale.Count == 1 ? "1 kerb run drawn at another scale" : stale.Count + " kerb runs drawn at another scale", path, "Redraw", "kerb:redraw");
            head.Lines = stale.Select(kv => new ProblemLine
            {
                Text = kv.Key.Name, Detail = "drawn " + Core.Kerbs.KerbLevel.Word(kv.Value) + ", now " + Core.Kerbs.KerbLevel.Word(now), Word = "Show",
                Door = "kerb:show:" + (kv.Key.Pieces.Count > 0 ? kv.Key.Pieces[0].Handle : kv.Key.EdgeHandle)
            }).ToList();
            rows.Add(head);
            return rows;
        }

        internal static void Door(string[] parts)
        {
            ActCommands.Run("LSRUNREDRAW", () =>
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<RunRecord> stale;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The records are copied to a list and the transaction is committed before any
                    // redraw starts.
                    stale = Stale(doc.Database, tr, out string _, out double _).Select(kv => kv.Key).ToList(); tr.Commit();
                }
                // Relay sets each rule's level to empty, and Stale skips empty levels, so redrawn
                // runs do not show up again.
                foreach (var rec in stale) KerbRun.Relay(doc, rec, rule => { rule.Level = ""; return "drawn at the drawing's detail level"; });
            });
        }
    }
}
