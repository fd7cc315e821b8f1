// Stand-in for the AutoCAD API: the stand-in's own drawing file (UTF-8 text, not the host's DWG format).
//   AC1032 LSDWG 1    (it opens with the version tag a DWG file opens with, so a file is known as a drawing)
//   ROOTS <handles of: named objects dictionary, block, layer, linetype, text style, dim style, regapp, ucs, view, viewport tables>
//   HEADER <n>        then n value lines (the header values)
//   OBJECT <handle> <type> <owner handle> <n>   then n value lines (the object's ObjectFields), once per live object
//   END
// A value line is "key<TAB>tag<TAB>text"; a nested record (tag F) or list (tag Z) gives its count as text and
// is followed by its lines (list lines have an empty key). ObjectIds are written as hex handles (0 for none).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        private string _filename = "";
        private string _originalFileName = "";
        private FileStream _input;

        public string Filename => _filename;
        public string OriginalFileName => _originalFileName;

        public void SaveAs(string fileName, DwgVersion version)
        {
            fileName = Path.GetFullPath(fileName);
            RaiseBeginSave(fileName);
            if (string.Equals(fileName, _filename, StringComparison.OrdinalIgnoreCase)) CloseInput(true);
            Tdupdate = DateTime.Now;
            Tdindwg = Tdindwg;
            Header.Set("HANDSEED", NextHandle);
            var info = SummaryInfo;
            info.LastSavedBy = Environment.UserName;
            SummaryInfo = info;
            File.WriteAllText(fileName, DwgFile.Write(this), new UTF8Encoding(false));
            _filename = fileName;
            if (_originalFileName.Length == 0) _originalFileName = fileName;
            RaiseSaveComplete(fileName);
        }

        // The file stays open (shared as the mode says) until CloseInput or Dispose, as the host keeps it.
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            // allowCPConversion and password are ignored in this stub; AutoCAD uses the password
            // to open an encrypted drawing.
            bool write = mode == FileOpenMode.OpenForReadAndWriteNoShare || mode == FileOpenMode.OpenForReadAndWriteShare;
            var share = mode == FileOpenMode.OpenForReadAndAllShare ? FileShare.ReadWrite : mode == FileOpenMode.OpenForReadAndWriteNoShare ? FileShare.None : FileShare.Read;
            Read(fileName, write ? FileAccess.ReadWrite : FileAccess.Read, share);
        }

        /// <summary>
        /// As in the overload above, allowCPConversion and password are ignored here, unlike
        /// AutoCAD, which uses the password for an encrypted drawing.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password) => Read(fileName, FileAccess.Read, fileSharing);

        public void CloseInput(bool closeFile)
        {
            if (!closeFile || _input == null) return;
            _input.Dispose();
            _input = null;
        }

        // Reads a drawing exchange file into this database (see DxfFile.cs); the stand-in reads its own drawing format here as well.
        public void DxfIn(string fileName, string logFilename)
        {
            // logFilename is ignored in this stub; AutoCAD writes the import's log to that file.
            if (DxfFile.Is(fileName)) { DxfFile.Read(this, fileName); return; }
            Read(fileName, FileAccess.Read, FileShare.Read);
            CloseInput(true);
        }

        private void Read(string fileName, FileAccess access, FileShare share)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            CloseInput(true);
            var input = new FileStream(fileName, FileMode.Open, access, share);
            string text;
            try { text = new StreamReader(input, Encoding.UTF8).ReadToEnd(); }
            catch { input.Dispose(); throw; }
            try { DwgFile.Read(this, text); }
            catch { input.Dispose(); throw; }
            _input = input;
            _filename = _originalFileName = Path.GetFullPath(fileName);
            _summary = null;
            NextHandle = Math.Max(NextHandle, Header.Get("HANDSEED", 1L));
            OpenedAt = DateTime.Now;
        }

        // Empties the database before a read.
        internal void Clear()
        {
            foreach (var o in Objects.Values) o.Db = null;
            Objects = new Dictionary<long, DBObject>();
            NextHandle = 1;
            Header = new ObjectFields();
        }

        internal ObjectId[] Roots
        {
            get => new[] { NodIdField, BlockTableIdField, LayerTableIdField, LinetypeTableIdField, TextStyleTableIdField, DimStyleTableIdField, RegAppTableIdField, UcsTableIdField, ViewTableIdField, ViewportTableIdField };
            set
            {
                NodIdField = value[0]; BlockTableIdField = value[1]; LayerTableIdField = value[2]; LinetypeTableIdField = value[3]; TextStyleTableIdField = value[4];
                DimStyleTableIdField = value[5]; RegAppTableIdField = value[6]; UcsTableIdField = value[7]; ViewTableIdField = value[8]; ViewportTableIdField = value[9];
            }
        }
    }

    internal static class DwgFile
    {
        private const string Magic = "AC1032 LSDWG 1";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(Database db)
        {
            var sb = new StringBuilder();
            sb.Append(Magic).Append('\n');
            sb.Append("ROOTS ").Append(string.Join(" ", db.Roots.Select(Hex))).Append('\n');
            sb.Append("HEADER ").Append(db.Header.Items.Count).Append('\n');
            WriteItems(sb, db.Header.Items, db);
            foreach (var o in db.Objects.Values.Where(o => !o.Erased).OrderBy(o => o.HandleField.Value))
            {
                var f = o.Fields();
                sb.Append("OBJECT ").Append(o.HandleField).Append(' ').Append(o.GetType().FullName).Append(' ')
                  .Append(Hex(o.OwnerIdField)).Append(' ').Append(f.Items.Count).Append('\n');
                WriteItems(sb, f.Items, db);
            }
            sb.Append("END\n");
            return sb.ToString();
        }

        private static string Hex(ObjectId id) => id.IsNull || id.IsErased ? "0" : id.Handle.ToString();

        private static void WriteItems(StringBuilder sb, IEnumerable<KeyValuePair<string, object>> items, Database db)
        {
            foreach (var kv in items) WriteValue(sb, kv.Key, kv.Value, db);
        }

        private static string D(double d) => d.ToString("R", Inv);
        private static string Ds(params double[] ds) => string.Join(",", ds.Select(D));

        private static void WriteValue(StringBuilder sb, string key, object v, Database db)
        {
            string tag, text;
            switch (v)
            {
                case null: tag = "N"; text = ""; break;
                case string s: tag = "S"; text = Escape(s); break;
                case bool b: tag = "B"; text = b ? "1" : "0"; break;
                case byte b: tag = "U8"; text = b.ToString(Inv); break;
                case short i: tag = "I16"; text = i.ToString(Inv); break;
                case int i: tag = "I32"; text = i.ToString(Inv); break;
                case long i: tag = "I64"; text = i.ToString(Inv); break;
                case double d: tag = "D"; text = D(d); break;
                case Point2d p: tag = "P2"; text = Ds(p.X, p.Y); break;
                case Point3d p: tag = "P3"; text = Ds(p.X, p.Y, p.Z); break;
                case Vector2d p: tag = "V2"; text = Ds(p.X, p.Y); break;
                case Vector3d p: tag = "V3"; text = Ds(p.X, p.Y, p.Z); break;
                case Scale3d p: tag = "SC"; text = Ds(p.X, p.Y, p.Z); break;
                case Matrix3d m: tag = "M"; text = Ds(m.ToArray()); break;
                case ObjectId id: tag = "O"; text = id.Database == db ? Hex(id) : "0"; break;
                case Handle h: tag = "H"; text = h.ToString(); break;
                case byte[] b: tag = "X"; text = BitConverter.ToString(b).Replace("-", ""); break;
                case double[] a: tag = "DA"; text = Ds(a); break;
                case Color c: tag = "C"; text = (int)c.ColorMethod + "," + c.ColorIndex + "," + c.Red + "," + c.Green + "," + c.Blue; break;
                case Transparency t: tag = "TR"; text = (int)t.TransparencyMethod + "," + t.Alpha; break;
                case TypedValue tv:
                    sb.Append(key).Append("\tT\t").Append(tv.TypeCode.ToString(Inv)).Append('\n');
                    WriteValue(sb, "", tv.Value, db);
                    return;
                case ObjectFields f:
                    sb.Append(key).Append("\tF\t").Append(f.Items.Count).Append('\n');
                    WriteItems(sb, f.Items, db);
                    return;
                case List<object> l:
                    sb.Append(key).Append("\tZ\t").Append(l.Count).Append('\n');
                    foreach (var x in l) WriteValue(sb, "", x, db);
                    return;
                case IntPtr _: tag = "N"; text = ""; break;    // a native handle means nothing in another process
                case IConvertible n when v.GetType().IsPrimitive: tag = "I64"; text = Convert.ToInt64(n, Inv).ToString(Inv); break;
                default: throw new NotSupportedException("The stand-in's drawing file cannot keep a " + v.GetType().FullName + " (" + key + ")");
            }
            sb.Append(key).Append('\t').Append(tag).Append('\t').Append(text).Append('\n');
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }

        public static void Read(Database db, string text)
        {
            var lines = text.Split('\n');
            if (lines.Length == 0 || lines[0].TrimEnd('\r') != Magic)
                throw new Runtime.Exception(ErrorStatus.InvalidDwgVersion, "Not a drawing this stand-in can read");
            db.Clear();
            int at = 1;
            string[] roots = lines[at++].Split(' ');
            var headerLine = lines[at++].Split(' ');
            int headerStart = at;
            at = Skip(lines, at, int.Parse(headerLine[1], Inv));
            var made = new List<KeyValuePair<DBObject, int>>();
            var owners = new Dictionary<DBObject, long>();
            while (at < lines.Length && lines[at].StartsWith("OBJECT "))
            {
                var h = lines[at].Split(' ');
                var type = typeof(DBObject).Assembly.GetType(h[2], true);
                var obj = DBObject.NewOfType(type);
                db.Restore(obj, Convert.ToInt64(h[1], 16), ObjectId.Null);
                owners[obj] = Convert.ToInt64(h[3], 16);
                made.Add(new KeyValuePair<DBObject, int>(obj, at + 1));
                at = Skip(lines, at + 1, int.Parse(h[4], Inv));
            }
            ObjectId Resolve(long handle) => handle != 0 && db.Objects.TryGetValue(handle, out var o) ? o.ObjectId : ObjectId.Null;
            db.Roots = roots.Skip(1).Select(r => Resolve(Convert.ToInt64(r, 16))).ToArray();
            foreach (var kv in owners) kv.Key.OwnerIdField = Resolve(kv.Value);
            int p = headerStart;
            db.Header = ReadFields(lines, ref p, int.Parse(headerLine[1], Inv), Resolve);
            foreach (var m in made)
            {
                p = m.Value;
                int n = int.Parse(lines[p - 1].Split(' ')[4], Inv);
                m.Key.ReadFields(ReadFields(lines, ref p, n, Resolve));
            }
        }

        // Index of the line after n values starting at 'at'.
        private static int Skip(string[] lines, int at, int n)
        {
            for (int i = 0; i < n; i++)
            {
                var parts = lines[at++].TrimEnd('\r').Split('\t');
                if (parts[1] == "F" || parts[1] == "Z") at = Skip(lines, at, int.Parse(parts[2], Inv));
                else if (parts[1] == "T") at = Skip(lines, at, 1);
            }
            return at;
        }

        private static ObjectFields ReadFields(string[] lines, ref int at, int n, Func<long, ObjectId> resolve)
        {
            var f = new ObjectFields();
            for (int i = 0; i < n; i++)
            {
                string key;
                var v = ReadValue(lines, ref at, resolve, out key);
                f.Set(key, v);
            }
            return f;
        }

        private static double[] Nums(string s) => s.Length == 0 ? new double[0] : s.Split(',').Select(x => double.Parse(x, Inv)).ToArray();

        private static object ReadValue(string[] lines, ref int at, Func<long, ObjectId> resolve, out string key)
        {
            var parts = lines[at++].TrimEnd('\r').Split(new[] { '\t' }, 3);
            key = parts[0];
            string t = parts[2];
            switch (parts[1])
            {
                case "N": return null;
                case "S": return Unescape(t);
                case "B": return t == "1";
                case "U8": return byte.Parse(t, Inv);
                case "I16": return short.Parse(t, Inv);
                case "I32": return int.Parse(t, Inv);
                case "I64": return long.Parse(t, Inv);
                case "D": return double.Parse(t, Inv);
                case "P2": { var d = Nums(t); return new Point2d(d[0], d[1]); }
                case "P3": { var d = Nums(t); return new Point3d(d[0], d[1], d[2]); }
                case "V2": { var d = Nums(t); return new Vector2d(d[0], d[1]); }
                case "V3": { var d = Nums(t); return new Vector3d(d[0], d[1], d[2]); }
                case "SC": { var d = Nums(t); return new Scale3d(d[0], d[1], d[2]); }
                case "M": return new Matrix3d(Nums(t));
                case "O": return resolve(Convert.ToInt64(t, 16));
                case "H": return new Handle(Convert.ToInt64(t, 16));
                case "X": return Enumerable.Range(0, t.Length / 2).Select(i => Convert.ToByte(t.Substring(i * 2, 2), 16)).ToArray();
                case "DA": return Nums(t);
                case "C":
                {
                    var c = t.Split(',').Select(x => int.Parse(x, Inv)).ToArray();
                    return (ColorMethod)c[0] == ColorMethod.ByColor ? Color.FromRgb((byte)c[2], (byte)c[3], (byte)c[4]) : Color.FromColorIndex((ColorMethod)c[0], (short)c[1]);
                }
                case "TR":
                {
                    var c = t.Split(',').Select(x => int.Parse(x, Inv)).ToArray();
                    return (TransparencyMethod)c[0] == TransparencyMethod.ByAlpha ? new Transparency((byte)c[1]) : new Transparency((TransparencyMethod)c[0]);
                }
                case "T": return new TypedValue(short.Parse(t, Inv), ReadValue(lines, ref at, resolve, out _));
                case "F": return ReadFields(lines, ref at, int.Parse(t, Inv), resolve);
                case "Z":
                {
                    int n = int.Parse(t, Inv);
                    var l = new List<object>(n);
                    for (int i = 0; i < n; i++) l.Add(ReadValue(lines, ref at, resolve, out _));
                    return l;
                }
                default: throw new Runtime.Exception(ErrorStatus.FilerError, "Unknown value kind " + parts[1]);
            }
        }
    }
}
