/*
 * Turns the outcome of reading the drawing into the text several panels show. After folds whether
 * a document was present and whether the read threw into one DrawingRead state. Each text method
 * switches on that state, and its default branch words any other state as a read still under way.
 * Why supplies an optional bracketed reason to the two failure hints.
 */
using System;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Core
{
    public static class LayersReadWords
    {
        /// <summary>
        /// The document check comes first, so a missing drawing is never reported as a failure:
        /// After(false, true) gives NoDrawing, while After(true, true) gives Failed.
        /// </summary>
        public static DrawingRead After(bool hadDocument, bool threw)
        {
            if (!hadDocument) return DrawingRead.NoDrawing;
            return threw ? DrawingRead.Failed : DrawingRead.Read;
        }

        private static string Why(string why)
        {
            // Trims spaces and trailing full stops so the reason does not double the caller's own
            // stop: " locked. " becomes " (locked)". Null or blank gives "", and the hint then
            // reads without brackets.
            why = (why ?? "").Trim().TrimEnd('.');
            return why.Length == 0 ? "" : " (" + why + ")";
        }

        public static string LayersHint(DrawingRead s, string why)
        {
            switch (s)
            {
                case DrawingRead.NoDrawing:
                    return "No drawing is open — open one and its layers show here.";
                case DrawingRead.Failed:
                    // The failure text puts the bracketed reason straight after "read" and before
                    // the sentence's own full stop.
                    return "The drawing's layers could not be read" + Why(why)
                        + ". Bring the drawing in front, or close and open this window, to read it again.";
                case DrawingRead.Read:
                    // Under Read this text says the drawing has no layers, so it only fits a read
                    // that found none to list.
                    return "This drawing has no layers to show.";
                // Any DrawingRead value not named above falls here and is worded as still reading.
                default:
                    return "Reading the drawing's layers…";
            }
        }

        public static string LayersFoot(DrawingRead s)
        {
            switch (s)
            {
                case DrawingRead.NoDrawing: return "No drawing open — open one to read its layers.";
                case DrawingRead.Failed: return "The drawing's layers could not be read.";
                // A successful read yields "nothing to bring to standard" rather than the
                // empty-drawing wording the hint uses.
                case DrawingRead.Read: return "Nothing to bring to standard.";
                default: return "Reading the drawing's layers…";
            }
        }

        public static string PensHint(DrawingRead s, string why)
        {
            switch (s)
            {
                case DrawingRead.NoDrawing:
                    return "No drawing is open — open one, or look at the Whole Project.";
                case DrawingRead.Failed:
                    // Same reason bracket as in LayersHint, but it is followed by a dash clause
                    // pointing to the Whole Project view instead of a new sentence.
                    return "The drawing's layers could not be read" + Why(why)
                        + " — look at the Whole Project, or open this window again.";
                case DrawingRead.Read:
                    return "This drawing prints no pens.";
                default:
                    return "Reading the drawing's layers…";
            }
        }

        public static string ApplyToHint(DrawingRead s)
        {
            switch (s)
            {
                case DrawingRead.NoDrawing:
                    return "No drawing open — open one to apply a Sheet Look to its layouts.";
                case DrawingRead.Failed:
                    return "The drawing could not be read, so its layouts are not listed.";
                case DrawingRead.Read:
                    return "This drawing has no paper layout.";
                default:
                    return "Reading the drawing…";
            }
        }

        /// <summary>The strip's own chip beside the name.</summary>
        public static string HeadChip(DrawingRead s, string name, string scale)
        {
            switch (s)
            {
                case DrawingRead.Read:
                    // The scale is added after a middle dot only when it is non-empty: name "Site
                    // Plan" with scale "1:200" gives "Site Plan · 1:200".
                    return name + (String.IsNullOrEmpty(scale) ? "" : " · " + scale);
                case DrawingRead.NoDrawing:
                    return "No drawing open";
                case DrawingRead.Failed:
                    // A failed read still shows the drawing's name when one is known, and falls
                    // back to generic words when it is not.
                    return !String.IsNullOrEmpty(name) ? name + " · not read" : "Drawing not read";
                default:
                    return "Reading the drawing…";
            }
        }

        /// <summary>The Annotations foot's undo claim: only where a write happened.</summary>
        public static string AnnoFoot(DrawingRead s, string name)
        {
            switch (s)
            {
                case DrawingRead.Read:
                    return "Bring to Standard writes these styles into " + name + " — nothing moves; one Ctrl+Z (LSANNOFIX).";
                case DrawingRead.NoDrawing:
                    return "No drawing open — the standard is shown; Bring to Standard needs a drawing in front.";
                case DrawingRead.Failed:
                    return "The drawing could not be read — the standard is shown; open this window again to bring it to standard.";
                default:
                    return "Reading the drawing…";
            }
        }
    }
}
