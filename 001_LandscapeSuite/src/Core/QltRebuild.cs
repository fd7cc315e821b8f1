using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The QLT rebuild: the QLT names for the shared luminaire rebuild engine. Its tables
    /// carry the plain column names (qlt-families.tsv, qlt-codes.tsv); the source check
    /// reads its codes beside the other makers'.
    /// </summary>
    public static class QltRebuild
    {
        public const string Brand = "QLT";
        public const string FamiliesFile = "qlt-families.tsv";
        public const string CodesFile = "qlt-codes.tsv";

        public static Dictionary<string, LightVariant> FileRows() => _rebuild.FileRows();

        static readonly LuminaireRebuild _rebuild = LuminaireRebuild.PlainTables(Brand, "qlt");
    }
}
