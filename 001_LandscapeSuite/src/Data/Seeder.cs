/*
 * Prepares the library store. When writes are refused it returns the refusal text before changing
 * anything. Otherwise it seeds the top-level category tree only if no categories exist, runs each
 * catalog step in turn, and returns a short summary.
 */
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static class Seeder
    {
        public static string Run()
        {
            if (Db.WritesRefused) return Db.WriteRefusal;
            var did = new List<string>();
            if (!Db.HasCategories()) { SeedCategories(); did.Add("category tree seeded (D16)"); }
            var prepared = Db.EnsureSoftscapeCatalog();
            if (prepared != null) did.Add(prepared);
            Db.EnsureElementCatalog();
            Db.EnsureLayingPatterns();
            Db.EnsureFinishes();
            Db.EnsureFurnitureShelves();
            Db.EnsureSiteElements();
            Db.PlanterPrefixOnce();
            Db.EnsureCategoryCodes();
            // Only the category seeding and a non-null softscape result go into the summary, so
            // when neither happens the text is "library ready".
            return did.Count > 0 ? string.Join(" · ", did.ToArray()) : "library ready";
        }

        static void SeedCategories()
        {
            // Each root row gets a null parent, a sort number and an L-prefixed code.
            Db.AddCategory(null, "Softscape", 1, "L-PLNT");
            Db.AddCategory(null, "Hardscape", 2, "L-SITE");
            Db.AddCategory(null, "Furniture", 2, "L-FURN");
            Db.AddCategory(null, "Lighting", 3, "L-LITE");
            Db.AddCategory(null, "Irrigation", 4, "L-IRRG");
            Db.AddCategory(null, "MEP", 5, "L-MEP");
            Db.AddCategory(null, "Roads & Networks", 6, "L-ROAD");
            Db.AddCategory(null, "Details", 7, "L-DETL");
            Db.AddCategory(null, "Annotation", 8, "L-ANNO");
        }
    }
}
