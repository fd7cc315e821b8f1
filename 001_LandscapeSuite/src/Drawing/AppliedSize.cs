using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The size a placed block was given, as the size's own fields hold it (Data.BlockSize): its
    /// words, length, width, height, diameter, seat height, unit and ordering code. Written on the
    /// reference under LS_BLOCK, one "key:value" word a field that is given.
    /// </summary>
    public sealed class AppliedSize
    {
        public const string App = "LS_BLOCK";

        public readonly string Size, L, W, H, Diameter, SeatHeight, Unit, Code;

        public AppliedSize(string size, string l, string w, string h, string diameter, string seatHeight, string unit, string code)
        {
            Size = size ?? ""; L = l ?? ""; W = w ?? ""; H = h ?? "";
            Diameter = diameter ?? ""; SeatHeight = seatHeight ?? ""; Unit = unit ?? ""; Code = code ?? "";
        }

        /// <summary>The words under LS_BLOCK on the reference (open for write; the application
        /// name registered), in place of any it carried.</summary>
        public void Write(Entity e, Transaction tr)
        {
            if (e == null) return;
            var vals = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, App) };
            Add(vals, "SZ:", Size);
            Add(vals, "L:", L);
            Add(vals, "W:", W);
            Add(vals, "H:", H);
            Add(vals, "D:", Diameter);
            Add(vals, "SH:", SeatHeight);
            Add(vals, "U:", Unit);
            Add(vals, "C:", Code);
            if (!e.IsWriteEnabled) e.UpgradeOpen();
            e.XData = new ResultBuffer(vals.ToArray());
        }

        private static void Add(List<TypedValue> vals, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, key + value));
        }
    }
}
