namespace LandscapeSuite.Core.Presentation
{
    /// <summary>One tree species as the presentation reads it: its tones, its habit,
    /// its bloom months and its size.</summary>
    public sealed class PresSpecies
    {
        public string ItemId;
        public string Code;
        public string Name;
        public string FlowerHex;
        public string ChangingHex;
        public string LeafWords;
        public string FlowerWords;
        public int[] BloomMonths;
        /// <summary>
        /// Defaults describe a plain evergreen. Leaving Habit unset means the tree never goes bare,
        /// dull or autumn-coloured.
        /// </summary>
        public string Form = "round";
        public string LeafHex = "#4a7d3c";
        public string Habit = "evergreen";
        public double SpreadM = 4;
        public double HeightM = 5;
        public double SupplyM = 1;

        /// <summary>True for a deciduous tree in December, January or February.</summary>
        public bool Bare(int month)
        {
            // Habit is compared case-sensitively, so "Deciduous" never goes bare.
            return Habit == "deciduous" && (month == 12 || month == 1 || month == 2);
        }

        /// <summary>True for a semi-evergreen tree in December, January or February.</summary>
        public bool Dull(int month)
        {
            return Habit == "semi" && (month == 12 || month == 1 || month == 2);
        }

        /// <summary>True when the species has a flower colour and blooms in the month.</summary>
        public bool Blooms(int month)
        {
            // With no flower colour the species never blooms, even in a listed month, so the
            // wash's default flower tone is not used here.
            if (BloomMonths == null || string.IsNullOrEmpty(FlowerHex)) { return false; }
            foreach (int m in BloomMonths)
            {
                if (m == month) { return true; }
            }
            return false;
        }
    }
}
