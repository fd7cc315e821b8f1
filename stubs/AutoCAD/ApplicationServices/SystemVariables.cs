// Stand-in for the AutoCAD API: the system-variable table behind Get/SetSystemVariable.
// Most names are plain stored values (as a fresh drawing session has them); those that report the session's
// state (the running command, whether the drawing changed, the view) or the drawing's own settings (TILEMODE,
// INSUNITS, CTAB) are read from the active document when asked.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class SystemVariables
    {
        static readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ACADVER"] = "24.3s", ["ATTREQ"] = (short)1, ["CGEOCS"] = "", ["CMLEADERSTYLE"] = "Standard",
            ["COLORTHEME"] = (short)0, ["CVPORT"] = (short)2, ["DYNMODE"] = (short)3,
            ["FILEDIA"] = (short)1, ["HPASSOC"] = (short)1, ["HPBOUND"] = (short)1, ["HPGAPTOL"] = 0.0,
            ["HPISLANDDETECTION"] = (short)1, ["HPMAXLINES"] = 1000000, ["HPNAME"] = "ANSI31",
            ["LWDEFAULT"] = (short)25, ["LWDISPLAY"] = (short)0,
            ["MSLTSCALE"] = (short)1, ["OSMODE"] = (short)4133, ["PICKBOX"] = (short)3,
            ["PLOTTRANSPARENCYOVERRIDE"] = (short)1, ["SCREENSIZE"] = new Geometry.Point2d(1600, 900),
            ["UCSNAME"] = "", ["UNDOCTL"] = (short)21,
        };

        public static object Get(string name)
        {
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            switch ((name ?? "").ToUpperInvariant())
            {
                case "CMDACTIVE": return (short)(doc != null && doc.CommandInProgress.Length > 0 ? 1 : 0);
                case "CMDNAMES": return doc?.CommandNames ?? "";
                case "DBMOD": return (short)(doc != null && doc.Modified ? 1 : 0);
                case "TILEMODE": if (doc != null) return (short)(doc.Database.TileMode ? 1 : 0); break;
                case "INSUNITS": if (doc != null) return (short)doc.Database.Insunits; break;
                case "CTAB": if (doc != null) return doc.Database.CurrentLayoutName; break;
                case "VIEWCTR": if (doc != null) return new Geometry.Point3d(doc.Editor.ViewCenter.X, doc.Editor.ViewCenter.Y, 0); break;
                case "VIEWSIZE": if (doc != null) return doc.Editor.ViewHeight; break;
                case "VIEWTWIST": if (doc != null) return doc.Editor.ViewTwist; break;
            }
            if (!Values.TryGetValue(name ?? "", out object v))
                throw new ArgumentException("No system variable " + name + ".", nameof(name));
            return v;
        }

        /// <summary>Stores the value in the type the variable already has; returns the name as stored.</summary>
        public static string Set(string name, object value)
        {
            string key = (name ?? "").ToUpperInvariant();
            if (key == "CMDACTIVE" || key == "CMDNAMES" || key == "DBMOD" || key == "ACADVER")
                throw new ArgumentException("System variable " + key + " is read-only.", nameof(name));
            var db = Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (db != null && key == "TILEMODE") { EditorInput.Views.TileMode(db, Convert.ToInt32(value) == 1); return key; }
            if (db != null && key == "INSUNITS") { db.Insunits = (DatabaseServices.UnitsValue)Convert.ToInt32(value); return key; }
            if (Values.TryGetValue(key, out object old) && old != null && value is IConvertible && old is IConvertible)
                value = Convert.ChangeType(value, old.GetType(), System.Globalization.CultureInfo.InvariantCulture);
            Values[key] = value;
            return key;
        }
    }
}
