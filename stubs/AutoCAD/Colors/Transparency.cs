// Stand-in for the AutoCAD API: a transparency, by layer, by block or an alpha (0 clear .. 255 solid).
namespace Autodesk.AutoCAD.Colors
{
    public partial struct Transparency
    {
        public Transparency(byte alpha) { TransparencyMethod = TransparencyMethod.ByAlpha; Alpha = alpha; }
        public Transparency(TransparencyMethod method) { TransparencyMethod = method; Alpha = 255; }

        public TransparencyMethod TransparencyMethod { get; }
        public byte Alpha { get; }
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;

        public static bool operator ==(Transparency a, Transparency b) => a.TransparencyMethod == b.TransparencyMethod && (!a.IsByAlpha || a.Alpha == b.Alpha);
        public static bool operator !=(Transparency a, Transparency b) => !(a == b);
        public override bool Equals(object o) => o is Transparency t && t == this;
        public override int GetHashCode() => ((int)TransparencyMethod << 8) | (IsByAlpha ? Alpha : 0);
        public override string ToString() => IsByAlpha ? Alpha.ToString() : TransparencyMethod.ToString();
    }
}
