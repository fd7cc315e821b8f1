/*
 * Three small enums: vertical placement, horizontal placement and border styles.
 */
namespace LandscapeSuite.Core.Xl {
    public enum XlV { Top, Center, Bottom }
    public enum XlBorderStyle { None, Thin, Hair, Medium }

    public enum XlH { Left, Center, Right }
}
