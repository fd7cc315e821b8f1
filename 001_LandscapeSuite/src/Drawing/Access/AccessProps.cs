using System;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// The flight commands' own Properties…: opens the picked item's type
    /// page (Steps or Ramp Properties) from the command that places it,
    /// offered only when the item's shelf is a Flights shelf.
    /// </summary>
    public static class AccessProps
    {
        public const string Keyword = "Properties";

        /// <summary>The keyword suffix for a command's prompt, so the two
        /// flight commands carry one literal.</summary>
        public const string KeyWords = " | P: Properties…";

        /// <summary>Opens the picked type's variant page. When it closes, the
        /// item's variant values are read back and <paramref name="after"/>
        /// runs, so the pick lays at the saved sizes.</summary>
        public static void Open(AccessPlace.Item item, Editor ed, string cmd, Action after)
        {
            try
            {
                // Without an item there is no type page to open, so the user is told to pick one
                // first.
                if (item == null)
                {
                    AccessPlace.Say(ed, cmd, "no item picked — " + Keyword + "… opens a type's (Item picks one).");
                    return;
                }
                var def = Db.BlockJobFirst(item.BlockId);
                // The page opens only when the type window accepts this definition and variant.
                if (def == null || !TypePropertiesWindow.Takes(def, item.VariantKey))
                {
                    AccessPlace.Say(ed, cmd, item.Words + " has no Steps or Ramp Properties (its shelf is not a Flights shelf).");
                    return;
                }
                // The callback runs when the window closes, after the message below has already
                // been written.
                TypePropertiesWindow.Open(null, def, item.VariantKey, () =>
                {
                    // The variant's values are re-read, and the caller
                    // follows, so the pick lays at the tuned sizes.
                    try { string nm; item.Vals = Db.VariantValsOf(item.BlockId, item.VariantKey, out nm); }
                    catch (Exception ex) { Fault.Note("AccessProps — the saved type was not read back", ex); }
                    // The after callback runs even when the re-read failed, and then uses the old
                    // values.
                    if (after != null) try { after(); }
                        catch (Exception ex) { Fault.Note("AccessProps — the ghost did not follow the save", ex); }
                });
                AccessPlace.Say(ed, cmd, FlightProps.Title(TypePropertiesWindow.ApplicationOf(def, item.VariantKey))
                    + " is open: its Save reaches this flight before you click.");
            }
            catch (Exception ex) { Fault.Note("AccessProps.Open", ex); }
        }
    }
}
