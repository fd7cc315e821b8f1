using System.Dynamic;
using System.Media;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>One changed fact between two givens — one sentence the office can read aloud.</summary>
    public sealed class LayerDiff
    {
        /// <summary>
        /// An empty value reads "none", for example "Trees colour none → 3".
        /// </summary>
        public string Line { get { return Layer + " " + What + " " + Show(Was) + " → " + Show(Becomes); } }
        private static string Show(string s) { return string.IsNullOrEmpty(s) ? "none" : s; }
        public string Layer = "";
        public string What = "";
        public string Was = "";
        public string Becomes = "";
    }

    /// <summary>
    /// StandardLayer plus provenance. From and LookOnly are callers' facts.
    /// </summary>
    public sealed class JudgedLayer : StandardLayer
    {
        /// <summary>
        /// Neither field is set here. Callers fill them, and the defaults are false and "".
        /// </summary>
        public bool LookOnly;
        public string From = "";
    }
}
