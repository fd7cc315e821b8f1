// Stand-in for the AutoCAD API: the run-time class of a host object. One RXClass per .NET type, made on first
// use: Name is the class name ("AcDb" + type name), DxfName the name the object has in a drawing exchange file
// (the table below for the drawing objects; upper-case type name otherwise).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public partial class RXClass
    {
        private static readonly Dictionary<Type, RXClass> _classes = new Dictionary<Type, RXClass>();

        private static readonly Dictionary<string, string> _dxf = new Dictionary<string, string>
        {
            { "Line", "LINE" }, { "Polyline", "LWPOLYLINE" }, { "Polyline2d", "POLYLINE" }, { "Polyline3d", "POLYLINE" },
            { "PolyFaceMesh", "POLYLINE" }, { "PolygonMesh", "POLYLINE" }, { "Vertex2d", "VERTEX" }, { "PolylineVertex3d", "VERTEX" },
            { "Circle", "CIRCLE" }, { "Arc", "ARC" }, { "Ellipse", "ELLIPSE" }, { "Spline", "SPLINE" }, { "DBPoint", "POINT" },
            { "DBText", "TEXT" }, { "MText", "MTEXT" }, { "AttributeDefinition", "ATTDEF" }, { "AttributeReference", "ATTRIB" },
            { "BlockReference", "INSERT" }, { "MInsertBlock", "INSERT" }, { "Hatch", "HATCH" }, { "MLeader", "MULTILEADER" },
            { "Leader", "LEADER" }, { "Solid", "SOLID" }, { "Face", "3DFACE" }, { "Trace", "TRACE" }, { "Region", "REGION" },
            { "Solid3d", "3DSOLID" }, { "Body", "BODY" }, { "Wipeout", "WIPEOUT" }, { "RasterImage", "IMAGE" }, { "Table", "ACAD_TABLE" },
            { "Xline", "XLINE" }, { "Ray", "RAY" }, { "Mline", "MLINE" }, { "Viewport", "VIEWPORT" }, { "Ole2Frame", "OLE2FRAME" },
            { "Shape", "SHAPE" }, { "Helix", "HELIX" }, { "Dimension", "DIMENSION" }, { "RotatedDimension", "DIMENSION" },
            { "AlignedDimension", "DIMENSION" }, { "RadialDimension", "DIMENSION" }, { "DiametricDimension", "DIMENSION" },
            { "LineAngularDimension2", "DIMENSION" }, { "Point3AngularDimension", "DIMENSION" }, { "ArcDimension", "ARC_DIMENSION" },
            { "OrdinateDimension", "DIMENSION" }, { "BlockTableRecord", "BLOCK_RECORD" }, { "LayerTableRecord", "LAYER" },
            { "LinetypeTableRecord", "LTYPE" }, { "TextStyleTableRecord", "STYLE" }, { "DimStyleTableRecord", "DIMSTYLE" },
            { "RegAppTableRecord", "APPID" }, { "ViewTableRecord", "VIEW" }, { "UcsTableRecord", "UCS" },
            { "ViewportTableRecord", "VPORT" }, { "DBDictionary", "DICTIONARY" }, { "Xrecord", "XRECORD" }, { "Layout", "LAYOUT" },
            { "Group", "GROUP" }, { "MLeaderStyle", "MLEADERSTYLE" }, { "TableStyle", "TABLESTYLE" }, { "MlineStyle", "MLINESTYLE" },
            { "PlotSettings", "PLOTSETTINGS" }, { "RasterImageDef", "IMAGEDEF" }, { "DataTable", "DATATABLE" },
        };

        private readonly Type _type;

        private RXClass(Type type)
        {
            _type = type;
            var n = type.Name;
            // Every class gets "AcDb" plus the type name, with a leading "DB" dropped before a
            // capital (DBText gives AcDbText, DBDictionary gives AcDbDictionary). AutoCAD uses
            // other prefixes outside the database classes, such as AcRxObject and AcGiDrawable.
            Name = "AcDb" + (n.StartsWith("DB") && n.Length > 2 && char.IsUpper(n[2]) ? n.Substring(2) : n);
            DxfName = _dxf.TryGetValue(n, out var d) ? d : n.ToUpperInvariant();
        }

        internal static RXClass Of(Type type)
        {
            if (type == null) return null;
            lock (_classes)
            {
                if (!_classes.TryGetValue(type, out var c)) _classes[type] = c = new RXClass(type);
                return c;
            }
        }

        public string Name { get; }
        public string DxfName { get; }

        public bool IsDerivedFrom(RXClass other) => other != null && other._type.IsAssignableFrom(_type);
    }
}
