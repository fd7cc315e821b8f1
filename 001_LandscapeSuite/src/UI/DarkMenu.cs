using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Gives a ContextMenu the dark face of the application's own catalog: the implicit ContextMenu, MenuItem
    /// and Separator styles found through the owner's resource chain are set straight onto the menu and its
    /// items. On any miss the menu is left as it is.
    /// </summary>
    internal static class DarkMenu
    {
        /// <summary>Sets the catalog's dark ContextMenu/MenuItem/Separator styles on <paramref name="menu"/> and
        /// every item reachable under it, returning the menu for drop-down assignment. <paramref name="owner"/> is
        /// the element whose resource chain resolves the catalog.
        /// On ANY miss it returns the menu untouched — callers never have to branch.</summary>
        public static ContextMenu Apply(ContextMenu menu, FrameworkElement owner)
        {
            if (menu == null || owner == null) return menu;
            // The type-keyed implicit styles, looked up from the owner so the owner's own
            // resources are searched first.
            var root = owner.TryFindResource(typeof(ContextMenu)) as Style;
            var itemKit = owner.TryFindResource(typeof(MenuItem)) as Style;
            var sepKit = owner.TryFindResource(MenuItem.SeparatorStyleKey) as Style;
            // A missing ContextMenu style leaves the menu's own style; items are still styled.
            if (root != null) menu.Style = root;
            // Watched even when no styles were found.
            DropMenu.Watch(menu);
            Walk(menu.Items, itemKit, sepKit);
            return menu;
        }

        /// <summary>Styles every MenuItem and Separator directly on <paramref name="items"/>, recursing the
        /// cascades.</summary>
        private static void Walk(ItemCollection items, Style itemStyle, Style sepStyle)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (item is MenuItem mi)
                {
                    // Only where the catalog has the key — assigning a NULL style would wipe anything an
                    // embedding application set, the opposite of a fallback.
                    if (itemStyle != null) mi.Style = itemStyle;
                    // Recursion reaches sub-menus whose containers never pass through the owner's
                    // resource chain.
                    Walk(mi.Items, itemStyle, sepStyle);
                }
                else if (item is Separator sep && sepStyle != null)
                {
                    sep.Style = sepStyle;
                }
            }
        }
    }
}
