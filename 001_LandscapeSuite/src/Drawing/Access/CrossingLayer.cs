/*
 * Lays a crossing inside the caller's transaction from two edge clicks and a path centreline. It
 * returns the new record's id, or "" with the reason in why. The site comes from the path; when no
 * aisle width is given, the width is probed across from the near edge. The type comes from kind or
 * from the car-park profile, and the engine's verdict can refuse the crossing before anything is
 * written. The record then keeps the edge found under the near click and is drawn into model
 * space. Any warnings from the drawing step come back in why even when an id is returned.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>Lays a crossing for a caller that holds a path: the two edge
    /// clicks and the path's centreline give the site; the aisle's width is
    /// the caller's, or probed across from the near edge. The cells come from
    /// the car-park profile, the kind overriding the type where given.
    /// Stateless: transaction in, record id out.</summary>
    public sealed class CrossingLayer : ICrossingLayer
    {
        public string Lay(Database db, Transaction tr,
            LayPt edgeA, LayPt edgeB, IList<LayPt> pathCentreline, double widthMm,
            out string why, double aisleMm = 0.0, string kind = null)
        {
            why = "";
            if (db == null || tr == null)
            {
                why = "no drawing to lay it in";
                return "";
            }
            try
            {
                double mmPerU = ThumbnailService.MmPerUnitOf(db);
                // The negated test catches NaN as well as zero and negative scales.
                if (!(mmPerU > 0.0)) mmPerU = 1.0;
                CrossingSite site = CrossingApi.SiteFromPath(edgeA, edgeB,
                    pathCentreline, aisleMm, out why);
                // When the site is null, why has already been set by SiteFromPath.
                if (site == null)
                    return "";

                // A zero, negative or NaN width means the aisle was not given, so it is measured.
                if (!(site.AisleMm > 0.0))
                {
                    LayPt local = site.PathLocal;
                    // The path-local point, taken to world and made relative to A, gives the
                    // direction the probe marches across the aisle.
                    LayPt marchW = site.ToWorld(local) - site.A;
                    double up = CrossingPlacer.ProbeIn(db, tr, site.A, marchW, mmPerU);
                    if (up <= 0.0)
                    {
                        why = "no far edge found across the aisle within 20 m — give the aisle's width";
                        return "";
                    }
                    // The probe's answer is scaled by the local Y to give the width in mm; for
                    // example, up 2 and Y 3000 give 6000.
                    site.AisleMm = up * local.Y;
                }

                // the profile's cells, the kind override where given
                string key2;
                CarParkProfile prof = CarParkProfile.Resolve(out key2);
                CrossingType typ;
                // A kind that is null or does not parse falls back to the profile's own type.
                CrossingType baseTyp = CrossingTypes.TryParse(kind, out typ)
                    ? typ : CrossingCells.FromProfile(prof).Type;
                // the cells bound to the type laid
                CrossingCells cells = CrossingPlacer.TypeCells(baseTyp, prof).Copy();
                if (widthMm > 0.0)
                    cells.WidthMm = widthMm;

                CrossingResult res = CrossingEngine.Lay(site, cells);
                // Same refusal as the jig, with lengths given in whole mm.
                if (res.Verdict == "none" || res.Verdict == "skew")
                {
                    why = CrossingEngine.Line(res, v => v.ToString("0") + " mm");
                    return "";
                }

                string edgeHandle;
                string edgeLayer;
                CrossingPlacer.EdgeUnder(db, tr, site.A, mmPerU, out edgeHandle, out edgeLayer);

                CrossingRecord rec = new CrossingRecord
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = NextName(db, tr),
                    JobId = CrossingPlacer.JobId(),
                    Site = site,
                    Cells = cells,
                    Own = false,
                    MmPerUnit = mmPerU,
                    EdgeHandle = edgeHandle,
                    EdgeLayer = edgeLayer,
                };

                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                List<string> warn = new List<string>();
                CrossingPlacer.Draw(db, tr, ms, rec, mmPerU, warn);
                // A non-empty why with a returned id means the crossing was laid with warnings, so
                // callers should test the id rather than why.
                why = warn.Count > 0 ? string.Join(" ", warn.ToArray()) : "";
                return rec.Id;
            }
            catch (Exception ex)
            {
                // On failure the error is noted and "" is returned; committing or aborting the
                // transaction stays with the caller.
                Fault.Note("CrossingLayer.Lay", ex);
                why = "the crossing could not be laid — " + ex.Message;
                return "";
            }
        }

        private static string NextName(Database db, Transaction tr)
        {
            // Names already in the drawing are compared without regard to case, so the next name
            // cannot clash by case alone.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CrossingRecord x in CrossingPlacer.ReadAll(db, tr))
                used.Add(x.Name);
            return CrossingRecord.NextName(used);
        }
    }
}
