using System;
using System.Collections.Generic;
using LandscapeSuite.Data;
using R = LandscapeSuite.Core.LuminaireRebuild;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The We-ef rebuild. Everything that actually rewrites the folders, re-aims the
    /// embeds and repeats the moves already on disk belongs to the guard; this is only the
    /// We-ef names for the five members of it that differ per brand. Shared between the
    /// palette and the console command, so the two cannot drift apart.
    /// </summary>
    public static class WeefRebuild
    {
        public const string Brand = "We-ef";
        public const string FamiliesFile = "weef-families.tsv";
        public const string CodesFile = "weef-codes.tsv";

        public static string FamiliesPath => _rebuild.FamiliesPath;
        public static string CodesPath => _rebuild.CodesPath;

        public static List<R.Proposal> Plan() => _rebuild.Plan();
        public static Dictionary<string, LightVariant> FileRows() => _rebuild.FileRows();
        public static string Apply(List<R.Proposal> plan, bool confirmed) => _rebuild.Apply(plan, confirmed);

        // The maker's list sections → the white-paper's categories. Largest match first.
        static readonly string[,] GroupCat =
        {
            {"bollards", "Bollard Lights"}, {"ceiling", "Downlight"},
            {"projectors", "Floodlight"}, {"rail66", "Floodlight"},
            {"pole-mounted", "Pole Lights"}, {"light-columns", "Pole Lights"},
            {"poles", "Pole Lights"}, {"catenary", "Pole Lights"},
            {"ingrounds", "Uplights"},
            {"wall-recessed", "Wall-mounted"}, {"wall-surface", "Wall-mounted"},
        };

        static readonly LuminaireRebuild _rebuild = new LuminaireRebuild(new LuminaireRebuild.Maker
        {
            Brand = Brand, TagKey = "weef",
            FamiliesFile = FamiliesFile, CodesFile = CodesFile,
            PhotosDir = "weef-photos", BackupLabel = "weef-rebuild",
            ReportTitle = "Rebuild We-ef from the site",
            FallbackCat = "Floodlight", KeepCategory = false,
            GroupCat = GroupCat,

            ReadFamily = at => new R.Fam
            {
                Slug = at("slug"), Url = at("url"), Name = at("name"), Label = at("label"),
                Group = at("group"), Series = at("series"), Ip = at("ip"), Ik = at("ik"),
                Image = at("image"), Sheet = at("specsheet"),
            },

            ReadCode = (at, f) =>
            {
                var sheet = at("datasheet");
                return new LightVariant
                {
                    Code = at("code"), Label = at("distribution"),
                    Wattage = R.Unit(at("wattage"), "W"), Lumen = R.Unit(at("lumen"), "lm"),
                    Cct = at("cct"), Cri = at("cri"), Beam = "",
                    Ip = f == null ? "" : f.Ip, Ik = f == null ? "" : f.Ik,
                    Dims = at("pole_dims").Length > 0 ? at("pole_dims") : (f == null ? "" : f.Label),
                    Materials = at("body"), Finish = at("finish").Length > 0 ? at("finish") : at("colours"),
                    Mounting = at("mounting"),
                    Notes = R.Join(at("light_source"), R.Unit(at("weight"), "kg"), at("driver")),
                    CadUrl = at("cad"), DatasheetUrl = sheet.Length > 0 ? sheet : (f == null ? "" : f.Sheet), IesUrl = "",
                    SourceUrl = f == null ? "" : f.Url, PageUrl = f == null ? "" : f.Url,
                };
            },
        });
    }

    /// <summary>
    /// The Thorn rebuild. The same shape We-ef has, with four things Thorn also needs that
    /// We-ef did not: the nest UNDER each category is read (the family alone cannot say what kind
    /// of thing a luminaire is); the family ROW is kept, because the shipped review depends on
    /// it; a code the chain cannot place is REFUSED rather than filed under whatever walked last;
    /// and gears/accessories are skipped as families, which is what stopped the catalogue
    /// printing 113 entries of which 83 were not luminaires.
    /// </summary>
    public static class ThornRebuild
    {
        public const string Brand = "Thorn";
        public const string FamiliesFile = "thorn-families.tsv";
        public const string CodesFile = "thorn-codes.tsv";

        // Gear and hardware are not luminaires, and "26XC GEARS" wears the same eight-colour nest
        // a real column does. A kit is a drawing; "Accessory kit 61200756" sits under its own nest
        // and is the first thing anyone reaches for if it stops being refused.
        static bool IsGear(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string n = s.ToLowerInvariant();
            // The match is made on padded or delimited forms of "gear" so that words that merely
            // contain it are not caught; the ", gear" and "gear -" forms come from list titles.
            return n.Contains("gearbox") || n.Contains("gear box") || n.Contains(" gears ") ||
                   n.EndsWith(" gears") || n.Contains(", gear") || n.Contains("gear -") || n.Contains("gear tray");
        }

        static bool NotAFitting(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string n = s.ToLowerInvariant();
            // NotAFitting applies to code rows, and it is broader than IsGear, which applies to
            // families.
            return IsGear(n) || n.Contains("accessor") || n.Contains("driver") ||
                   n.Contains("attachment") || n.Contains("canop") || n.Contains("spare") ||
                   n.Contains("shield") || n.Contains("bracket");
        }

        public static string FamiliesPath => _rebuild.FamiliesPath;
        public static string CodesPath => _rebuild.CodesPath;

        public static List<R.Proposal> Plan() => _rebuild.Plan();
        public static Dictionary<string, LightVariant> FileRows() => _rebuild.FileRows();
        public static string Apply(List<R.Proposal> plan, bool confirmed) => _rebuild.Apply(plan, confirmed);

        static readonly string[,] GroupCat =
        {
            {"Downlights", "Downlight"}, {"Recessed Lighting", "Downlight"},
            {"Surface Mounted Architectural Floodlighting", "Floodlight"}, {"Area Floodlighting", "Floodlight"},
            {"Sports Floodlighting", "Floodlight"}, {"Tunnel Lighting", "Floodlight"},
            {"Wall Mounted Luminaires", "Wall-mounted"}, {"Urban Amenity Lighting", "Bollard Lights"},
            {"Road Lighting", "Pole Lights"}, {"Columns and Brackets", "Pole Lights"},
        };

        static readonly LuminaireRebuild _rebuild = new LuminaireRebuild(new LuminaireRebuild.Maker
        {
            Brand = Brand, TagKey = "thorn",
            FamiliesFile = FamiliesFile, CodesFile = CodesFile,
            PhotosDir = "thorn-photos", BackupLabel = "thorn-rebuild",
            ReportTitle = "Rebuild Thorn from the site",
            FallbackCat = "Floodlight", KeepCategory = true,
            GroupCat = GroupCat,

            ReadFamily = at =>
            {
                var name = at("name");
                // Returning null drops the whole family, whether the gear shows in its name or in
                // its slug.
                if (IsGear(name) || IsGear(at("slug"))) return null;
                return new R.Fam
                {
                    Slug = at("slug"), Url = at("url"), Name = name, Label = "",
                    Group = at("group"), Series = "",
                    Ip = at("ip"), Ik = at("ik"),
                    Image = at("image_url"),
                    Sheet = at("datasheet_url").Length > 0 ? at("datasheet_url") : at("brochure_url"),
                };
            },

            ReadCode = (at, f) =>
            {
                // The nest under the family is what says WHICH thing a luminaire is.
                var group = at("article_group");
                // Columns and Brackets are exempt from the fitting filter, because "bracket" would
                // otherwise refuse that category's own rows.
                if (!(f != null && string.Equals(f.Group, "Columns and Brackets", StringComparison.OrdinalIgnoreCase))
                    && NotAFitting(group)) return null;

                var sheet = at("datasheet_url");
                var page = at("article_url");
                return new LightVariant
                {
                    Code = at("code"), Label = at("article_group"),
                    Wattage = R.Unit(at("wattage_w"), "W"), Lumen = R.Unit(at("lumen_lm"), "lm"),
                    Cct = at("cct"), Cri = at("cri"), Beam = "",
                    Ip = at("ip").Length > 0 ? at("ip") : (f == null ? "" : f.Ip),
                    Ik = at("ik").Length > 0 ? at("ik") : (f == null ? "" : f.Ik),
                    Dims = at("dimensions"),
                    Materials = "", Finish = at("finish"), Mounting = "",
                    Notes = R.Join(at("name"), at("light_source"), at("efficacy_lm_w"), R.Unit(at("weight_kg"), "kg")),
                    CadUrl = at("dialux_url"),
                    DatasheetUrl = at("datasheet_pdf").Length > 0 ? at("datasheet_pdf") :
                        (sheet.Length > 0 ? sheet :
                         (page.Length > 0 ? page : (f == null ? "" : f.Sheet))),
                    IesUrl = at("ies_url").Length > 0 ? at("ies_url") : at("relux_url"),
                    SourceUrl = f == null ? "" : f.Url, PageUrl = f == null ? "" : f.Url,
                };
            },
        });
    }
}
