/*
 * Sums bay counts by type, painted line length and per-item stop counts, and merges one tally into
 * another, so a zone tally and the site total are built by the same additions.
 */
using System; 
using System.Collections.Generic; 
namespace LandscapeSuite.Core.CarParks { 
// Aggregate of counts by type, with the same rule for one zone and the site total.
public sealed class CarParkTally { 
public int Std, Acc, Ev, Fam, Par; 
public double LineMm; 
public Dictionary<string, int> Stops = new Dictionary<string, int>(StringComparer.Ordinal); 
public Dictionary<string, string> StopNames = new Dictionary<string, string>(StringComparer.Ordinal);
public string Id = "", Name = ""; 
public int All => Std + Acc + Ev + Fam + Par; 
/// <summary>
/// AddStop files null and empty items under the empty key, so this counts both.
/// </summary>
public int StopsWithoutItem => Stops.TryGetValue("", out var n) ? n : 0;
public void AddStop(string item, int n = 1) { Stops.TryGetValue(item ?? "", out var cur); Stops[item ?? ""] = cur + n; }
public void Add(CarParkTally o) { if (o == null) return; Std += o.Std; Acc += o.Acc; Ev += o.Ev; Fam += o.Fam; Par += o.Par; LineMm += o.LineMm; foreach (var s in o.Stops) AddStop(s.Key, s.Value);
// The first name seen for a key is kept; later tallies never overwrite it.
foreach (var s in o.StopNames) if (!StopNames.ContainsKey(s.Key)) StopNames[s.Key] = s.Value; } 
/// <summary>
/// Any other kind string, including null, gives zero.
/// </summary>
public int Of(string kind) { switch (kind) { case "Standard": return Std; case "Accessible": return Acc; case "EV": return Ev; case "Family": return Fam; case "Parallel": return Par; default: return 0; } } 
} }
