// Stand-in for the AutoCAD API: how the entities of this folder keep their state in the stand-in's
// object record (see DBObject.cs for the protocol). Every instance field an entity class declares is
// written under "Class.field" and read back; values the record cannot hold as they are (colours,
// transparencies, lists, helper objects such as polyline vertices or hatch loops, an MText held by
// an attribute) go in as nested records naming their type. A field marked [NonSerialized] is left out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Entity
    {
        internal override void WriteFields(ObjectFields f) { base.WriteFields(f); EntityFields.Write(this, typeof(Entity), f); }
        internal override void ReadFields(ObjectFields f) { base.ReadFields(f); EntityFields.Read(this, typeof(Entity), f); }
    }

    internal static class EntityFields
    {
        const BindingFlags Own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly Asm = typeof(Entity).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> Known = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] FieldsOf(Type t)
        {
            lock (Known)
            {
                if (Known.TryGetValue(t, out var fs)) return fs;
                var list = new List<FieldInfo>();
                foreach (var fi in t.GetFields(Own))
                    if (!fi.IsNotSerialized && fi.FieldType != typeof(IntPtr) && !typeof(Delegate).IsAssignableFrom(fi.FieldType)) list.Add(fi);
                return Known[t] = list.ToArray();
            }
        }

        /// <summary>The fields of o's class chain, from its own class down to (and with) upTo.</summary>
        public static void Write(object o, Type upTo, ObjectFields f)
        {
            for (var t = o.GetType(); t != null && t != upTo.BaseType; t = t.BaseType)
                foreach (var fi in FieldsOf(t)) f.Set(t.Name + "." + fi.Name, Out(fi.GetValue(o)));
        }
        public static void Read(object o, Type upTo, ObjectFields f)
        {
            for (var t = o.GetType(); t != null && t != upTo.BaseType; t = t.BaseType)
                foreach (var fi in FieldsOf(t))
                {
                    string key = t.Name + "." + fi.Name;
                    if (f.Has(key)) fi.SetValue(o, In(f.Raw(key), fi.FieldType));
                }
        }

        static bool Plain(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(Point2d) || t == typeof(Point3d)
            || t == typeof(Vector2d) || t == typeof(Vector3d) || t == typeof(Scale3d) || t == typeof(Matrix3d) || t == typeof(ObjectId)
            || t == typeof(Handle) || t == typeof(byte[]) || t == typeof(double[]) || t == typeof(TypedValue);

        static object Out(object v)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (Plain(t)) return v;
            var r = new ObjectFields();
            r.Set("~type", t.FullName);
            switch (v)
            {
                case Color c:
                    r.Set("m", c.ColorMethod); r.Set("i", c.ColorIndex); r.Set("r", c.Red); r.Set("g", c.Green); r.Set("b", c.Blue);
                    return r;
                case Transparency tr:
                    r.Set("m", tr.TransparencyMethod); r.Set("a", tr.Alpha);
                    return r;
                case DBObject o:
                    r.Set("~rec", o.Fields());
                    return r;
                case Array a:
                    { var l = new List<object>(); foreach (var x in a) l.Add(Out(x)); r.Set("~items", l); return r; }
                case IList list:
                    { var l = new List<object>(); foreach (var x in list) l.Add(Out(x)); r.Set("~items", l); return r; }
            }
            for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                foreach (var fi in FieldsOf(b)) r.Set(b.Name + "." + fi.Name, Out(fi.GetValue(v)));
            return r;
        }

        static object In(object raw, Type declared)
        {
            if (raw == null) return null;
            if (raw is ObjectFields r && r.Has("~type")) return Nested(r, declared);
            var t = Nullable.GetUnderlyingType(declared) ?? declared;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(raw));
            if (t == typeof(DateTime) && raw is long ticks) return new DateTime(ticks);
            if (t.IsPrimitive && raw is IConvertible) return Convert.ChangeType(raw, t, System.Globalization.CultureInfo.InvariantCulture);
            return raw;
        }

        static object Nested(ObjectFields r, Type declared)
        {
            string name = r.Get("~type", "");
            var t = Find(name) ?? declared;
            if (t == typeof(Color))
            {
                var m = r.Get("m", ColorMethod.ByLayer);
                return m == ColorMethod.ByColor ? Color.FromRgb(r.Get<byte>("r"), r.Get<byte>("g"), r.Get<byte>("b")) : Color.FromColorIndex(m, r.Get<short>("i"));
            }
            if (t == typeof(Transparency))
            {
                var m = r.Get("m", TransparencyMethod.ByLayer);
                return m == TransparencyMethod.ByAlpha ? new Transparency(r.Get<byte>("a")) : new Transparency(m);
            }
            if (typeof(DBObject).IsAssignableFrom(t))
            {
                var o = DBObject.NewOfType(t);
                o.ReadFields(r.GetFields("~rec"));
                return o;
            }
            if (r.Has("~items"))
            {
                var items = r.GetList<object>("~items");
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(t.GetElementType(), items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(In(items[i], t.GetElementType()), i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(t, true);
                var et = t.IsGenericType ? t.GetGenericArguments()[0] : ElementOf(t);
                foreach (var x in items) list.Add(In(x, et));
                return list;
            }
            var v = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                foreach (var fi in FieldsOf(b))
                {
                    string key = b.Name + "." + fi.Name;
                    if (r.Has(key)) fi.SetValue(v, In(r.Raw(key), fi.FieldType));
                }
            return v;
        }

        static Type ElementOf(Type t)
        {
            for (var b = t; b != null; b = b.BaseType)
                if (b.IsGenericType) return b.GetGenericArguments()[0];
            return typeof(object);
        }

        static Type Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Asm.GetType(name) ?? Type.GetType(name) ?? typeof(List<>).Assembly.GetType(name);
        }
    }
}
