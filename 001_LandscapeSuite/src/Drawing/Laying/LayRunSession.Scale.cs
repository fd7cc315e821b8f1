namespace LandscapeSuite.Drawing.Laying
{
    internal sealed partial class LayRunSession
    {
        /// <summary>The mm per drawing unit to scale by: as read, or 1 where none was read, as the
        /// other readers of MmPerU fall back.</summary>
        private static double MmPerUOrOne(double mmPerU) { return mmPerU > 0 ? mmPerU : 1.0; }
    }
}
