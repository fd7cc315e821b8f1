/*
 * Records and compares what a sheet's layout cuts out of its drawings, so a sheet can say in words
 * what has changed since it was issued. Now gathers the sheet and its shown xrefs through Sources.
 * From each it takes every model thing whose box touches a viewport frame (Inside, with frames
 * carried into xref space by IntoXref), plus the layout's paper things. For any drawing that is
 * not open, it falls back to the look RecordAtSave stored. KeepAtIssue stores a look as the
 * baseline, and Change compares it with a fresh look and renders the counts through Words. Looks
 * persist as project settings through Json and Read, keyed by sheet id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;
namespace LandscapeSuite.Core
{
public static partial class CutLook
{
/// <summary>
/// Settings key prefix, followed by the sheet id, for the look stored at issue; KeepAtIssue writes
/// it and Change reads it back as the baseline.
/// </summary>
public const string BaselineKey = "pj_issue_look_";
/// <summary>
/// Prefix, followed by the sheet id, for the per-drawing looks RecordAtSave writes, which Now uses
/// for any drawing it cannot open.
/// </summary>
public const string SavedKey = "pj_look_";

/// <summary>
/// Hook returning the drawing open at a path, or null; when unset or throwing, callers treat the
/// drawing as not open.
/// </summary>
public static Func<string, Drawing> OpenDrawing;

public sealed class Thing
{
/// <summary>
/// H keys the thing in a look, so things with an empty H are skipped everywhere; K leads Value, and
/// KindOfValue reads it back from there.
/// </summary>
public string H = "", K = "thing", P = "", B = "";
/// <summary>
/// Box corners in drawing units; the quick reject in Touches assumes X0&lt;=X1 and Y0&lt;=Y1.
/// </summary>
public double X0, Y0, X1, Y1;
// The fields that make a drawn thing what it is, as one comparable value.
public string Value { get { return K + "|" + P + "|" + B; } }
}

public sealed class Drawing
{
public string Path = "";
/// <summary>
/// Model things are filtered by viewport frames; Paper holds paper-space things per layout and
/// Frames the viewport outlines per layout, both with layout names matched case-insensitively.
/// </summary>
public List<Thing> Model = new List<Thing>();
public Dictionary<string, List<Thing>> Paper = new Dictionary<string, List<Thing>>(StringComparer.OrdinalIgnoreCase);
public Dictionary<string, List<ViewFrame>> Frames = new Dictionary<string, List<ViewFrame>>(StringComparer.OrdinalIgnoreCase);
}

public sealed class Look
{
/// <summary>
/// Set when at least one drawing's entry came from a stored save rather than an open drawing;
/// Change then appends its last-save note.
/// </summary>
public bool FromSave;
/// <summary>
/// Drawing path to (handle to Value); At holds, per path, the stamp passed to RecordAtSave, or
/// empty for a live read.
/// </summary>
public Dictionary<string, Dictionary<string, string>> Files = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
public Dictionary<string, string> At = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class Diff
{
public readonly Dictionary<string, int[]> ByKind = new Dictionary<string, int[]>(StringComparer.Ordinal); // [0] moved [1] changed [2] added [3] removed
/// <summary>
/// True when some kind's four counts sum above zero.
/// </summary>
public bool Any { get { return ByKind.Values.Any(v => v.Sum() > 0); } }
/// <summary>
/// Returns a kind's counts, adding a zeroed entry first, so callers can increment without checking.
/// </summary>
internal int[] Of(string k) { int[] v; if (!ByKind.TryGetValue(k, out v)) ByKind[k] = v = new[] {0, 0, 0, 0}; return v; }
}

// Every drawing a sheet's layout pulls in: the sheet with its own
// frames, and then each shown xref with those frames carried back
// through the placement transform. Only the sheet itself adds its
// paper-space things to the cut.
public sealed class Source { public string Path = ""; public List<ViewFrame> Frames = new List<ViewFrame>(); public bool Paper; }

/// <summary>
/// Paths of the current project's drawings; a database failure ends the scan and returns whatever
/// was gathered, possibly nothing.
/// </summary>
public static System.Func<List<string>> Listed = delegate
{
    var l = new List<string>();
    try { foreach (var row in Db.GetProjectDrawings(Db.CurrentProjectId())) if (row != null && !string.IsNullOrEmpty(row.Path)) l.Add(row.Path); } catch {}
    return l;
};

/// <summary>
/// Settable delegate, so Sources can be fed another reader of drawing facts.
/// </summary>
public static System.Func<string, DrawingFacts> FactsOf =
    delegate (string p) { return SheetFiles.FactsOf(p); };

/// <summary>
/// Order in which Words reports kinds; a kind not listed sorts after all of them.
/// </summary>
static readonly string[] KindOrder = new[] { "note", "hatch", "line", "dimension", "table", "leader", "block", "viewport", "image", "thing" };

/// <summary>
/// 32-bit FNV-1a over each part's characters, with 31 mixed in after every part so part boundaries
/// affect the hash; null parts count as empty, and the result is eight lowercase hex digits.
/// </summary>
public static string Sig(params string[] parts)
{
uint h = 2166136261u;
foreach (var part in parts ?? new string[0])
{
var text = part ?? "";
for (int i = 0; i < text.Length; i++) { h ^= text[i]; h *= 16777619u; }
h ^= 31u;
h *= 16777619u;
}
return h.ToString("x8", CultureInfo.InvariantCulture);
}

/// <summary>
/// Expresses v as a whole number of steps, e.g. v=12.34 and step=0.5 give 24.68, written "25";
/// exact halves go to the even neighbour, as Math.Round does by default. Non-finite values give
/// "~", and a step that is not positive or is NaN falls back to 1e-6.
/// </summary>
public static string Round(double v, double step)
{
if (double.IsNaN(v) || double.IsInfinity(v)) return "~";
if (!(step > 0)) step = 1e-6;
return Math.Round(v / step).ToString("0", CultureInfo.InvariantCulture);
}

/// <summary>
/// Position fingerprint of a box: its corners are rounded to mmUnit steps and then hashed, so
/// shifts under half a step usually keep the same value.
/// </summary>
public static string Place(double x0, double y0, double x1, double y1, double mmUnit)
{
return Sig(Round(x0, mmUnit), Round(y0, mmUnit), Round(x1, mmUnit), Round(y1, mmUnit));
}

/// <summary>
/// Separating-axis test between a frame polygon and an axis-aligned box. A bounding-box check
/// covers the box's own axes, then each frame edge's normal is tried, and any axis where the two
/// projections do not overlap proves the shapes are apart. The frame is read as convex; frames with
/// under three corners never touch. Shapes that only meet along an edge count as touching, because
/// the comparisons are strict.
/// </summary>
public static bool Touches(ViewFrame f, double x0, double y0, double x1, double y1)
{
if (f == null || f.Xs == null || f.Xs.Length < 3) return false;
double minX = f.Xs.Min(), maxX = f.Xs.Max(), minY = f.Ys.Min(), maxY = f.Ys.Max();
if (x1 < minX || x0 > maxX || y1 < minY || y0 > maxY) return false;
var bx = new[] { x0, x1, x1, x0 };
var by = new[] { y0, y0, y1, y1 };
int n = f.Xs.Length;
for (int i = 0; i < n; i++)
{
int j = (i + 1) % n;
// Normal of the edge from corner i to the next corner, wrapping from the last corner back to the
// first.
double ax = -(f.Ys[j] - f.Ys[i]), ay = f.Xs[j] - f.Xs[i];
double fMin = double.MaxValue, fMax = double.MinValue, bMin = double.MaxValue, bMax = double.MinValue;
for (int q = 0; q < n; q++)
{
double p = ax * f.Xs[q] + ay * f.Ys[q];
fMin = Math.Min(fMin, p);
fMax = Math.Max(fMax, p);
}
for (int q = 0; q < 4; q++)
{
double p = ax * bx[q] + ay * by[q];
bMin = Math.Min(bMin, p);
bMax = Math.Max(bMax, p);
}
if (bMax < fMin || bMin > fMax) return false;
}
return true;
}

/// <summary>
/// Maps handle to Value for every model thing whose box touches at least one frame. Having no
/// frames yields an empty result, not the whole model.
/// </summary>
public static Dictionary<string, string> Inside(IEnumerable<Thing> model, List<ViewFrame> frames)
{
var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
if (model == null || frames == null || frames.Count == 0) return found;
foreach (var t in model)
{
if (t == null || string.IsNullOrEmpty(t.H)) continue;
foreach (var f in frames)
{
if (Touches(f, t.X0, t.Y0, t.X1, t.Y1)) { found[t.H] = t.Value; break; }
}
}
return found;
}

/// <summary>
/// Carries a frame from sheet coordinates into an xref's own coordinates by inverting the placement
/// T, read as X=t0*x+t1*y+t4 and Y=t2*x+t3*y+t5. Example: T={2,0,0,2,10,0} has det 4, and corner
/// (14,6) gives dx=4, dy=6 and so (2,3). With no transform, fewer than six values or a near-zero
/// determinant, the corners are copied unchanged.
/// </summary>
public static ViewFrame IntoXref(ViewFrame f, XrefFact x)
{
if (f == null) return null;
var r = new ViewFrame { Layout = f.Layout, Scale = f.Scale, PaperArea = f.PaperArea, Xs = new double[f.Xs.Length], Ys = new double[f.Ys.Length] };
var t = x != null ? x.T : null;
double det = t != null && t.Length >= 6 ? t[0] * t[3] - t[1] * t[2] : 0;
for (int i = 0; i < f.Xs.Length; i++)
{
if (Math.Abs(det) < 1e-15) { r.Xs[i] = f.Xs[i]; r.Ys[i] = f.Ys[i]; continue; }
double dx = f.Xs[i] - t[4], dy = f.Ys[i] - t[5];
r.Xs[i] = (t[3] * dx - t[1] * dy) / det;
r.Ys[i] = (-t[2] * dx + t[0] * dy) / det;
}
return r;
}

/// <summary>
/// Lists the sheet itself first, always with Paper set. For a sheet drawing that has frames, it
/// then adds each shown xref not marked Theirs that resolves to a listed path, with its frames
/// carried into xref space. Facts are read only for a sheet or when no frames were given, and given
/// frames win over the facts' frames. Returns empty when the sheet lacks a path or layout.
/// </summary>
public static List<Source> Sources(ProjectSheet s, List<ViewFrame> ownFrames, Func<string, DrawingFacts> factsOf, List<string> listed)
{
var list = new List<Source>();
if (s == null || string.IsNullOrEmpty(s.Path) || string.IsNullOrEmpty(s.Layout)) return list;
bool sheet;
try { sheet = DrawingRole.IsSheet(s.Path); } catch { sheet = false; }
DrawingFacts facts = null;
if (sheet || ownFrames == null)
{
try { facts = factsOf != null ? factsOf(s.Path) : null; } catch { facts = null; }
}
var frames = ownFrames;
if (frames == null && facts != null) facts.LayoutFrames.TryGetValue(s.Layout, out frames);
list.Add(new Source { Path = s.Path, Frames = frames ?? new List<ViewFrame>(), Paper = true });
if (facts != null && sheet && frames != null && frames.Count > 0)
{
foreach (var shown in SheetFiles.ShownBy(facts, listed ?? new List<string>()))
{
if (shown.Theirs || shown.Xref == null || string.IsNullOrEmpty(shown.Listed)) continue;
var xref = shown.Xref;
list.Add(new Source { Path = shown.Listed, Frames = frames.Select(fr => IntoXref(fr, xref)).ToList(), Paper = false });
}
}
return list;
}

/// <summary>
/// One drawing's share of a look: model things inside the source's frames, plus, for a Paper
/// source, every paper thing on the layout, which overwrites a model entry with the same handle.
/// </summary>
public static Dictionary<string, string> Of(Drawing d, Source src, string layout)
{
var look = Inside(d != null ? d.Model : null, src != null ? src.Frames : null);
if (d != null && src != null && src.Paper)
{
List<Thing> paper;
if (d.Paper.TryGetValue(layout ?? "", out paper))
{
foreach (var t in paper)
if (t != null && !string.IsNullOrEmpty(t.H)) look[t.H] = t.Value;
}
}
return look;
}

/// <summary>
/// Current look of a sheet, per source drawing: read live when the drawing is open, otherwise
/// copied with its stamp from the stored save. Returns null if any source has neither.
/// </summary>
public static Look Now(ProjectSheet s)
{
if (s == null || string.IsNullOrEmpty(s.Id)) return null;
Drawing open = null;
try { open = OpenDrawing != null ? OpenDrawing(s.Path) : null; } catch { open = null; }
List<ViewFrame> frames = null;
if (open != null) open.Frames.TryGetValue(s.Layout ?? "", out frames);
bool sheet;
try { sheet = DrawingRole.IsSheet(s.Path); } catch { sheet = false; }
List<ViewFrame> own;
// A closed sheet drawing gets null frames, so Sources reads them from the file's facts; a closed
// non-sheet gets an empty list, leaving only its own source.
if (open == null) own = sheet ? null : new List<ViewFrame>();
else own = frames ?? new List<ViewFrame>();
var sources = Sources(s, own, FactsOf, Listed());
if (sources.Count == 0) return null;
Look saved = null;
var now = new Look();
foreach (var src in sources)
{
Drawing d = null;
if (XrefPaths.SamePath(src.Path, s.Path)) d = open;
else
{
try { d = OpenDrawing != null ? OpenDrawing(src.Path) : null; } catch { d = null; }
}
if (d != null)
{
now.Files[src.Path] = Of(d, src, s.Layout);
now.At[src.Path] = "";
continue;
}
// The stored save is read at most once, and only when some source drawing is not open.
if (saved == null) saved = Read(Db.GetSetting(SavedKey + s.Id));
// Stored paths are matched with SamePath rather than as exact keys.
string key = saved == null ? null : saved.Files.Keys.FirstOrDefault(k => XrefPaths.SamePath(k, src.Path));
if (key == null) return null;
now.Files[src.Path] = saved.Files[key];
string at;
saved.At.TryGetValue(key, out at);
now.At[src.Path] = at ?? "";
now.FromSave = true;
}
return now;
}

/// <summary>
/// When no look can be taken an empty string is stored, which Read turns into null, so Change then
/// reports nothing.
/// </summary>
public static void KeepAtIssue(ProjectSheet s)
{
if (s == null || string.IsNullOrEmpty(s.Id)) return;
var look = Now(s);
Db.SetSetting(BaselineKey + s.Id, look == null ? "" : Json(look));
}

/// <summary>
/// Updates the stored look of every sheet that draws on d. Its own sheets use d's in-memory frames,
/// while other sheet drawings take frames from their facts and reach d as a shown xref. Entries
/// under any path SamePath equates with d are replaced by one under d.Path. A failure on one sheet
/// is logged and the loop goes on, and the method returns the count of sheets updated.
/// </summary>
public static int RecordAtSave(Drawing d, IEnumerable<ProjectSheet> sheets, string at)
{
if (d == null || string.IsNullOrEmpty(d.Path)) return 0;
int recorded = 0;
var listed = Listed();
foreach (var sheet in sheets ?? new List<ProjectSheet>())
{
if (sheet == null || string.IsNullOrEmpty(sheet.Id) || string.IsNullOrEmpty(sheet.Path)) continue;
bool own = XrefPaths.SamePath(sheet.Path, d.Path);
// Another drawing's sheet can only cut d through an xref, and Sources follows xrefs only for sheet
// drawings.
if (!own && !DrawingRole.IsSheet(sheet.Path)) continue;
List<ViewFrame> frames = null;
if (own)
{
d.Frames.TryGetValue(sheet.Layout ?? "", out frames);
frames = frames ?? new List<ViewFrame>();
}
var src = Sources(sheet, frames, FactsOf, listed).FirstOrDefault(x => XrefPaths.SamePath(x.Path, d.Path));
if (src == null) continue;
try
{
var look = Read(Db.GetSetting(SavedKey + sheet.Id)) ?? new Look();
foreach (var old in look.Files.Keys.Where(k => XrefPaths.SamePath(k, d.Path)).ToList())
{
look.Files.Remove(old);
look.At.Remove(old);
}
look.Files[d.Path] = Of(d, src, sheet.Layout);
look.At[d.Path] = at ?? "";
Db.SetSetting(SavedKey + sheet.Id, Json(look));
recorded++;
}
catch (Exception ex)
{
Fault.Note("CutLook.RecordAtSave — " + sheet.Layout, ex);
}
}
return recorded;
}

/// <summary>
/// Leading kind of a Value, e.g. "line|a|b" gives "line"; a string with no bar comes back whole,
/// and null gives "thing".
/// </summary>
static string KindOfValue(string v)
{
int bar = (v ?? "").IndexOf('|');
if (bar >= 0) return v.Substring(0, bar);
return v ?? "thing";
}

/// <summary>
/// Only hatch has an irregular plural, and a count of zero takes the plural.
/// </summary>
static string Noun(string k, int n)
{
if (n == 1) return k;
if (k == "hatch") return "hatches";
return k + "s";
}

/// <summary>
/// Turns a diff into a short phrase, kinds in KindOrder, and pairs adds and removes of a kind as
/// redrawn: counts {0,2,3,1} for line give "2 lines changed, 1 line redrawn, 2 lines added". Past
/// four phrases the rest collapse, so six phrases end with ", +2 more".
/// </summary>
public static string Words(Diff d)
{
if (d == null || !d.Any) return "";
var parts = new List<string>();
foreach (var k in d.ByKind.Keys.OrderBy(x => { int i = Array.IndexOf(KindOrder, x); return i >= 0 ? i : 99; }).ToList())
{
var c = d.ByKind[k];
int redrawn = Math.Min(c[2], c[3]);
if (c[0] > 0) parts.Add(c[0] + " " + Noun(k, c[0]) + " moved");
if (c[1] > 0) parts.Add(c[1] + " " + Noun(k, c[1]) + (k == "note" ? " edited" : " changed"));
if (redrawn > 0) parts.Add(redrawn + " " + Noun(k, redrawn) + " redrawn");
if (c[2] - redrawn > 0) parts.Add((c[2] - redrawn) + " " + Noun(k, c[2] - redrawn) + " added");
if (c[3] - redrawn > 0) parts.Add((c[3] - redrawn) + " " + Noun(k, c[3] - redrawn) + " removed");
}
if (parts.Count <= 4) return string.Join(", ", parts.ToArray());
return string.Join(", ", parts.Take(4).ToArray()) + ", +" + (parts.Count - 4) + " more";
}

/// <summary>
/// Null when there is no baseline or no current look, empty when nothing differs.
/// </summary>
public static string Change(ProjectSheet s)
{
if (s == null || string.IsNullOrEmpty(s.Id)) return null;
Look then;
try { then = Read(Db.GetSetting(BaselineKey + s.Id)); } catch { return null; }
if (then == null) return null;
var now = Now(s);
if (now == null) return null;
var words = Words(Compare(then, now, Counted(s, then, now)));
if (words.Length == 0) return "";
return words + (now.FromSave ? " · as of its last save" : "");
}

/// <summary>
/// Handles from the sheet's issued cut and from the count rows of every drawing in either look;
/// each read that fails is skipped.
/// </summary>
static HashSet<string> Counted(ProjectSheet s, Look then, Look now)
{
var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
try
{
var cut = Db.GetSetting("pj_issue_cut_" + s.Id);
if (!string.IsNullOrEmpty(cut))
{
// The second field of each cut item carries its handles; an item with one field adds nothing.
foreach (var file in IssueFiles.ReadCutItems(cut))
foreach (var item in file.Value)
AddHandles(handles, item.Length > 1 ? item[1] : "");
}
}
catch {}
var paths = new HashSet<string>(then.Files.Keys, StringComparer.OrdinalIgnoreCase);
foreach (var p in now.Files.Keys) paths.Add(p);
foreach (var p in paths)
{
try
{
foreach (var row in Db.GetDrawingCounts(p) ?? new List<DrawingCountRow>()) AddHandles(handles, row.Handles);
}
catch {}
}
return handles;
}

/// <summary>
/// Adds each hex handle from a space- or comma-separated list, dropping any '@' suffix: "1A3F@2,
/// 2B, x9" adds 1A3F and 2B.
/// </summary>
static void AddHandles(HashSet<string> h, string handles)
{
foreach (var part in (handles ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
{
int at = part.IndexOf('@');
var handle = at < 0 ? part : part.Substring(0, at);
if (handle.Length > 0 && handle.All(Uri.IsHexDigit)) h.Add(handle);
}
}

/// <summary>
/// Writes {"files":[{path, at, things}]}, where things holds handle=value pairs joined by ';'; a
/// null look gives an empty files array, and FromSave is not written.
/// </summary>
public static string Json(Look l)
{
var sb = new StringBuilder("{\"files\":[");
int n = 0;
foreach (var file in l == null ? new Dictionary<string, Dictionary<string, string>>() : l.Files)
{
if (n++ > 0) sb.Append(',');
sb.Append('{');
LandscapeSuite.Core.Json.Prop(sb, "path", file.Key, true);
string at = "";
if (l.At != null) l.At.TryGetValue(file.Key, out at);
LandscapeSuite.Core.Json.Prop(sb, "at", at ?? "", true);
var things = new StringBuilder();
foreach (var t in file.Value)
{
if (things.Length > 0) things.Append(';');
things.Append(t.Key).Append('=').Append(t.Value);
}
LandscapeSuite.Core.Json.Prop(sb, "things", things.ToString(), false);
sb.Append('}');
}
sb.Append("]}");
return sb.ToString();
}

/// <summary>
/// Each pair splits at its first '='; pairs with no '=' or an empty key are dropped, and files
/// without a path are skipped. Blank text, unparsable JSON or a missing files array give null.
/// </summary>
public static Look Read(string json)
{
if (string.IsNullOrWhiteSpace(json)) return null;
try
{
var root = LandscapeSuite.Core.Json.Parse(json);
var files = root == null ? null : root["files"];
if (files == null || files.Items == null) return null;
var look = new Look();
foreach (LandscapeSuite.Core.Json.Node f in files.Items)
{
string path = f["path"] == null ? null : f["path"].AsString;
if (string.IsNullOrEmpty(path)) continue;
var things = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
string text = f["things"] != null ? f["things"].AsString ?? "" : "";
foreach (var pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
{
int eq = pair.IndexOf('=');
if (eq > 0) things[pair.Substring(0, eq)] = pair.Substring(eq + 1);
}
look.Files[path] = things;
look.At[path] = f["at"] != null ? f["at"].AsString ?? "" : "";
}
return look;
}
catch { return null; }
}
}
}
