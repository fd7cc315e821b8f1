using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteUse;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// A placing ghost's working zones (the room a bench, a bin or a bollard needs round it, as
    /// WorkingZones works them out), drawn as transient outlines where the ghost stands now.
    /// </summary>
    internal sealed class ZoneGhost : IDisposable
    {
        private readonly PlacingType _t;
        private readonly double _mmPerU;
        private readonly ClearanceTiers _tiers;
        private readonly List<Entity> _g = new List<Entity>();

        private ZoneGhost(PlacingType t, double mmPerU, ClearanceTiers tiers)
        { _t = t; _mmPerU = mmPerU; _tiers = tiers; }

        /// <summary>The zone ghost of a type, or null when its shelf carries no zone rule.</summary>
        public static ZoneGhost For(PlacingType t, double mmPerU)
        {
            if (t == null || !(mmPerU > 0) || !WorkingZones.HasZone(t.Shelf)) return null;
            ClearanceTiers tiers;
            try { tiers = ClearanceTiers.Resolve(); } catch { tiers = new ClearanceTiers(); }
            return new ZoneGhost(t, mmPerU, tiers);
        }

        /// <summary>Draws the zones round the ghost block where it stands now.</summary>
        public void At(BlockReference ghost)
        {
            Clear();
            if (ghost == null) return;
            try
            {
                var piece = WorkingZoneRead.PieceOf(ghost, _t.Shelf, _t.Name);
                if (piece == null) return;
                if (_t.SymDef != null && !string.IsNullOrEmpty(_t.SymDef.PlacementSizeId)) piece.SizeId = _t.SymDef.PlacementSizeId;
                var tm = TransientManager.CurrentTransientManager;
                var ints = new IntegerCollection();
                double z = ghost.Position.Z;
                foreach (var zone in WorkingZones.Of(piece, _tiers, _mmPerU))
                {
                    if (zone.Outline == null || zone.Outline.Count < 3) continue;
                    var pl = new Polyline();
                    for (int i = 0; i < zone.Outline.Count; i++)
                        pl.AddVertexAt(i, new Point2d(zone.Outline[i].X, zone.Outline[i].Y), 0, 0, 0);
                    pl.Closed = true;
                    pl.Elevation = z;
                    pl.ColorIndex = 4;
                    tm.AddTransient(pl, TransientDrawingMode.DirectShortTerm, 128, ints);
                    _g.Add(pl);
                }
            }
            catch (Exception ex) { Fault.Note("ZoneGhost — the working zone was not drawn", ex); }
        }

        private void Clear()
        {
            if (_g.Count == 0) return;
            var tm = TransientManager.CurrentTransientManager;
            var ints = new IntegerCollection();
            foreach (var e in _g) TransientGraveyard.EraseAndBury(tm, e, ints);
            _g.Clear();
        }

        public void Dispose() { Clear(); }
    }
}
