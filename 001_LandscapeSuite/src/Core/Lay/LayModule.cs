namespace LandscapeSuite.Core.Lay
{
    public sealed class LayModule
    {
        public double A;
        public double B;
        public double U;
        public double WUsed;
        public bool Fits = true;
        /// <summary>
        /// Defaults to 2 and Fits to true until set otherwise.
        /// </summary>
        public int K = 2;

        public LayModule()
        {
        }
    }
}
