using LandscapeSuite.Core.Lay;
namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// One thing a walkway wants you to look at, somewhere in it. <see cref="Kind"/> says what it is;
    /// <see cref="Act"/> says what a surveyor does about it.
    /// </summary>
    public sealed class WalkwayPoint
    {
        public LayPt At;
        /// <summary>
        /// Kind tells what the point is and Act what the surveyor does about it; both are free text
        /// and start empty.
        /// </summary>
        public string Kind = "", Text = "", Act = "";
        /// <summary>0 a silence, 1 worth a look, 2 wrong — the colour it is drawn in.</summary>
        public int Sev = 1;
    }
}
