using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.SiteElements;
using System;

namespace LandscapeSuite.Drawing.SiteUse {
	// The site figures of one reading, shared by every asker for a short life, so a moved
	// plot is what the next read sees.
	public sealed class SiteNow {
		static readonly object Gate = new object();
		static SiteNow _last;
		public SiteReading Reading;
		public SiteResult Figures;
		public SiteUseRules Rules;
		public string AreaUnit = "m²";
		public double AreaFactor = 1;
		public DateTime At;

		public double Area(double raw) => raw * AreaFactor;

		public string Text(double raw) => Area(raw).ToString("#,##0.0", System.Globalization.CultureInfo.InvariantCulture);

		public static void Forget() { lock (Gate) _last = null; }

		public static SiteNow Get(double maxAgeSeconds = 3) {
			// A reading no older than maxAgeSeconds is handed back as it is; an older one is
			// measured anew.
			lock (Gate) if (_last != null && (DateTime.UtcNow - _last.At).TotalSeconds <= maxAgeSeconds) return _last;
			SiteNow s = null;
			try {
				Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
				if (doc == null) return null;
				SiteReading r = SiteRead.Now();
				if (r == null) return null;
				// Measuring runs outside the lock, so two askers at once may each measure and the
				// later one is kept.
				s = new SiteNow { Reading = r, Figures = SiteFigures.Measure(r.Input), Rules = SiteUseRules.Resolve(), At = DateTime.UtcNow };
				// The drawing's own unit per area and the user's chosen unit are each their own factor.
				try {
					double realPerUnit = CountEngine.JobAreaPerUnitOf(doc.Database);
					// Drawing units squared to real area, times the user's chosen unit: 1e-6 per
					// mm² and 1 per m² turns 2,000,000 mm² into 2.0 m².
					s.AreaFactor = realPerUnit * BillUnits.AreaFactor();
					s.AreaUnit = BillUnits.AreaWord();
				}
				catch { s.AreaFactor = 1; s.AreaUnit = "m²"; }
			}
			catch (Exception ex) {
				Fault.Note("SiteNow.Get — the site figures were not measured", ex);
				return null;
			}
			// A failed or empty reading returns before this point, so it never replaces the cached
			// one.
			lock (Gate) _last = s;
			return s;
		}
	}
}
