using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>A light's mark is drawn at the drawing's plot scale, like a plant tag, because a mark
    /// is a graphic that prints at its size. A light placed in a drawing whose plot scale is unset
    /// (1:1) is therefore placed off-scale, and the thing to do is set the scale. This is one plain
    /// question, asked once per drawing. "Place at 1:1" places the lights as they are. "Set the
    /// Scale…" opens the drawing's properties, and it cancels the placement, as "Keep It"
    /// does.</summary>
    internal static class LightScaleQuestion
    {
        internal const string Title = "Place the Lights";
        internal const string SetWord = "Set the Scale…";
        internal const string OneWord = "Place at 1:1";
        internal const string Detail =
            "A light's mark prints at its size on paper through the drawing's plot scale, as a tag does: " +
            "at 1:1 a 3.5 mm mark is 3.5 mm of model. Set the Scale… opens this drawing's Scale row on " +
            "the Drawings card; Place at 1:1 places them as they are.";
        /// <summary>
        /// Holds drawings whose user chose "Place at 1:1", so the question is not asked for them
        /// again this session; keys match regardless of case, and a drawing with no path shares the
        /// single "" entry.
        /// </summary>
        private static readonly HashSet<string> _toldOneToOne =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static bool Needs(double den, string path)
        {
            // Any denominator more than 1e-9 away from 1 counts as a set scale, so tiny float
            // noise around 1.0 still asks.
            if (Math.Abs(den - 1.0) > 1e-9) return false;
            lock (_toldOneToOne) return !_toldOneToOne.Contains(path ?? "");
        }

        internal static string Sentence(string drawing)
            => (string.IsNullOrEmpty(drawing) ? "This drawing" : drawing) +
               " has no plot scale yet: it reads 1:1.";

        /// <summary>Ask before placing lights. True to place now; false to cancel.</summary>
        internal static bool Ask(System.Windows.ResourceDictionary kit)
        {
            try
            {
                Document d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (d == null) return true;
                string src;
                double den = Ink.PlotDenominatorOf(d.Database, out src);
                string path = null;
                // When the database path cannot be read, the document name stands in, so the
                // question is still keyed to one drawing.
                try { path = DrawingOf.Path(d.Database); } catch { path = d.Name; }
                if (!Needs(den, path)) return true;
                var a = LandscapeSuite.UI.Ask.Three(kit, Title,
                    Sentence(System.IO.Path.GetFileNameWithoutExtension(path ?? "")), Detail,
                    SetWord, OneWord, "Keep It", null);
                // Only "Place at 1:1" records the drawing; "Set the Scale…" and "Keep It" leave it
                // unrecorded, so the next placement asks again.
                if (a == AskAnswer.Second)
                {
                    lock (_toldOneToOne) _toldOneToOne.Add(path ?? "");
                    return true;
                }
                if (a == AskAnswer.Act)
                {
                    // The properties card is opened through the view's dispatcher, after this call
                    // has returned false, and only when a path is known.
                    var plugin = PluginEntry.View;
                    if (plugin != null && !string.IsNullOrEmpty(path))
                        plugin.Dispatcher.BeginInvoke(new Action(
                            () => plugin.OpenDrawingPropertiesFor(path)));
                }
                return false;
            }
            catch (Exception ex)
            {
                // A failure anywhere in asking lets placement go ahead, so the question never
                // blocks the lights.
                Fault.Note("LightScaleQuestion — the question did not open; the lights are placed as the scale stands", ex);
                return true;
            }
        }
    }
}
