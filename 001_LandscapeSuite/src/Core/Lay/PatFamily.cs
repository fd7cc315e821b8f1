namespace LandscapeSuite.Core.Lay
{
    // One line family of a .pat pattern: angle, origin, offset and dashes.
    public sealed class PatFamily
    {
        /// <summary>
        /// Angle, origin, offset and dash lengths in the order a .pat line family lists them.
        /// </summary>
        public double Angle;
        public double X0;
        public double Y0;
        public double Dx;
        public double Dy;
        public double[] Dashes = new double[0];

        public PatFamily(double angle, double x0, double y0, double dx, double dy, params double[] dashes)
        {
            Angle = angle;
            X0 = x0;
            Y0 = y0;
            Dx = dx;
            Dy = dy;
            // A null dashes array becomes empty, giving a solid line family.
            Dashes = dashes ?? new double[0];
        }
    }
}
