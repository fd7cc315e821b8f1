using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The LEDflex rebuild: the LEDflex names for the shared luminaire rebuild engine. Its tables
    /// carry the plain column names (ledflex-families.tsv, ledflex-codes.tsv); the source check
    /// reads its codes beside the other makers'.
    /// </summary>
    public static class LedflexRebuild
    {
        public const string Brand = "LEDflex";
        public const string FamiliesFile = "ledflex-families.tsv";
        public const string CodesFile = "ledflex-codes.tsv";

        public static Dictionary<string, LightVariant> FileRows() => _rebuild.FileRows();

        static readonly LuminaireRebuild _rebuild = LuminaireRebuild.PlainTables(Brand, "ledflex");
    }
}
