using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Drawing.SiteUse {
	// One reading of the drawing gathered into what Site Use and Site Figures are computed
	// from.
	public sealed class SiteReading {
		public bool HasPlot;
		/// <summary>
		/// Set for a plot picked inside a block or xref, or whose object is gone.
		/// </summary>
		public bool PlotSnapshot;       // the recorded outline is what is measured
		public bool PlotGone;
		public int Buildings;           // building outlines picked in the drawing
		/// <summary>
		/// Of the buildings, those measured from the recorded outline.
		/// </summary>
		public int BuildingsSnapshot;
		public int Areas;
		public int Plants;
		public int PlantsNoCrown;
		public int Zones;
		public SiteInput Input = new SiteInput();
		/// <summary>
		/// Drawing unit to millimetres, 1 when it is not known.
		/// </summary>
		public double MmPerU = 1;
		public string Unit = "m";
		public List<string> Notes = new List<string>();
		public System.Collections.Generic.Dictionary<string, int> Worn = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
	}
}
