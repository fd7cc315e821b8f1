// Stand-in for the AutoCAD API: a drawing exchange file (DXF, ASCII) read into a database by DxfIn. The ENTITIES
// section's lines, light polylines, texts and multiline texts go into model space (paper space for code 67 = 1) on
// their layers, a layer made where the drawing lacks it; every other section and entity is passed over.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DxfFile
    {
        /// <summary>Whether the file is a DXF (its first group code is 0) rather than the stand-in's own drawing.</summary>
        public static bool Is(string path) => File.Exists(path) && File.ReadLines(path).FirstOrDefault()?.Trim() == "0";

        public static void Read(Database db, string path)
        {
            string[] l = File.ReadAllLines(path);
            var ents = new List<List<KeyValuePair<int, string>>>();
            string section = null;
            for (int i = 0; i + 1 < l.Length; i += 2)
            {
                if (!int.TryParse(l[i].Trim(), out int code)) continue;
                string v = l[i + 1].Trim();
                if (code == 0 && v == "ENDSEC") section = null;
                else if (code == 2 && section == "") section = v;
                else if (code == 0 && v == "SECTION") section = "";
                else if (code == 0 && section == "ENTITIES") ents.Add(new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, v) });
                else if (section == "ENTITIES" && ents.Count > 0) ents[ents.Count - 1].Add(new KeyValuePair<int, string>(code, v));
            }
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                foreach (var g in ents)
                {
                    Entity e = Make(g);
                    if (e == null) continue;
                    // Of the entity's general properties only the layer (code 8) is taken; color,
                    // linetype and lineweight given in the file are dropped here, while AutoCAD's
                    // DXF import keeps them.
                    string layer = S(g, 8) ?? "0";
                    if (!layers.Has(layer)) { var r = new LayerTableRecord { Name = layer }; layers.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
                    e.Layer = layer;
                    var space = (BlockTableRecord)tr.GetObject(bt[S(g, 67) == "1" ? BlockTableRecord.PaperSpace : BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    space.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
            }
        }

        static Entity Make(List<KeyValuePair<int, string>> g)
        {
            switch (g[0].Value)
            {
                case "LINE": return new Line(P(g, 10), P(g, 11));
                case "LWPOLYLINE":
                    // Vertex widths (codes 40, 41, 43) and elevation (code 38) are not read in
                    // this stub, so every vertex gets width 0, while AutoCAD keeps them from the
                    // file.
                    var pl = new Polyline { Closed = ((int)D(g, 70) & 1) != 0 };
                    int n = 0;
                    for (int i = 1; i < g.Count; i++)
                        if (g[i].Key == 10) pl.AddVertexAt(n++, new Point2d(N(g[i].Value), N(g.Skip(i).First(x => x.Key == 20).Value)), 0, 0, 0);
                        else if (g[i].Key == 42 && n > 0) pl.SetBulgeAt(n - 1, N(g[i].Value));
                    return pl;
                case "TEXT":
                    return new DBText
                    {
                        Position = P(g, 10), AlignmentPoint = P(g, 11), Height = D(g, 40, 2.5), TextString = S(g, 1) ?? "",
                        Rotation = D(g, 50) * Math.PI / 180, WidthFactor = D(g, 41, 1),
                        HorizontalMode = (TextHorizontalMode)(int)D(g, 72), VerticalMode = (TextVerticalMode)(int)D(g, 73),
                    };
                case "MTEXT":
                    return new MText
                    {
                        Location = P(g, 10), TextHeight = D(g, 40, 2.5), Width = D(g, 41), Rotation = D(g, 50),
                        Attachment = (AttachmentPoint)(int)D(g, 71, 1), Contents = string.Concat(g.Where(x => x.Key == 3).Select(x => x.Value)) + S(g, 1),
                    };
                default: return null;
            }
        }

        static string S(List<KeyValuePair<int, string>> g, int code) => g.Skip(1).Where(x => x.Key == code).Select(x => x.Value).FirstOrDefault();
        static double N(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static double D(List<KeyValuePair<int, string>> g, int code, double fallback = 0) { string s = S(g, code); return s == null ? fallback : N(s); }
        static Point3d P(List<KeyValuePair<int, string>> g, int code) => new Point3d(D(g, code), D(g, code + 10), D(g, code + 20));
    }
}
