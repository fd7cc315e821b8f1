using System.Collections.Generic;
using LandscapeSuite.Data;
using R = LandscapeSuite.Core.LuminaireRebuild;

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

        public static Dictionary<string, LightVariant> FileRows() => _r.FileRows();

        static readonly LuminaireRebuild _r = new LuminaireRebuild(new LuminaireRebuild.Maker
        {
            Brand = Brand, TagKey = "qlt",
            FamiliesFile = FamiliesFile, CodesFile = CodesFile,
            PhotosDir = "qlt-photos", BackupLabel = "qlt-rebuild",
            ReportTitle = "Rebuild QLT from its own catalogue",
            FallbackCat = "Other", KeepCategory = true,

            ReadFamily = at => new R.Fam
            {
                Slug = at("slug"), Url = at("url"), Name = at("name"), Label = at("label"),
                Group = at("group"), Series = at("series"), Ip = at("ip"), Ik = at("ik"),
                Image = at("image"), Sheet = at("datasheet"),
            },

            ReadCode = (at, f) => new LightVariant
            {
                Code = at("code"), Label = at("label"),
                Wattage = R.Unit(at("wattage"), "W"), Lumen = R.Unit(at("lumen"), "lm"),
                Cct = at("cct"), Cri = at("cri"), Beam = at("beam"),
                Ip = at("ip").Length > 0 ? at("ip") : (f == null ? "" : f.Ip),
                Ik = at("ik").Length > 0 ? at("ik") : (f == null ? "" : f.Ik),
                Dims = at("dims"), Materials = at("material"), Finish = at("finish"), Mounting = at("mounting"),
                Notes = R.Join(at("light_source"), R.Unit(at("weight"), "kg")),
                CadUrl = at("cad"), DatasheetUrl = at("datasheet").Length > 0 ? at("datasheet") : (f == null ? "" : f.Sheet),
                IesUrl = at("ies"), SourceUrl = f == null ? "" : f.Url, PageUrl = f == null ? "" : f.Url,
            },
        });
    }
}
