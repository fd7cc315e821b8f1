using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static class HatchImporter
    {
        public static string HatchesDir => LibraryHome.Dir(LibraryHome.Kind.Hatches);

        // ---- .pat files ---------------------------------------------------

        public class PatDef { public string Name; public string Body; } // Body: the '*' header line and its data lines

        /// <summary>
        /// Parse a .pat file into its pattern definitions. Returns nothing if
        /// the file has no *-headers (then it is treated as raw data lines and
        /// the caller decides how to name it).
        /// </summary>
        public static List<PatDef> ParsePat(string path)
        {
            // Rules: lines before the first '*' header are dropped. A header whose name sanitizes
            // to nothing drops its own data lines too, up to the next header. A file with no
            // header yields an empty list. Duplicate names are all kept.
            var defs = new List<PatDef>();
            PatDef cur = null; var body = new System.Text.StringBuilder();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.TrimEnd(); // .pat is case-insensitive; keep as written
                if (line.TrimStart().StartsWith("*"))
                {
                    if (cur != null) { cur.Body = body.ToString(); defs.Add(cur); }
                    body = new System.Text.StringBuilder();
                    string head = line.TrimStart().Substring(1);
                    int comma = head.IndexOf(',');
                    string nm = (comma >= 0 ? head.Substring(0, comma) : head).Trim();
                    // Names are upper-cased after sanitizing. Example: "*brick 2x, Bricks" becomes
                    // BRICK_2X.
                    nm = Sanitize(nm).ToUpperInvariant();
                    cur = nm.Length > 0 ? new PatDef { Name = nm } : null;
                    // The header line is stored exactly as read; FilePattern replaces its name
                    // when writing.
                    if (cur != null) body.AppendLine(line); // header rewritten on write
                }
                else if (cur != null)
                {
                    body.AppendLine(line);
                }
            }
            // Flushes the last definition, which no following header closes.
            if (cur != null) { cur.Body = body.ToString(); defs.Add(cur); }
            return defs;
        }

        /// <summary>
        /// Write <paramref name="def"/> as Name.pat in the Hatches folder, with
        /// its header renamed to the definition's Name, and return the
        /// library-relative path, or null for AutoCAD's own patterns.
        /// </summary>
        public static string FilePattern(PatDef def)
        {
            if (def == null) return null;
            // For AutoCAD's own patterns nothing is written and the support path is left
            // untouched.
            if (AcadPatterns.IsAcad(def.Name)) return null; // AutoCAD already knows it
            Directory.CreateDirectory(HatchesDir);
            // An existing file of the same name is overwritten.
            string file = Path.Combine(HatchesDir, def.Name + ".pat");
            // Keep the original body; only rewrite the leading name.
            string[] lines = def.Body.Replace("\r", "").Split('\n');
            var sb = new System.Text.StringBuilder();
            bool wrote = false;
            foreach (string l in lines)
            {
                // Only the first header is renamed. The text from its comma on, the description,
                // is kept.
                if (!wrote && l.TrimStart().StartsWith("*"))
                {
                    int comma = l.IndexOf(',');
                    sb.AppendLine("*" + def.Name + (comma >= 0 ? l.Substring(comma) : ""));
                    wrote = true;
                }
                else if (l.Length > 0) sb.AppendLine(l);
            }
            // Written as ASCII, so any character outside ASCII is stored as '?'.
            File.WriteAllText(file, sb.ToString(), System.Text.Encoding.ASCII);
            // Puts the folder on the search path so the new file resolves by name.
            EnsureSupportPath();
            return LibraryHome.Rel(file);
        }

        public static string LinetypesDir => LibraryHome.Dir(LibraryHome.Kind.Linetypes);

        /// <summary>
        /// Make sure the Library's <c>Hatches\</c> and <c>Linetypes\</c> folders
        /// exist and, in a session with an editor, are on AutoCAD's Support File
        /// Search Path, so the patterns stored there resolve by name.
        /// </summary>
        public static void EnsureSupportPath()
        {
            // Failures are only logged, so importing a pattern never fails because of the search
            // path.
            try
            {
                Directory.CreateDirectory(HatchesDir);
                Directory.CreateDirectory(LinetypesDir);
                // A headless run has no session preferences to change.
                if (PluginEntry.Headless) return;
                ApplySupportPath();
            }
            catch (Exception ex) { Fault.Note("HatchImporter.EnsureSupportPath — custom .pat patterns will NOT resolve; add <library>\\Hatches under OPTIONS → Files → Support File Search Path", ex); }
        }

        /// <summary>
        /// Whether the session's Support File Search Path already reaches
        /// <paramref name="dir"/>. <c>null</c> when there is no dir, when the
        /// run is headless, or when the path could not be read.
        /// </summary>
        public static bool? SupportPathHolds(string dir)
        {
            // The result has three states: true, false, or null when the answer could not be
            // found.
            if (string.IsNullOrEmpty(dir)) return null;
            try
            {
                if (PluginEntry.Headless) return null;
                string sp = ReadSupportPath();
                return sp == null ? (bool?)null : JobPatternReach.PathHolds(sp, dir);
            }
            catch (Exception ex) { Fault.Note("HatchImporter.SupportPathHolds — the support path could not be read", ex); return null; }
        }

        /// <summary>
        /// The session's Support File Search Path, read late-bound.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReadSupportPath()
        {
            dynamic prefs = Application.Preferences;
            return (string)prefs.Files.SupportPath;
        }

        /// <summary>
        /// Rebuild the session's search path so it carries the Library's
        /// <c>Hatches\</c> and <c>Linetypes\</c> folders and this machine's
        /// pattern folders, and write it back only when it changed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ApplySupportPath()
        {
            dynamic prefs = Application.Preferences;
            string cur = (string)prefs.Files.SupportPath;

            ThisPc.EnsurePatterns();
            string want = LibraryHome.SupportPath(cur,
                LibraryHome.MovedFrom(Db.LibraryRoot), HatchesDir, LinetypesDir,
                ThisPc.OldPatterns, ThisPc.Patterns);
            // This step runs after the Library folders are merged in, so it sees the final list.
            want = ThisPc.SupportPathAfterVerdra(want);

            // Compared against a fresh read, ordinally. The preference is written only when the
            // text actually differs.
            if (!string.Equals(want, (string)prefs.Files.SupportPath, StringComparison.Ordinal))
                prefs.Files.SupportPath = want;
        }

        // ---- Hatch entity capture ----------------------------------------

        public class Captured
        {
            public string Pattern;
            public double Scale = 1.0;      // pattern scale
            public double AngleDeg;
            public string Color;            // "ByLayer" | "ByBlock" | "N" | "#RRGGBB"
            public bool IsCustom;
            /// <summary>
            /// The raw PatternType (UserDefined / PreDefined / CustomDefined).
            /// </summary>
            public HatchPatternType Type = HatchPatternType.PreDefined;
            public bool PatOnDisk;          // .pat file is present in Hatches
            public string PatText;          // the pattern's OWN lines, for exact replay
        }

        public static Captured Capture(Hatch h)
        {
            if (h == null) return null;
            var c = new Captured
            {
                Pattern = h.PatternName,
                Scale = h.PatternScale,
                AngleDeg = h.PatternAngle * 180.0 / Math.PI,
                Color = ColorToSpec(h.Color),
                IsCustom = h.PatternType == HatchPatternType.CustomDefined,
                Type = h.PatternType,
            };
            // Present in the library's Hatches folder under its own name.
            c.PatOnDisk = File.Exists(Path.Combine(HatchesDir, c.Pattern + ".pat"));

            // A genuinely custom hatch defines its own lines in the drawing.
            // Serialise those, so re-imported geometry matches the original.
            if (c.IsCustom)
            {
                try
                {
                    var defs = new List<PatWriter.Line>();
                    int n = h.NumberOfPatternDefinitions;
                    for (int i = 0; i < n; i++)
                    {
                        var pd = h.GetPatternDefinitionAt(i);
                        var dashes = new List<double>();
                        foreach (double d in pd.GetDashes()) dashes.Add(d);
                        defs.Add(new PatWriter.Line
                        {
                            Angle = pd.Angle, BaseX = pd.BaseX, BaseY = pd.BaseY,
                            OffsetX = pd.OffsetX, OffsetY = pd.OffsetY,
                            Dashes = dashes.ToArray(),
                        });
                    }
                    c.PatText = PatWriter.Text(c.Pattern, defs, h.PatternScale, h.PatternAngle);
                }
                catch (Exception ex)
                {
                    // On failure PatText stays null and the rest of the capture is still returned.
                    Fault.Note("HatchImporter.Capture — the pattern's own lines were not read", ex);
                }
            }
            return c;
        }

        /// <summary>
        /// AutoCAD's own answer to "would this pattern draw" -- the same file
        /// search the drawing itself uses for a .pat.
        /// </summary>
        public static bool PatternFound(string pattern, Database db)
        {
            if (string.IsNullOrEmpty(pattern)) return false;
            try
            {
                string pat = pattern + ".pat";
                // This library's pattern must not count unless AutoCAD itself sees it.
                return !string.IsNullOrEmpty(HostApplicationServices.Current.FindFile(pat, db, FindFileHint.PatternFile));
            }
            catch { return false; }
        }

        public static Captured FromDrawing()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            // The first Editor call may have no document focus yet.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            Editor ed = doc.Editor;
            var opts = new PromptEntityOptions("\n" + Brand.LinePrefix + " Pick a hatch to capture as a symbol: ");
            opts.SetRejectMessage("\nThat is not a hatch.");
            opts.AddAllowedClass(typeof(Hatch), true);
            PromptEntityResult res = ed.GetEntity(opts);
            // A cancelled or failed pick returns null.
            if (res.Status != PromptStatus.OK) return null;

            using (UndoGroup.ReadLock(doc))
            using (Transaction t = doc.Database.TransactionManager.StartTransaction())
            {
                var h = t.GetObject(res.ObjectId, OpenMode.ForRead) as Hatch;
                if (h == null) return null;
                Captured c = Capture(h);
                // Committed even though nothing changed, so the read-only transaction ends
                // normally.
                t.Commit();
                return c;
            }
        }

        /// <summary>
        /// Grows or shrinks the swatch square until a hatch over it explodes to roughly 28 lines.
        /// At most three tries, and the side is returned as it stands after the last one.
        /// </summary>
        public static double SwatchSide(string pattern, double scale, double angleDeg)
        {
            // Room for ~6 repeats of the pattern, so the swatch shows it as it
            // really appears rather than as a solid close-up.
            double basis = Math.Max(10.0, Math.Max(0.001, scale) * 6.0);
            const double aim = 28.0;
            double side = basis;
            for (int i = 0; i < 3; i++)
            {
                int n = CountHatchLines(pattern, scale, angleDeg, side);
                // Both -1 (cannot tell) and 0 (no UCS change allowed now) end here and keep the
                // current side.
                if (n <= 0) return side;                       // nothing to size by
                // The accepted band is 0.7 to 1.6 times the aim, i.e. 19.6 to 44.8 lines.
                if (n >= 19.6 && n <= 44.8) break;             // close enough to the aim
                // The square root damps each step. Example: 112 lines gives k = sqrt(28/112) =
                // 0.5, so the side halves; 7 lines gives k = 2.
                double k = Math.Sqrt(aim / n);
                k = Math.Max(0.2, Math.Min(5.0, k));           // one step cannot jump too far
                // The side never leaves 0.02 to 50 times the basis, so with basis 10 it stays
                // within 0.2 to 500.
                side = Math.Max(0.02 * basis, Math.Min(50.0 * basis, side * k));
            }
            return side;
        }

        /// <summary>
        /// Lines a hatch over a square of the given side actually produces --
        /// counted from the exploded hatch itself. -1 when it cannot be told.
        /// </summary>
        private static int CountHatchLines(string pattern, double scale, double angleDeg, double side)
        {
            // The working database is pointed at a scratch database below, so
            // the caller's one is saved and put back afterwards.
            var savedDb = HostApplicationServices.WorkingDatabase;
            Document savedDoc; Matrix3d savedUcs; bool savedUcsSet;
            // The preview is drawn in world coordinates. The caller's UCS is saved here and put
            // back in the finally block.
            try { savedUcsSet = ThumbnailService.ForceWorldUcs(out savedDoc, out savedUcs); }
            catch (ThumbnailService.UcsNotNowException) { return 0; } // no lines -> no fit
            try
            {
            EnsureSupportPath(); // custom patterns resolve through the support path
            using (Database tmp = ThumbnailService.NewPreviewDb())
            using (Transaction tr = tmp.TransactionManager.StartTransaction())
            {
                HostApplicationServices.WorkingDatabase = tmp;
                try
                {
                BlockTable bt = (BlockTable)tr.GetObject(tmp.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var pl = new Polyline(4);
                pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(side, 0), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(side, side), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(0, side), 0, 0, 0);
                pl.Closed = true;
                ObjectId ptid = ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);

                Hatch h = new Hatch();
                ms.AppendEntity(h);
                tr.AddNewlyCreatedDBObject(h, true);
                h.SetDatabaseDefaults();
                if (scale > 0) h.PatternScale = scale;
                // The standard pattern lookup is tried first. CustomDefined is the fallback that
                // searches for a .pat by name on the support path.
                try { h.SetHatchPattern(HatchPatternType.PreDefined, pattern); }
                catch
                {
                    try { h.SetHatchPattern(HatchPatternType.CustomDefined, pattern); }
                    catch { tr.Commit(); return -1; }
                }
                // Convert degrees -> radians.
                try { h.PatternAngle = angleDeg * Math.PI / 180.0; } catch { }
                h.AppendLoop(HatchLoopTypes.Default,
                             new ObjectIdCollection(new ObjectId[] { ptid }));
                h.EvaluateHatch(false);

                int n = 0;
                try
                {
                    var exploded = new DBObjectCollection();
                    h.Explode(exploded);
                    foreach (DBObject o in exploded)
                    {
                        // Dots in a pattern explode to points, so points count alongside lines.
                        // Every exploded object is disposed because none is added to a database.
                        if (o is Line || o is DBPoint) n++;
                        o.Dispose();
                    }
                }
                catch { }
                tr.Commit();
                return n;
                }
                finally { HostApplicationServices.WorkingDatabase = savedDb; }
            }
            }
            catch { return -1; }
            finally
            {
                // Runs on every exit path, including the early returns, so the session goes back
                // to the caller's database.
                try { HostApplicationServices.WorkingDatabase = savedDb; }
                catch (Exception ex) { Fault.Note("HatchImporter.CountHatchLines — WorkingDatabase NOT restored; the session is left on a scratch database", ex); }
                ThumbnailService.RestoreUcs(savedDoc, savedUcs, savedUcsSet);
            }
        }

        // ---- Color spec round-trip ---------------------------------------

        public static string ColorToSpec(Color c)
        {
            try
            {
                // A missing colour is reported as ByLayer, and so is any failure while reading it.
                if (c == null || c.IsByLayer) return "ByLayer";
                if (c.IsByBlock) return "ByBlock";
                // ACI colours become their number, e.g. "1". True colours become hex, e.g.
                // "#FF8000".
                if (c.ColorMethod == ColorMethod.ByAci) return c.ColorIndex.ToString();
                System.Drawing.Color d = c.ColorValue;
                return "#" + d.R.ToString("X2") + d.G.ToString("X2") + d.B.ToString("X2");
            }
            catch { return "ByLayer"; }
        }

        public static Color SpecToColor(string spec)
        {
            try
            {
                string s = (spec ?? "").Trim();
                // ByLayer, or an empty spec, maps to null, meaning no explicit colour.
                if (s.Length == 0 || s.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return null;
                if (s.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByBlock, 0);
                // Only the exact "#RRGGBB" form is read. Bad hex digits throw and end as null.
                if (s.StartsWith("#") && s.Length == 7)
                    return Color.FromRgb(Convert.ToByte(s.Substring(1, 2), 16),
                                         Convert.ToByte(s.Substring(3, 2), 16),
                                         Convert.ToByte(s.Substring(5, 2), 16));
                // Index 0 and anything above 255 are not accepted as ACI and fall through to null.
                if (short.TryParse(s, out short ci) && ci >= 1 && ci <= 255) return Color.FromColorIndex(ColorMethod.ByAci, ci);
            }
            catch { }
            return null;
        }

        // Folds a pattern name to letters, digits, '_' and '-', every other
        // character becoming '_', with leading and trailing '_' trimmed.
        internal static string Sanitize(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            // Example: " *Brick 2x* " becomes "Brick_2x", since the outer underscores are trimmed.
            // A name of symbols only becomes empty.
            return sb.ToString().Trim('_');
        }
    }
}
