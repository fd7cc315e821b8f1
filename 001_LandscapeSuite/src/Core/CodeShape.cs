using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>What a typed code looks like, and what now carries the letters it was given.</summary>
    public sealed class CodeShape
    {
        public bool Numbered;
        public string Prefix;
        public string Base;

        /// <summary>The whole shape, with anything variable in it marked.</summary>
        public string Words
        {
            get
            {
                // A numbered shape shows its prefix with "-NN" in place of the number, for example
                // "AB-NN".
                return Numbered ? (Prefix + "-NN") : (Base ?? "");
            }
        }

        /// <summary>Where these plants are filed, to say whose letters would be taken.</summary>
        public string Library = "";
    }

    /// <summary>What a set of letters belongs to, and where it would be taken from.</summary>
    public sealed class PrefixOwner
    {
        public string Id;
        public string Library;
        public string Name;
        public string Prefix;
        public bool IsApplication;

        public string Words
        {
            get
            {
                // An application owner reads like "Name (Library application)".
                return Name + " (" + Library + (IsApplication ? " application" : "") + ")";
            }
        }
    }
}
