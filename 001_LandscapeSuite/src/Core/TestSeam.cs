using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Core
{
    // Tests-only hooks. Each defaults to null, so in a shipping run every
    // call to one is a null-check that does nothing.
    internal static class TestSeam
    {
        // Lets a test fail a named phase on demand, so a transactional
        // operation's own rollback can be checked against a real AutoCAD.
        internal static Func<string, bool> FaultOn;

        internal static bool Fault(string name)
        {
            // The hook is read once into a local, so a test clearing it between the check and the
            // call cannot cause a null call.
            var f = FaultOn; return f != null && f(name);
        }

        // ALLAVIA-117 — runs once the block-tag branch has done its work.
        internal static Action<Document, List<LandscapeSuite.Annotation.BlockTagPlacer.AtOnceTag>> AfterBlockTags;

        // ALLAVIA-118 — adjusts a missing-tag count.
        internal static Func<string, string, int> MissingTagBump;

        // ALLAVIA-119 — hooks around the health collection and its timeline.
        internal static Action BeforeHealthCollect;
        internal static Action<ProblemList> AfterHealthCollect;
        internal static Action<string, long, IList<Problem>> HealthTimeline;

        // ALLAVIA-120 — supplies the origin the home light reads.
        internal static Func<string> LightOrigin;

        // ALLAVIA-154 — sees a noted connection as it is folded in.
        internal static Action<object, string, int, string, string> LightNoted;

        // ALLAVIA-187 — fires with a caption's shown tags and the file's.
        internal static Action<string, System.Collections.Generic.List<LandscapeSuite.Annotation.Tidy.SkT>, System.Collections.Generic.List<LandscapeSuite.Annotation.Tidy.SkT>> SketchStage;
        // GAP-188: one whole clean-all pass was timed.
        internal static Action<string, long> TidyTiming;
        internal static Action<LandscapeSuite.Annotation.Tidy.Ctx, System.Collections.Generic.List<LandscapeSuite.Annotation.Tidy.TTag>, string> TidyPolishTick;
    }
}
