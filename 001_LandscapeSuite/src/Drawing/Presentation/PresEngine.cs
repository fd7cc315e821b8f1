using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>
    /// The look, drawn from the records: dressing, following, undressing and resetting rotations.
    /// </summary>
    public static class PresEngine
    {
        /// <summary>What the drawing holds, read without changing a thing — how many species have no
        /// definition yet, how many placed instances are turned, and how many still stand on another
        /// definition than the one their name finds.</summary>
        public static PresScene Peek(out int undressed, out int rotated, out int stale)
        {
            undressed = rotated = stale = 0;
            PresScene hand = null;
            int missing = 0, turned = 0, old = 0;

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return new PresScene();

            try
            {
                // The read lock is held while the scene is read, so nothing is changed during the
                // count.
                using (UndoGroup.ReadLock(document))
                using (var tr = document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    hand = PresScene.Read(document.Database, tr, PresPalette.Read());

                    // The plot check runs only when there are hard areas; a failure is noted and the read goes on.
                    if (hand.Hard.Count > 0)
                    {
                        // PlotCheck fills hand.PlotLayout through the out argument even when
                        // PlotWords is assigned here.
                        try { hand.PlotWords = PresPavingDraw.PlotCheck(document.Database, tr, out hand.PlotLayout); }
                        catch (Exception ex) { Fault.Note("PresEngine.Peek — the plot check", ex);  }
                    }

                    var blocks = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                    foreach (PresSceneSpecies sp in hand.Species)
                    {
                        // Species without placed instances are counted nowhere.
                        if (sp.Instances.Count == 0) continue;
                        bool exists = blocks.Has(sp.DefinitionName);
                        if (!exists) missing++;

                        ObjectId defId = exists ? blocks[sp.DefinitionName] : ObjectId.Null;
                        foreach (PresInstance inst in sp.Instances)
                        {
                            // Rotations within 1e-6 of zero count as unturned; SetRotationZero
                            // uses the same tolerance, so those instances are neither counted here
                            // nor set there.
                            if (Math.Abs(inst.Rotation) > 1e-6) turned++;
                            // Only instances of a species whose definition exists can be stale;
                            // missing ones count under undressed.
                            if (exists && inst.Definition != defId) old++;
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                // On a failure the counts already gathered are still returned, and a partly read
                // scene is returned as it stands.
                Fault.Note("PresEngine.Peek", ex);
            }

            undressed = missing;
            rotated = turned;
            stale = old;
            // A failure before the scene was read still returns an empty scene, never null.
            return hand ?? new PresScene();
        }

        /// <summary>
        /// The whole Look followed once with the hand the settings remember — only when that hand's
        /// records still stand and the drawing already has a presentation state switched on.
        /// </summary>
        /// <returns>What followed; or nothing.</returns>
        public static PresLookReport Follow()
        {
            PresSettings held = PresSettings.Read();
            if (string.IsNullOrEmpty(held.Hand)) return null;

            PresRecord hand = PresRecord.Find(held.Hand);
            if (hand == null) return null;                 // the hand's records stood no more

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return null;

            // The drawing's choosing, read, not made. A drawing never looked at waits.
            bool chosen = false;
            try
            {
                using (var tr = document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Follow only reads the states; a drawing with no presentation state on is
                    // left unchanged.
                    chosen = PresStates.AnyOn(document.Database, tr);
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Fault.Note("PresEngine.Follow — the drawing's look was not read", ex);
                return null;
            }
            if (!chosen) return null;

            // Follow never redresses: only species missing or with a differing signature are
            // dressed.
            return Look(hand, held, false);
        }

        /// <summary>
        /// The Follow's line: the paving's look alone — or nothing when nothing of the paving was drawn
        /// or swept, or when the follow failed.
        /// </summary>
        public static string FollowLine()
        {
            try
            {
                var report = Follow();
                // Drawn + Swept of zero means the paving's look is unchanged, so no line is shown.
                return report == null || report.Paving == null || report.Paving.Drawn + report.Paving.Swept == 0
                    ? null
                    : "the Presentation followed — " + report.Paving.Line() + ".";
            }
            catch (Exception ex)
            {
                Fault.Note("PresEngine.FollowLine — the paving's look did not follow; the next hand click draws it", ex);
                return null;
            }
        }

        /// <summary>Draw the hand <paramref name="record"/>, at <paramref name="set"/>'s options. Without a
        /// record the shipped pencil dresses the species and the stock working state is applied.</summary>
        /// <returns>What the Look did; or nothing when it could not run in the document.</returns>
        public static PresLookReport Look(PresRecord record, PresSettings set, bool redress = false)
        {
            var rep = new PresLookReport();
            var palette = PresPalette.Read();
            Database undoDb = null;

            bool ran = CommandBridge.RunInDocument((document, tr) =>
            {
                undoDb = document.Database;
                PresScene scene = PresScene.Read(document.Database, tr, palette);
                rep.Species = scene.Species.Count;
                rep.Instances = scene.InstanceCount;
                rep.Areas = scene.Hard.Count;
                rep.FurniturePieces = PresFurnDraw.Count(document.Database, tr);
                rep.LightCount = PresLightDraw.Count(document.Database, tr);

                // With nothing placed the method returns early, and rep.Line() then reports that
                // there is nothing to dress.
                if (rep.Species == 0 && rep.Areas == 0 && rep.FurniturePieces == 0 && rep.LightCount == 0)
                {
                    // Nothing to dress; without a hand the stock working state is still set.
                    if (record == null)
                    {
                        rep.Layers = PresStates.Working(document.Database, tr);
                        // State stays "" when the working state set no layers, so nothing is saved
                        // with the drawing.
                        rep.State = rep.Layers > 0 ? "LS Working" : "";
                    }
                    return;
                }

                var blocks = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);

                // The species to dress: all on a redress, those without a definition, and those whose
                // definition's signature differs from the hand's.
                PresScene aDrawn = new PresScene { MetresPerUnit = scene.MetresPerUnit };
                string aMade = record != null ? record.GeometrySignature() : null;
                foreach (PresSceneSpecies sp in scene.Species)
                {
                    if (sp.Instances.Count == 0) continue;
                    // A species whose definition is missing is dressed only when a hand is given;
                    // without a hand, missing definitions fall to the signature test below, which
                    // is skipped because aMade is null.
                    if (redress || (record != null && !blocks.Has(sp.DefinitionName)))
                    {
                        aDrawn.Species.Add(sp);
                    }
                    else if (aMade != null && blocks.Has(sp.DefinitionName))
                    {
                        try
                        {
                            var existing = (BlockTableRecord)tr.GetObject(blocks[sp.DefinitionName], OpenMode.ForRead);
                            // A definition that cannot be read is left out of the dressing and
                            // falls through to Retarget below.
                            if (PresDefinitions.SignatureOf(existing) != aMade) aDrawn.Species.Add(sp);
                        }
                        catch
                        {
                        }
                    }
                }

                // Layers are ensured before any dressing or drawing, so the definitions and look
                // entities have layers to land on.
                PresDefinitions.EnsureLayers(document.Database, tr, scene);

                if (aDrawn.Species.Count > 0)
                {
                    rep.Dress = PresDefinitions.Dress(document.Database, tr, aDrawn, palette,
                        record ?? PresRecord.ShippedByKey("pencil"), redress);
                    rep.Dressed = rep.Dress.Species;
                }

                // Species just dressed are left to Dress itself; only the rest have their
                // instances pointed at the definition their name finds, which is what Peek counts
                // as stale.
                foreach (PresSceneSpecies sp in scene.Species)
                    if (!aDrawn.Species.Contains(sp))
                        rep.Retargeted += PresDefinitions.Retarget(tr, blocks, sp);

                // Without a hand: the stock working state.
                if (record == null)
                {
                    rep.Layers = PresStates.Working(document.Database, tr);
                    rep.State = "LS Working";
                    return;
                }

                if (scene.Areas.Count > 0)
                {
                    // The ground is redrawn only when something was dressed, on a redress, when there is
                    // none yet, or when it was drawn by another hand.
                    if (aDrawn.Species.Count > 0 || redress
                        || !PresGround.Any(tr, document.Database)
                        || PresGround.SignatureDiffers(tr, document.Database, record))
                        rep.Ground = PresGround.Redraw(document.Database, tr, scene, record, palette);
                }

                rep.Paving = PresPavingDraw.Redraw(document.Database, tr, scene, set.Hour);

                // Kerbs, furniture and lights each fail alone: a fault is noted and the rest of
                // the Look still commits.
                try { PresKerbDraw.Redraw(document.Database, tr); }
                catch (Exception ex) { Fault.Note("PresEngine.Look — the kerbs' look (KR14)", ex); }

                // The furniture's own look, in the look's hour and palette.
                try { rep.Furniture = PresFurnDraw.Redraw(document.Database, tr, set.Hour, palette); }
                catch (Exception ex) { Fault.Note("PresEngine.Look — the furniture's look (SF18 · SF57)", ex); }

                // The lights' own look.
                try { rep.Lights = PresLightDraw.Redraw(document.Database, tr); }
                catch (Exception ex) { Fault.Note("PresEngine.Look — the lights' glow (LS2 look B)", ex); }

                var drawn = new List<PresSpecies>();
                foreach (PresSceneSpecies sp in scene.Species) drawn.Add(sp.Species);
                rep.Layers = PresStates.Apply(document.Database, tr, record, set, drawn);
                rep.State = PresLayers.StateName(record);
            });

            // When the document run did not happen, no lineweight or state change follows.
            if (!ran) return null;

            // Lineweight display: switched on by a hand, the previous value remembered and restored
            // when the stock working state is applied.
            try
            {
                // The lineweight and saved-state steps run only when the Look found species or
                // areas or set layers; a run on an empty Model with a hand leaves LWDISPLAY and
                // the saved state alone.
                if (rep.Species > 0 || rep.Areas > 0 || rep.Layers > 0)
                {
                    const string LwdKey = "pj_pres_lwdisplay_prev";
                    string held = Db.GetSetting(LwdKey);
                    short now = 0;
                    // When the variable cannot be read, now stays 0, so a hand Look still switches
                    // the display on.
                    try { now = Convert.ToInt16(Application.GetSystemVariable("LWDISPLAY")); } catch { }

                    if (record != null)
                    {
                        // The prior value is stored only once, on the first hand Look; later hand
                        // Looks, which find LWDISPLAY already 1, must not overwrite it, or the
                        // stock working state would restore 1 instead of the user's own value.
                        if (held == null) Db.SetSetting(LwdKey, now.ToString());
                        if (now == 0) Application.SetSystemVariable("LWDISPLAY", (short)1);
                    }
                    else if (held != null)
                    {
                        short prior;
                        // A stored value that does not parse is still dropped, so a bad setting
                        // never blocks the next hand from storing a fresh one.
                        if (short.TryParse(held, out prior) && prior != now)
                            Application.SetSystemVariable("LWDISPLAY", prior);
                        Db.DropSetting(LwdKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("PresEngine.Look — LWDISPLAY", ex);
            }

            // The state the Look left on is saved with the drawing.
            try
            {
                // undoDb is set only inside the run, so a null here means the lambda never began.
                if (rep.Species > 0 || rep.Areas > 0 || rep.Layers > 0)
                    if (undoDb != null && !string.IsNullOrEmpty(rep.State)) PresStates.SaveState(undoDb, rep.State);
            }
            catch (Exception ex)
            {
                Fault.Note("PresEngine.Look — state", ex);
            }

            Regen();
            return rep;
        }

        /// <summary>
        /// Takes the whole look off: the drawn ground, paving, kerbs, furniture and lights are erased,
        /// every placed instance goes back onto its library symbol and the look definitions are erased.
        /// </summary>
        /// <returns>The line of what was undone; or nothing when it could not run in the document.</returns>
        public static string Undress()
        {
            int inst = 0, defs = 0, ground = 0, kept = 0, paving = 0, furn = 0;

            bool ran = CommandBridge.RunInDocument((document, tr) =>
            {
                Database db = document.Database;
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Model space is opened for write because the ground entities are erased from it
                // directly.
                var msBtr = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                ground = PresGround.EraseOurs(tr, msBtr);
                paving = PresPavingDraw.EraseAll(db, tr);
                try { paving += PresKerbDraw.EraseAll(db, tr); }
                catch (Exception ex) { Fault.Note("PresEngine.Undress — the kerbs' look", ex); }
                try { furn = PresFurnDraw.EraseAll(db, tr); }
                catch (Exception ex) { Fault.Note("PresEngine.Undress — the furniture's look", ex);  }
                try { furn += PresLightDraw.EraseAll(db, tr); }
                catch (Exception ex) { Fault.Note("PresEngine.Undress — the lights' glow", ex); }

                // Every Look block in the drawing.
                var looks = new List<ObjectId>();
                // Blocks that cannot be read or classified are skipped, not treated as looks.
                foreach (ObjectId id in blocks)
                    try { if (PresNames.KindOf((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)) == PresNames.DefKind.Look) looks.Add(id); }
                    catch { }

                foreach (ObjectId id in looks)
                {
                    var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    string born = PresDefinitions.SourceNameOf(btr);

                    // Without the library's definition it is kept as it stands.
                    if (string.IsNullOrEmpty(born) || !blocks.Has(born))  { kept++; continue; }

                    ObjectId shipped = blocks[born];
                    // Nested and erased references are included, so every reference moves off the
                    // definition before it is erased.
                    foreach (ObjectId refId in btr.GetBlockReferenceIds(true, true))
                    {
                        try
                        {
                            var br = (BlockReference)tr.GetObject(refId, OpenMode.ForWrite);
                            br.BlockTableRecord = shipped;
                            br.RecordGraphicsModified(true);
                            inst++;
                        }
                        catch (Exception ex)
                        {
                            Fault.Note("PresEngine.Undress — an instance was not moved back", ex);
                        }
                    }

                    // The definition is erased even when some instances failed to move; that fault
                    // is noted and the erase may then fail on its own and be noted too.
                    try { btr.UpgradeOpen(); btr.Erase(); defs++; }
                    catch (Exception ex) { Fault.Note("PresEngine.Undress — " + btr.Name + " was not erased", ex); }
                }

                // Back to the stock working state.
                PresStates.Working(db, tr);
            });

            // When the run did not happen, null is returned and no regeneration is done.
            if (!ran) return null;

            Regen();
            return inst + " placed back on their symbols · " + defs + " definitions erased"
                + (ground > 0 ? " · " + ground + " ground entities erased" : "")
                + (paving > 0 ? " · " + paving + " of the paving's look erased" : "")
                + (furn > 0 ? " · " + furn + " of the furniture's look erased" : "")
                + (kept > 0 ? " · " + kept + " kept (their symbol is gone)" : "");
        }

        /// <summary>
        /// The Library's click: the Look with every species dressed anew.
        /// </summary>
        public static PresLookReport Library(PresRecord record, PresSettings set)
        {
            return Look(record, set, redress: true);
        }

        /// <summary>Every placed instance's angle set to 0. The number of the instances set (those
        /// already at 0 are not counted).</summary>
        public static int SetRotationZero()
        {
            int done = 0;
            var palette = PresPalette.Read();
            // The result of the run is not checked; when it did not happen, done stays 0.
            CommandBridge.RunInDocument((document, tr) =>
            {
                var scene = PresScene.Read(document.Database, tr, palette);
                foreach (PresSceneSpecies sp in scene.Species)
                    foreach (PresInstance inst in sp.Instances)
                        if (Math.Abs(inst.Rotation) > 1e-6)
                            try
                            {
                                ((BlockReference)tr.GetObject(inst.Id, OpenMode.ForWrite)).Rotation = 0;
                                done++;
                            }
                            catch (Exception ex)
                            {
                                Fault.Note("PresEngine.SetRotationZero — " + sp.Species.Name, ex);
                            }
            });
            Regen();
            return done;
        }

        private static void Regen()
        {
            try
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document != null) document.Editor.Regen();
            }
            catch
            {
            }
        }
    }

    public sealed class PresFurnReport
    {
        /// <summary>Pieces coloured.</summary>
        public int Pieces;
        /// <summary>Distinct sizes among them.</summary>
        public int Sizes;
        /// <summary>
        /// Pieces coloured part by part, shown in the line only when above zero.
        /// </summary>
        public int FromParts;
        /// <summary>Pieces inside other blocks — counted but not drawn.</summary>
        public int Skipped;

        public string Line()
        {
            if (Pieces == 0) return "";
            return Pieces + (Pieces == 1 ? " furniture piece" : " furniture pieces")
                 + " coloured (" + Sizes + (Sizes == 1 ? " size" : " sizes")
                 + (FromParts > 0 ? ", " + FromParts + " part by part" : "") + ")"
                 + (Skipped > 0 ? " · " + Skipped + " inside other blocks left plain" : "");
        }
    }

    /// <summary>What a Look did, for the record and for the line beside the button.</summary>
    public sealed class PresLookReport
    {
        public int Layers;
        public int Species;
        public int Instances;
        /// <summary>How many species were dressed by this Look.</summary>
        public int Dressed;
        /// <summary>How many instances were pointed at an already-existing definition.</summary>
        public int Retargeted;
        public PresGroundReport Ground;
        public PresDressReport Dress;
        public PresPavingReport Paving;
        public int Areas;
        /// <summary>What the furniture's look did.</summary>
        public PresFurnReport Furniture;
        public int FurniturePieces;
        /// <summary>What the lights' own look did.</summary>
        public PresLightReport Lights;
        public int LightCount;
        /// <summary>The state the Look left on; "" when none was set.</summary>
        public string State = "";

        public string Line()
        {
            if (Species == 0 && Areas == 0 && FurniturePieces == 0 && LightCount == 0)
                return "nothing placed by the suite in Model — the Look has nothing to dress";

            // Each look's own products, every one with its own words.
            string s = State + (Species > 0 ? " · " + Species + " species · " + Instances + " placed" : "")
                + (Ground != null && Ground.Areas > 0 ? " · " + Ground.Line() : "");
            // Each report's Line() returns "" when it has nothing to say, so empty parts add no
            // separator.
            if (Paving != null && Paving.Line().Length > 0) s += " · " + Paving.Line();
            if (Furniture != null && Furniture.Line().Length > 0) s += " · " + Furniture.Line();
            if (Lights != null && Lights.Line().Length > 0) s += " · " + Lights.Line();
            if (Dressed > 0) s += " · " + Dressed + " dressed on the way";
            // These are instances pointed at an existing definition instead of one drawn by this
            // Look.
            if (Retargeted > 0) s += " · " + Retargeted + " placed since, given their definition";
            return s;
        }
    }
}
