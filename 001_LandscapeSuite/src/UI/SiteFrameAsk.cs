using System;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // The one question the site frame asks, in the house's own window — shared by the Site
    // tab's first-open offer, the Site Frame row's pick, and the Schedule tab's hatch
    // commands, so the three sound alike and a missing drawing asks the same way.
    internal static class SiteFrameAsk
    {
        // Asks whether hatches are measured from the offered site UCS (or, with no offer,
        // says there is none). True when answered; pick is the offered frame when taken,
        // otherwise null.
        public static bool Ask(string path, HatchSite.Frame offer, bool typed, out HatchSite.Frame pick)
        {
            pick = null;
            try
            {
                System.Windows.ResourceDictionary R = null;
                // The palette's resources are only a style; if it cannot be made the window still
                // opens unstyled.
                try { PluginEntry.EnsurePalette(); R = PluginEntry.View != null ? PluginEntry.View.Resources : null; }
                catch { }
                string name = System.IO.Path.GetFileNameWithoutExtension(path ?? "") ?? "";
                AskWindow ask;
                if (offer != null)
                {
                    ask = new AskWindow(R, "Measure Hatches From the Site?",
                        typed ? "The Drawings card's Site Frame row keeps the answer."
                              : "Asked once — the Drawings card's Site Frame row keeps the answer and changes it.",
                        "Yes, From UCS \"" + offer.Name + "\"");
                    // The drawing's file name stands in for "This drawing's" when there is one; an
                    // empty name keeps the stock words.
                    ask.Para(HatchSite.Question(offer).Replace("This drawing's", name.Length > 0 ? name + "'s" : "This drawing's"));
                    ask.Para("A bed's angle and Lay's 0° · 90° · 45° are then measured from UCS \""
                        + offer.Name + "\", whatever UCS you are in, so a sheet turned to the "
                        + "site prints them as their card says. Beds already drawn keep their "
                        + "lines; Health lists any that run off the site.");
                    ask.AddSecond("No, the Current UCS", false);
                }
                else
                {
                    ask = new AskWindow(R, "No Site Frame?",
                        "Make your site UCS current first to measure from it.", "Keep No Site");
                    ask.Para("No named UCS at an angle is current. With no site frame, hatches and Lay "
                        + "read whatever UCS is current when they are drawn, as before.");
                }
                // A typed command can be cancelled, while the first-open offer is only put off.
                ask.Stay.Content = typed ? "Cancel" : "Not Now";
                // Owning the window to the main CAD window keeps it in front of it; failing that,
                // it still opens unowned.
                try { new System.Windows.Interop.WindowInteropHelper(ask).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
                catch { }
                // Closing or staying answers nothing, so pick stays null and false is returned.
                if (!ask.ShowDialog().GetValueOrDefault()) return false;
                // Only the first button takes the offer; with no offer, the answer is always null.
                pick = offer != null && !ask.Second ? offer : null;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure here keeps nothing and reads as unanswered.
                Fault.Note("SiteFrameAsk — the question did not open; nothing is kept", ex);
                return false;
            }
        }
    }
}
