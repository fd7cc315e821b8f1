/*
 * Routes each click on the palette's needs and health links to the action named by the clicked
 * element's Tag string. PjNeedGo_Click first offers the key to the Δ doors. It then tests a fixed
 * sequence of prefixes and exact keys, and lastly a switch over bare words. The first match acts
 * and returns, so the order of the tests decides which door answers a key. Many prefixed keys pass
 * the whole key to a per-area Door method and then call LoadHealth to re-read the totals, and the
 * wrapped doors record failures through Fault.Note rather than letting them escape. Doors that
 * work inside a drawing open it with WatchOpen and pass their work to RunWhenActive. The tag doors
 * write the cached tag-check fields _tagHealth, _tagHealthAt, _tagHealthDoc and _tagHealthByDoc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // Every needs / health link fires here; the clicked element's Tag names the door.
        private void PjNeedGo_Click(object sender, RoutedEventArgs e)
        {
            // The key is null when the sender is not a FrameworkElement or its Tag is not a
            // string. Every prefix test below guards against null, IsDeltaDoor and TablesDoor
            // receive the null as it is, and a null key matches no case in the final switch, so
            // the click then does nothing.
            var tb = sender as FrameworkElement;
            var key = tb?.Tag as string;

            // The Δ doors answer before anything else.
            if (IsDeltaDoor(key))
            {
                // deltaActed starts false, so a RunDoor that throws leaves the totals as they
                // were. Only a true return from RunDoor causes a LoadHealth.
                bool deltaActed = false;
                try { deltaActed = RunDoor(key); }
                catch (System.Exception ex) { Fault.Note("SuitePalette — the Δ door did not act: " + key, ex); }
                // A door that acted refreshes the totals at once.
                if (deltaActed) LoadHealth();
                // The return holds even when RunDoor answered false, so a key IsDeltaDoor accepts
                // never reaches the prefix tests below.
                return;
            }

            // siteuse: — the Site Use doors, answered by SiteUseHealth.
            if (key != null && key.StartsWith("siteuse:", StringComparison.Ordinal))
            {
                // SiteUseHealth.Door is handed the whole key, prefix included. No LoadHealth
                // follows here, unlike the walkway door and those after it.
                try { LandscapeSuite.Drawing.SiteUse.SiteUseHealth.Door(key); }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the Site Use door did not act: " + key, ex); }
                return;
            }

            // walkway: — the walkway health doors. Fire-and-log; LoadHealth re-reads the total.
            if (key != null && key.StartsWith("walkway:", StringComparison.Ordinal))
            {
                try
                {
                    // LoadHealth sits inside the same try as Door, so it runs only when Door
                    // returns without throwing. A throw is noted and the re-read is skipped. The
                    // same shape repeats in every door from here down to crossing:.
                    LandscapeSuite.Drawing.Walkways.WalkwayHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the walkway door did not act: " + key, ex); }
                return;
            }

            // carpark: — the Car Park doors. Fire-and-log, the same shape as the walkway
            // doors; LoadHealth re-reads the total.
            if (key != null && key.StartsWith("carpark:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Core.CarParks.CarParkHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the car park door did not act: " + key, ex); }
                return;
            }

            // access: — the Access health door. Fire-and-log; LoadHealth re-reads the total.
            if (key != null && key.StartsWith("access:", StringComparison.Ordinal))
            {
                try
                {
                    // AccessDoor is this palette's own method, not a Door on a separate health
                    // class, but the key still reaches it with its "access:" prefix intact.
                    AccessDoor(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the access door did not act: " + key, ex); }
                return;
            }

            // run: — the fence-run health door. Fire-and-log; LoadHealth re-reads the needs total.
            if (key != null && key.StartsWith("run:", StringComparison.Ordinal))
            {
                try
                {
                    // RunHealth lives under Core.Placing, not Drawing. The door receives the key
                    // unchanged and parses its own suffix.
                    LandscapeSuite.Core.Placing.RunHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the run door did not act: " + key, ex); }
                return;
            }

            // setout: — the setting-out health door. Fire-and-log; LoadHealth re-reads the needs total.
            if (key != null && key.StartsWith("setout:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.SetOut.SetOutHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the setting-out door did not act: " + key, ex); }
                return;
            }

            // shapes: — the landscape-shape health doors.
            if (key != null && key.StartsWith("shapes:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.Laying.ShapeHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the shapes door did not act: " + key, ex); }
                return;
            }

            // blocknames: — the block-name health doors.
            if (key != null && key.StartsWith("blocknames:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.BlockNamesHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the block names door did not act: " + key, ex); }
                return;
            }

            // tbfollow: — the title block follow health doors.
            if (key != null && key.StartsWith("tbfollow:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.TitleBlockFollow.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the title block follow door did not act: " + key, ex); }
                return;
            }

            // sizes: — the block-size health doors.
            if (key != null && key.StartsWith("sizes:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.Types.SizeHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the sizes door did not act: " + key, ex); }
                return;
            }

            // coord: — the Coordinate Tags health doors.
            if (key != null && key.StartsWith("coord:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.CoordHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the coordinate tag door did not act: " + key, ex); }
                return;
            }

            // bhost: — the hosted band health doors.
            if (key != null && key.StartsWith("bhost:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.BorderHostHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the hosted band door did not act: " + key, ex); }
                return;
            }

            // tbwrite: — the title block door; it is handed this palette.
            if (key != null && key.StartsWith("tbwrite:", StringComparison.Ordinal))
            {
                try
                {
                    // The only door in this chain that is handed the palette itself as well as the
                    // key.
                    LandscapeSuite.Drawing.OfficeBlockHealth.Door(key, this);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the title block door did not act: " + key, ex); }
                return;
            }

            // tagorigin: — the tags-not-ours health doors.
            if (key != null && key.StartsWith("tagorigin:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.TagOriginHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the tags-not-ours door did not act: " + key, ex); }
                return;
            }

            // tagtwice: — the doubled callout tag doors.
            if (key != null && key.StartsWith("tagtwice:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.TagTwiceHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the tagged twice door did not act: " + key, ex); }
                return;
            }

            // tframe: — the old tile frames door.
            if (key != null && key.StartsWith("tframe:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.TileFrameHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the old tile frames door did not act: " + key, ex); }
                return;
            }

            // ucsn: — the named UCS health doors.
            if (key != null && key.StartsWith("ucsn:", StringComparison.Ordinal))
            {
                try
                {
                    // NamedUcsHealth is reached through Core rather than Drawing, but it follows
                    // the same Door then LoadHealth shape.
                    LandscapeSuite.Core.NamedUcsHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the named UCS door did not act: " + key, ex); }
                return;
            }

            // secold: — the old sections health doors.
            if (key != null && key.StartsWith("secold:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.SectionOldHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the old sections door did not act: " + key, ex); }
                return;
            }

            // hsite: — the Site Hatches health doors.
            if (key != null && key.StartsWith("hsite:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.HatchSiteHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the hatch site door did not act: " + key, ex); }
                return;
            }

            // kerb: — the runs doors.
            if (key != null && key.StartsWith("kerb:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.Kerbs.KerbHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the runs door did not act: " + key, ex); }
                return;
            }

            // hosted: — the hosted fitting health doors, the walkway:/run: pattern.
            if (key != null && key.StartsWith("hosted:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Drawing.HostedPieces.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the hosted fitting door did not act: " + key, ex); }
                return;
            }

            // crossing: — the crossing health doors.
            if (key != null && key.StartsWith("crossing:", StringComparison.Ordinal))
            {
                try
                {
                    LandscapeSuite.Core.Access.CrossingHealth.Door(key);
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the crossing door did not act: " + key, ex); }
                return;
            }

            // untagmute:{path}|{label} — the owner's "leave this one untagged". Fire-and-log.
            if (key != null && key.StartsWith("untagmute:", StringComparison.Ordinal))
            {
                try
                {
                    // Worked example: "untagmute:C:\Jobs\site.dwg|Hatch 3" leaves rest
                    // "C:\Jobs\site.dwg|Hatch 3", so path is "C:\Jobs\site.dwg" and label is
                    // "Hatch 3".
                    string rest = key.Substring("untagmute:".Length);
                    // The split is at the last bar, so the path part may itself contain '|' while
                    // the label cannot.
                    int bar = rest.LastIndexOf('|');
                    string path = bar < 0 ? rest : rest.Substring(0, bar);
                    // With no bar, "untagmute:C:\x.dwg" yields both path and label "C:\x.dwg", so
                    // the whole rest serves as its own label.
                    string label = bar < 0 ? path : rest.Substring(bar + 1);
                    MuteProblemLabelled(path, label);
                    // AfterHealthChange runs here in place of LoadHealth, and only after
                    // MuteProblemLabelled returned without throwing.
                    AfterHealthChange();
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette - Leave Untagged did not act: " + key, ex); }
                return;
            }

            // buildup: — the build-up doors.
            if (key != null && key.StartsWith("buildup:", StringComparison.Ordinal))
            {
                // From here to layerrules: the palette's own door methods are called bare, with no
                // Fault.Note wrapper and no LoadHealth at this level.
                BuildUpDoor(key);
                return;
            }

            // colours: — the colour doors.
            if (key != null && key.StartsWith("colours:", StringComparison.Ordinal))
            {
                ColourDoor(key);
                return;
            }

            // plantsm2: — the plant count doors.
            if (key != null && key.StartsWith("plantsm2:", StringComparison.Ordinal))
            {
                PlantCountDoor(key);
                return;
            }

            // sharedhatch: — the shared hatch doors.
            if (key != null && key.StartsWith("sharedhatch:", StringComparison.Ordinal))
            {
                SharedHatchDoor(key);
                return;
            }

            // bandfit: — the band fit doors.
            if (key != null && key.StartsWith("bandfit:", StringComparison.Ordinal))
            {
                BandFitDoor(key);
                return;
            }

            // copies: — project copies of drawings and details.
            if (key != null && key.StartsWith("copies:", StringComparison.Ordinal))
            {
                ProjectCopyDoor(key);
                return;
            }

            // layerrules: — the firm's layer rules.
            if (key != null && key.StartsWith("layerrules:", StringComparison.Ordinal))
            {
                LayerRulesDoor(key);
                return;
            }

            // comments:open — the overview of every comment across the register.
            if (key == "comments:open")
            {
                // An exact match, not a prefix. Any other "comments:" key is not answered by this
                // test.
                CommentsWindow.Open(0, null);
                return;
            }

            // sheets:open — the sheet curator.
            if (key == "sheets:open")
            {
                // An exact match as well. "sheets:open" does not collide with the
                // "sheetnumber:open:" or "sheetfiles:" prefixes tested below.
                ShowSheets();
                return;
            }

            // mixedshelf:give:{path} — the owner's answer about one title block.
            if (key != null && key.StartsWith("mixedshelf:give:", StringComparison.Ordinal))
            {
                // The prefix includes "give:", so other keys beginning "mixedshelf:" are not
                // answered by this test.
                MixedShelfDoor(key);
                return;
            }

            // lockout:add|{foreignXref} — a drawing that is not in the project.
            if (key != null && key.StartsWith("lockout:add|", StringComparison.Ordinal))
            {
                // The prefix ends at the bar, so the foreign drawing's path follows directly after
                // "lockout:add|" and NotInProjectDoor gets the whole key.
                NotInProjectDoor(key);
                return;
            }

            // dwgtwin:{projectId}|{childPath}|{parentPath} — one drawing IS another.
            if (key != null && key.StartsWith("dwgtwin:", StringComparison.Ordinal))
            {
                DrawingTwinDoor(key);
                return;
            }

            // sheetnumber:open:{path}|{layout} — opens the numbers window on the check this door names.
            if (key != null && key.StartsWith("sheetnumber:open:", StringComparison.Ordinal))
            {
                // CheckOfDoor turns the key into the check it names, and OpenFromHealth opens the
                // numbers window on that check. Nothing here reloads the health totals.
                NumbersRulesWindow.OpenFromHealth(
                    LandscapeSuite.Core.SheetNumberHealth.CheckOfDoor(key));
                return;
            }

            // flightpaving:{path}|{layout} — flights drawn as paving.
            if (key != null && key.StartsWith("flightpaving:", StringComparison.Ordinal))
            {
                FlightAsPavingDoor(key);
                return;
            }

            // oldkind:{layerName} — the layer the drawing holds under a kind's retired name.
            if (key != null && key.StartsWith("oldkind:", StringComparison.Ordinal))
            {
                OldKindDoor(key);
                return;
            }

            // typeprops:{projectId}|{spec}|{typeKey}|{propName} — a project's merged types must
            // agree on each named property.
            if (key != null && key.StartsWith("typeprops:", StringComparison.Ordinal))
            {
                TypePropsDoor(key);
                return;
            }

            // sheetfiles:{projectId} — the sheet file doors.
            if (key != null && key.StartsWith("sheetfiles:", StringComparison.Ordinal))
            {
                SheetFileDoor(key);
                return;
            }

            // paper:{projectId}|{spec}|{key} — one paper-type conflict.
            if (key != null && key.StartsWith("paper:", StringComparison.Ordinal))
            {
                PaperDoor(key);
                return;
            }

            // paperrow:{projectId}|{key}|... — the paper finder's own row doors.
            if (key != null && key.StartsWith("paperrow:", StringComparison.Ordinal))
            {
                // The earlier "paper:" test does not catch these keys because the sixth character
                // differs ('r' against ':'). PaperFixes.Door parses the row itself, and no
                // LoadHealth follows.
                try { LandscapeSuite.Drawing.Laying.PaperFixes.Door(key); }
                catch (System.Exception ex) { Fault.Note("SuitePalette — a paper row's press: " + key, ex); }
                return;
            }

            // layers:{projectId}|{layerKind} — one row of the layer conflict list.
            if (key != null && key.StartsWith("layers:", StringComparison.Ordinal))
            {
                // "layerrules:" was tested above, and a "layers:" key does not begin with it, so
                // each family reaches its own door.
                LayersDoor(key);
                return;
            }

            // drawas:{projectId}|{name}|... — one Draw As line declaration's own doors.
            if (key != null && key.StartsWith("drawas:", StringComparison.Ordinal))
            {
                // LoadHealth shares the try with DrawAsLineDoor, so a throwing door skips the
                // re-read.
                try { DrawAsLineDoor(key); LoadHealth(); }
                catch (System.Exception ex) { Fault.Note("SuitePalette - the Draw As line door did not act: " + key, ex); }
                return;
            }

            // tables: — the firm's tables; TablesDoor says whether it answered the key.
            try
            {
                // TablesDoor answers true when it took the key, and this handler then stops. A
                // throw is noted and also ends the click, so a key that makes TablesDoor throw
                // never reaches watch: or the later tests.
                if (TablesDoor(key)) return;
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette — the tables door did not act: " + key, ex); return; }

            // watch:{path} — open the named drawing.
           if (key != null && key.StartsWith("watch:"))
           { WatchOpen(key.Substring(6)); return; }

            // moved:{oldPath}|{newPath} — "This is the moved one": re-point the register's row
            // (same id, so sheets, numbers and history all stay).
            if (key != null && key.StartsWith("moved:"))
            {
                // Substring(6) drops the six characters of "moved:". For
                // "moved:C:\old\a.dwg|D:\new\a.dwg" this gives mold "C:\old\a.dwg" and mnew
                // "D:\new\a.dwg", split at the last bar.
                string mv = key.Substring(6);
                int mp = mv.LastIndexOf('|');
                var mcur = Db.GetCurrentProject();
                // mp below 0 means no bar, and mp equal to 0 means an empty old path. Either case,
                // or having no current project, ends the click silently.
                if (mcur == null || mp <= 0) return;
                string mold = mv.Substring(0, mp), mnew = mv.Substring(mp + 1);
                try
                {
                    // If RelocateProjectDrawing throws, the catch notes it and flashes the
                    // message, and none of the log and refresh steps below run.
                    Db.RelocateProjectDrawing(mcur.Id, mold, mnew);
                    Log("register › " + Path.GetFileName(mnew) + " re-pointed from " + mold
                        + " — its sheets, numbers and history kept.");
                    RefreshWrongJobLock();
                    // A failing RefreshNeeds is swallowed here so that LoadHealth still runs after
                    // the re-point.
                    try { RefreshNeeds(mcur); } catch { }
                    LoadHealth();
                }
                catch (System.Exception ex) { Fault.Note("Health › This Is the Moved One", ex); Flash("not re-pointed — " + ex.Message); }
                return;
            }

            // hlbad:{path} — bad hatches live in that file; a closed file is opened first.
            if (key != null && key.StartsWith("hlbad:"))
            {
                // Substring(6) drops "hlbad:". The remainder is the path of the drawing holding
                // the bad hatches.
                string hs = key.Substring(6);
                // The question is asked only for a non-empty path that is not open. Answering No
                // ends the click, while an open or empty path goes straight on.
                if (!string.IsNullOrEmpty(hs) && !IsOpenPath(hs)
                    && MessageBox.Show(Path.GetFileName(hs) + " is closed — the bad hatches live there."
                        + "\n\nOpen it now and highlight them?", Brand.Product, MessageBoxButton.YesNo,
                        MessageBoxImage.Asterisk) != MessageBoxResult.Yes)
                    return;
                if (!string.IsNullOrEmpty(hs)) WatchOpen(hs);
                // The highlighting is handed to RunWhenActive for this path rather than done
                // inline. Its own messages speak of the active drawing, and any fault inside it is
                // only noted.
                RunWhenActive(hs, "highlight ▸", () =>
                {
                    try
                    {
                        int n = CalloutPlacer.HighlightBadHatches();
                        // The count goes to PjOut, not to a Flash, so the estimate caution stays
                        // visible in the palette.
                        PjOut.Text = n > 0
                            ? n + " bad hatch(es) rimmed in orange — their areas are estimates until re-created; Esc clears."
                            : "no bad hatch found in the active drawing.";
                    }
                    catch (System.Exception ex) { Fault.Note("SuitePalette.hlbad door", ex); }
                });
                return;
            }

            // inarray:{path} — light the block references of this notice's arrays in an open drawing.
            if (key != null && key.StartsWith("inarray:"))
            {
                // Substring(8) drops "inarray:". Unlike hlbad:, a closed drawing is refused here
                // with a flash instead of being offered for opening.
                string path = key.Substring(8);
                if (string.IsNullOrEmpty(path) || !IsOpenPath(path))
                {
                    Flash(Path.GetFileName(path ?? "") + " is not open — open it first.");
                    return;
                }
                WatchOpen(path);
                RunWhenActive(path, "show ▸", () =>
                {
                    try
                    {
                        var d = DrawingFactsReader.OpenDocFor(path);
                        Dictionary<string, int> names;
                        // _deltaInArrayDefs maps a drawing path to the array definitions this
                        // notice found in it, and only the names (the keys) are used. A missing
                        // document, no entry or an empty entry ends with the re-read hint.
                        if (d == null || !_deltaInArrayDefs.TryGetValue(path, out names) || names.Count == 0)
                        {
                            Flash("no array of this notice is in " + Path.GetFileName(path)
                                + " any more — the list re-reads on the next settle.");
                            return;
                        }
                        // InBlockReferences gathers the references of those names in the document.
                        // An empty result means none remain in model space.
                        var ids = InBlockReferences(d, names.Keys);
                        if (ids.Count == 0)
                        {
                            Flash("the arrays are not in model space now.");
                            return;
                        }
                        // The references live in model space, so show it before lighting them.
                        try
                        {
                            // A failure to switch layouts is swallowed, and the highlighting is
                            // still attempted.
                            if (LayoutManager.Current.CurrentLayout != "Model")
                                LayoutManager.Current.CurrentLayout = "Model";
                        }
                        catch { }
                        List<Point3d> spots;
                        // HighlightSuspects returns how many references it lit, using the
                        // HealthShow light case and the "Inside an Array" caption. The spots it
                        // reports out are not read afterwards.
                        int lit = LandscapeSuite.Drawing.CalloutPlacer.HighlightSuspects(
                            d,
                            ids,
                            LandscapeSuite.Core.LightCase.HealthShow,
                            "Inside an Array",
                            out spots);
                        FocusDrawing();
                        // Plural by count: lit 1 gives "1 array highlighted", and lit 3 gives "3
                        // arrays highlighted".
                        Flash(lit + " array" + (lit == 1 ? "" : "s")
                            + " highlighted in " + Path.GetFileName(path)
                            + " — Explode the array, or use Place Along Path; Esc clears.");
                    }
                    catch (System.Exception ex) { Fault.Note("SuitePalette.inarray door", ex); }
                });
                return;
            }

            // inblock:{path} — light the block references of this notice in an open drawing.
            if (key != null && key.StartsWith("inblock:"))
            {
                // Substring(8) drops "inblock:". The steps match inarray: except that the names
                // come from _deltaInBlock.
                string path = key.Substring(8);
                if (string.IsNullOrEmpty(path) || !IsOpenPath(path))
                {
                    Flash(Path.GetFileName(path ?? "") + " is not open — open it first.");
                    return;
                }
                WatchOpen(path);
                RunWhenActive(path, "show ▸", () =>
                {
                    try
                    {
                        var d = DrawingFactsReader.OpenDocFor(path);
                        Dictionary<string, int> names;
                        if (d == null || !_deltaInBlock.TryGetValue(path, out names) || names.Count == 0)
                        {
                            Flash("nothing of this notice is in " + Path.GetFileName(path)
                                + " any more — the list re-reads on the next settle.");
                            return;
                        }
                        var ids = InBlockReferences(d, names.Keys);
                        if (ids.Count == 0)
                        {
                            // When nothing is found, the missing block names are listed
                            // comma-separated, for example "no reference of TREE-01, BENCH is in
                            // model space now."
                            Flash("no reference of " + string.Join(", ", new List<string>(names.Keys).ToArray())
                                + " is in model space now.");
                            return;
                        }
                        // The references live in model space, so show it before lighting them.
                        try
                        {
                            if (LayoutManager.Current.CurrentLayout != "Model")
                                LayoutManager.Current.CurrentLayout = "Model";
                        }
                        catch { }
                        List<Point3d> spots;
                        int lit = LandscapeSuite.Drawing.CalloutPlacer.HighlightSuspects(
                            d,
                            ids,
                            LandscapeSuite.Core.LightCase.HealthShow,
                            "Inside a Block",
                            out spots);
                        FocusDrawing();
                        Flash(lit + " block reference" + (lit == 1 ? "" : "s")
                            + " highlighted in " + Path.GetFileName(path)
                            + " — explode or edit the block; Esc clears.");
                    }
                    catch (System.Exception ex) { Fault.Note("SuitePalette.inblock door", ex); }
                });
                return;
            }

            // hlcode — light the tags whose code disagrees with what they name.
            if (key == "hlcode")
            {
                try
                {
                    // MarkCodeProblems may return null or carry null Faults. Either case counts as
                    // 0 and yields the no-disagreement message.
                    var ht = CalloutPlacer.MarkCodeProblems();
                    int n = ht != null && ht.Faults != null ? ht.Faults.Count : 0;
                    Flash(n > 0 ? n + " tag(s) with a disagreeing code lit — Esc clears."
                                : "no code disagreement in the active drawing.");
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette.hlcode door", ex); }
                return;
            }

            // dwgprops:{path} — one drawing's properties.
            if (key != null && key.StartsWith("dwgprops:", StringComparison.Ordinal))
            {
                // Substring(9) drops "dwgprops:" and passes the bare path.
                OpenDrawingProperties(key.Substring(9));
                return;
            }

            // tagrestyle:{path} — re-lay this drawing's tags through the LSRESTYLE command.
            if (key != null && key.StartsWith("tagrestyle:", StringComparison.Ordinal))
            {
                // Substring(11) drops "tagrestyle:". An empty path ends the click without any
                // message.
                string target = key.Substring(11);
                if (string.IsNullOrEmpty(target)) return;
                string file = Path.GetFileName(target);
                try
                {
                    var active = Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                    // Both names go through Path.GetFullPath and are compared case-insensitively,
                    // so differing case or relative segments still count as the same drawing.
                    bool inTarget = active != null && string.Equals(
                        Path.GetFullPath(active.Name ?? ""), Path.GetFullPath(target),
                        StringComparison.OrdinalIgnoreCase);
                    // When the target is not the active drawing, this click only opens it after a
                    // Yes. The re-lay itself waits for a second press once that drawing is in
                    // front.
                    if (!inTarget)
                    {
                        if (MessageBox.Show(file + " has to be OPEN for its tags to be re-laid."
                                + "\n\nTags built with an older bubble block cannot be edited in place"
                                + " — they are removed and laid again, and that only happens in the"
                                + " editor.\n\nOpen it now?",
                            Brand.Product, MessageBoxButton.YesNo, MessageBoxImage.Question)
                            != MessageBoxResult.Yes) return;
                        WatchOpen(target);
                        MessageBox.Show("Opening " + file + ".\n\nWhen it is in front of you, press"
                            + " re-apply ▸ again and its tags will be re-laid with the current"
                            + " preferences.", Brand.Product, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    // A drawing with no plot scale set would have every tag re-laid at 1:1; say so
                    // and let the owner choose rather than setting the scale for them.
                    if (Ink.LooksUnset(active.Database))
                    {
                        // Three answers. Cancel leaves everything, Yes opens the drawing's
                        // properties instead of re-laying, and No carries on to the re-lay after
                        // logging the choice.
                        var caution = MessageBox.Show(file + " has no plot scale set — it reads 1:1,"
                                + " but it is far bigger than a 1:1 sheet.\n\nTags print at their paper"
                                + " size × this scale, so re-laying now would draw them all at the"
                                + " wrong size, and putting that right means going back through Tag"
                                + " Settings by hand.\n\nSet the scale first?"
                            + "\n\nYes — open it in Drawings ▸ Set Up Once ▸ Scale and set it"
                            + "\nNo — re-apply anyway (the drawing really is 1:1)"
                            + "\nCancel — leave the tags alone",
                            Brand.Product, MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                        if (caution == MessageBoxResult.Cancel) return;
                        if (caution == MessageBoxResult.Yes)
                        {
                            OpenDrawingProperties(target);
                            return;
                        }
                        Log("re-apply › " + file + ": no plot scale set — owner chose to re-apply anyway");
                    }
                    // The re-lay runs through ActCommands.Run under the name LSRESTYLE. It uses
                    // the active document captured above, not whichever drawing is active when the
                    // action runs.
                    ActCommands.Run("LSRESTYLE", () =>
                    {
                        int miscounted;
                        int refreshed;
                        // RestyleAll runs inside UndoGroup.ActLock on that document, and
                        // miscounted comes back alongside the refreshed count.
                        using (UndoGroup.ActLock(active))
                        {
                            refreshed = CalloutPlacer.RestyleAll(out miscounted);
                        }
                        // RestyleRefused is read after RestyleAll, so the report carries whatever
                        // that run left in it.
                        string refused = CalloutPlacer.RestyleRefused;
                        // The last argument is true when no act command is in progress or the
                        // current one is LSRESTYLE itself.
                        Log("re-apply › " + file + ": " + TagsSection.RestyleReport(refreshed, miscounted, refused,
                            !ActCommands.Inside || string.Equals(ActCommands.Current, "LSRESTYLE", StringComparison.Ordinal)));
                        var p2 = Db.GetCurrentProject();
                        if (p2 != null) RefreshNeeds(p2);
                    });
                }
                catch (System.Exception ex)
                {
                    Fault.Note("SuitePalette.tagrestyle door", ex);
                    MessageBox.Show("The re-apply stopped: " + ex.Message, Brand.Product,
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }

            // tagfix:{path} | tagopen:{path} — judged tag faults, put right in the file the fault
            // is in, under one undo group. Never saves.
            if (key != null && (key.StartsWith("tagfix:") || key.StartsWith("tagopen:")))
            {
                // The first colon separates prefix from path, so both "tagfix:" and "tagopen:"
                // work. "tagfix:C:\x.dwg" splits at index 6 and keeps "C:\x.dwg" whole.
                int cix = key.IndexOf(':');
                string path = key.Substring(cix + 1);
                if (!string.IsNullOrEmpty(path)) WatchOpen(path);
                // The one-row request is taken and cleared before the work is queued, so it
                // applies to this click only and a later main-door press sees null.
                var onlyRow = _tagFixOnly;            // one row's seat; the main door passes nothing
                _tagFixOnly = null;
                // The heal runs under the command name LSTAGHEAL once the path is active.
                RunWhenActive(path, "fix ▸", "LSTAGHEAL", () =>
                {
                    try
                    {
                        // A click is a new intent: earlier heal refusals are forgotten.
                        try { CalloutPlacer.ForgetHealRefusals(); } catch { }
                        var ht = CalloutPlacer.CheckTags();
                        // The undo group opens only when the check ran and found faults. Otherwise
                        // the using statement receives null, which C# allows and simply does not
                        // dispose.
                        using (ht != null && ht.Ran && !ht.Clean
                               ? UndoGroup.ActLock(Autodesk.AutoCAD.ApplicationServices.Core
                                   .Application.DocumentManager.MdiActiveDocument)
                               : null)
                        {
                            try
                            {
                                if (ht != null && ht.Ran && !ht.Clean)
                                {
                                    // Log the drift gate's answer and the first judged fault.
                                    try
                                    {
                                        // The log line names the first fault that is not a
                                        // sentinel, or "no judged fault" when every entry is null
                                        // or a sentinel.
                                        string firstFault = "no judged fault";
                                        foreach (var f in ht.Faults)
                                        {
                                            if (f != null && !f.IsSentinel)
                                            {
                                                firstFault = "kind=" + f.Kind + " area=" + f.IsArea
                                                    + " says='" + f.Says + "' truth='" + f.Truth + "'";
                                                break;
                                            }
                                        }
                                        LandscapeSuite.Annotation.AnnoLog.Line("fix ▸ › drift-gate says "
                                            + HasUnitWordDrift(ht) + " · " + firstFault);
                                    }
                                    catch { }
                                    // Project codes are re-applied only on the main door. A
                                    // single-row fix leaves the other tags' codes alone.
                                    if (onlyRow == null)
                                    {
                                        try
                                        {
                                            int recoded = CalloutPlacer.AutoRefreshOnOpen();
                                            if (recoded > 0)
                                                LandscapeSuite.Annotation.AnnoLog.Line("fix ▸ › codes — " + recoded
                                                    + " tag(s) took the project's codes");
                                        }
                                        catch (System.Exception ex) { Fault.Note("SuitePalette.tagfix — codes", ex); }
                                    }
                                    // The unit sweep is limited to the row when one was given. A
                                    // positive count re-runs CheckTags so the heal below works
                                    // from the re-measured state.
                                    int refreshed = CalloutPlacer.RefreshHatchTagAreas(onlyRow);
                                    LandscapeSuite.Annotation.AnnoLog.Line("fix ▸ › unit sweep — " + refreshed
                                        + " tag(s) re-measured into the project's unit");
                                    if (refreshed > 0) ht = CalloutPlacer.CheckTags();   // the tally's own source
                                }
                            }
                            catch (System.Exception ex) { Fault.Note("SuitePalette.tagfix — unit sweep", ex); }
                            // healed stays null when the check did not run or found nothing. A
                            // failing sweep is noted above and the heal still goes ahead with the
                            // last check.
                            var healed = ht != null && ht.Ran && !ht.Clean
                                ? (onlyRow == null
                                    ? CalloutPlacer.AutoHealMiscounts(ht, true)
                                    : CalloutPlacer.AutoHealMiscounts(ht, true, onlyRow))
                                : null;
                            // The main door re-marks the whole drawing, while a row fix marks only
                            // that row's problems from a fresh CheckTags.
                            _tagHealth = onlyRow == null
                                ? CalloutPlacer.MarkTagProblems()
                                : CalloutPlacer.MarkTagProblemsOf(CalloutPlacer.CheckTags(), onlyRow);
                            _tagHealthAt = DateTime.Now;
                            var docT = Autodesk.AutoCAD.ApplicationServices.Core.Application
                                .DocumentManager.MdiActiveDocument;
                            // With no active document, the previous _tagHealthDoc is kept. The
                            // per-document cache is written only for a non-empty name.
                            _tagHealthDoc = docT != null ? (docT.Name ?? "") : _tagHealthDoc;
                            try { if (!string.IsNullOrEmpty(_tagHealthDoc)) _tagHealthByDoc[_tagHealthDoc] = _tagHealth; } catch { }
                            int healedN = healed == null ? 0 : healed.Count;
                            // Example: 2 healed, 3 faults left and an empty Line give "2 put right
                            // — 3 left to look at — lit on the drawing (orange brackets, one
                            // chip); Esc clears."
                            PjOut.Text = (healedN > 0 ? healedN + " put right — " : "nothing to put right automatically — ")
                                + (_tagHealth == null || !_tagHealth.Ran ? "the re-check did not complete."
                                    : _tagHealth.Clean
                                        ? "every tag agrees with what it names ✓"
                                        : (string.IsNullOrEmpty(_tagHealth.Line)
                                            ? _tagHealth.Faults.Count + " left to look at" : _tagHealth.Line)
                                          + " — lit on the drawing (orange brackets, one chip); Esc clears.");
                            var p2 = Db.GetCurrentProject();
                            if (p2 != null) RefreshNeeds(p2);
                        }
                    }
                    catch (System.Exception ex) { Fault.Note("SuitePalette.tagfix door", ex); }
                });
                return;
            }
            // tagdis:{path} — show callout tags that disagree with what they name, so the
            // owner can see exactly which ones they are rather than a count.
            if (key != null && key.StartsWith("tagdis:"))
            {
                // Substring(7) drops "tagdis:". This door only marks and reports. It opens no undo
                // group and heals nothing.
                string path = key.Substring(7);
                if (!string.IsNullOrEmpty(path)) WatchOpen(path);
                RunWhenActive(path, "show ▸", () =>
                {
                    try
                    {
                        // The result is cached under the same fields as the fix door, so a later
                        // fix or panel read sees this check.
                        var ht = CalloutPlacer.MarkTagProblems();
                        _tagHealth = ht; _tagHealthAt = DateTime.Now;
                        var docT = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .DocumentManager.MdiActiveDocument;
                        _tagHealthDoc = docT != null ? (docT.Name ?? "") : _tagHealthDoc;
                        try { if (!string.IsNullOrEmpty(_tagHealthDoc)) _tagHealthByDoc[_tagHealthDoc] = ht; } catch { }
                        // A check that did not run is reported in PjOut so it is not read as
                        // clean. A clean result only flashes, and faults go to PjOut with the
                        // lit-on-drawing hint.
                        if (ht == null || !ht.Ran) PjOut.Text = "the tag check did not complete — treat 'no problems' as unknown.";
                        else if (ht.Clean) Flash("every tag agrees with what it names ✓");
                        else PjOut.Text = (string.IsNullOrEmpty(ht.Line) ? ht.Faults.Count + " tag(s) lit" : ht.Line)
                            + " — lit on the drawing (orange brackets, one chip); Esc clears.";
                        var p2 = Db.GetCurrentProject();
                        if (p2 != null) RefreshNeeds(p2);
                    }
                    catch (System.Exception ex) { Fault.Note("SuitePalette.tagdis door", ex); }
                });
                return;
            }
            // unit:{path} / unitovr:{path} — the note is refused against a drawing other than
            // the active one; otherwise the path is cut off before the switch below.
            if (key != null && (key.StartsWith("unit:") || key.StartsWith("unitovr:")))
            {
                // The first colon ends the prefix, so for "unitovr:C:\a.dwg" cut is 7 and dpath is
                // "C:\a.dwg".
                int cut = key.IndexOf(':');
                string dpath = key.Substring(cut + 1);
                Autodesk.AutoCAD.ApplicationServices.Document active = Autodesk.AutoCAD.ApplicationServices
                    .Core.Application.DocumentManager.MdiActiveDocument;
                // The path is compared with the document's name as plain strings, ignoring case
                // but without full-path normalisation, so the key must carry the name in the form
                // the document reports.
                if (active == null || !string.Equals(active.Name ?? "", dpath, StringComparison.OrdinalIgnoreCase))
                {
                    PjOut.Text = "that unit note was about \"" + Path.GetFileName(dpath) + "\" — open that drawing and press it again.";
                    return;
                }
                // The key is cut down to "unit" or "unitovr" for the switch below. "unit" writes
                // the project's unit into the active drawing; "unitovr" has no case there.
                key = key.Substring(0, cut);
            }
            // There is no default case, so any key left unmatched here does nothing.
            switch (key)
            {
                               // Both keys open the same window, and the flag is the only
                               // difference between them.
                               case "dwg": OpenDrawingsWindow(false); break;
                case "reg": OpenDrawingsWindow(true); break;
                // The sender and event arguments are passed on unchanged to the bill of quantities
                // handler.
                case "boq": PjBoq_Click(sender, e); break;
                case "resp":
                {
                    var rp = Db.GetCurrentProject();
                    if (rp == null) return;
                    ProjectRevision worst = null;
                    // Picks the revision waiting longest. Negative WaitingDays are skipped, and
                    // strict > keeps the first of equals: waits -1, 4, 9, 9 pick the first 9.
                    foreach (var rv in Db.GetRevisions(rp.Id))
                        if (rv.WaitingDays >= 0 && (worst == null || rv.WaitingDays > worst.WaitingDays)) worst = rv;
                    if (worst != null) LogResponse(worst);
                    break;
                }
                case "problems": ShowProjectHealth(); break;
                case "faults": OpenFaultReport(); break;
                case "faultsnote": OpenFaultNote(); break;
                                               case "tagsave":
                {
                    // Save acts on the drawing the Problem row names, or on the active one
                    // when the row names none.
                    var fixRow = ProblemForDoor("tagsave");
                    string tsPath = fixRow == null ? null : fixRow.Path;
                    Document sdoc = null;
                    if (!string.IsNullOrEmpty(tsPath))
                    {
                        sdoc = DrawingFactsReader.OpenDocFor(tsPath);
                        // A named drawing that is not open saves nothing, and there is no fallback
                        // to the active drawing.
                        if (sdoc == null) { Flash(Path.GetFileName(tsPath) + " is not open — nothing was saved."); break; }
                    }
                    else sdoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (sdoc == null) { Flash("no drawing is open."); break; }
                    try
                    {
                        var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                        // The target is made active first because the queued QSAVE acts on the
                        // document it is sent to.
                        if (dm.MdiActiveDocument != sdoc) dm.MdiActiveDocument = sdoc;
                        // QueuedCommand.Mark is called before the string is queued.
                        QueuedCommand.Mark();
                        // SendStringToExecute queues the command rather than running it at once,
                        // so the flash reports the save as under way. The trailing space ends the
                        // command input.
                        sdoc.SendStringToExecute("_.QSAVE ", true, false, false);
                        Flash("saving " + Path.GetFileName(sdoc.Name ?? "") + " — the re-measured tags go into the file.");
                    }
                    catch (System.Exception ex) { Flash("could not save: " + ex.Message); }
                    break;
                }
                case "tagunit":
                {
                    var p = Db.GetCurrentProject();
                    if (p == null) break;
                    // The project's unit name is the reference that every drawing's stored tag
                    // unit is compared against below.
                    string unit = LandscapeSuite.Core.ThumbnailService.ProjectUnitName();
                    string uvpath = null;
                    // The paths carried by the Problem row come first, in the row's own order.
                    var br = ProblemForDoor("tagunit");
                    // The first non-empty path from the Problem row is taken as it is, without
                    // checking its stored unit.
                    if (br != null)
                        foreach (var c in br.AllPaths())
                            if (!string.IsNullOrEmpty(c)) { uvpath = c; break; }
                    // Otherwise the first project drawing whose tags were measured in another unit.
                    if (uvpath == null) foreach (var d in Db.GetProjectDrawings(p.Id))
                        if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                        else { string uk = CalloutPlacer.TagUnitKeyFor(d.Path);
                               // A drawing counts only when its setting is present and non-empty
                               // and differs from the project unit, ignoring case. An empty
                               // setting is passed over, and the first mismatch wins.
                               if (uk != null) { string uu = Db.GetSetting(uk);
                                   if (!string.IsNullOrEmpty(uu) && !string.Equals(uu, unit, StringComparison.OrdinalIgnoreCase)) { uvpath = d.Path; break; } } }
                    // No row path and no mismatching drawing means nothing is opened.
                    if (uvpath == null) { Flash("nothing left to re-measure ✓"); break; }
                    // Hatches are interpreted before FixUnitNow re-measures in the project unit.
                    // The proved recipes are persisted and the needs refreshed afterwards.
                    var uvs = new System.Action(() =>
                    {
                        InterpretHatches();
                        CalloutPlacer.FixUnitNow(unit);
                        LandscapeSuite.Drawing.CalloutPlacer.PersistReadsProvedRecipes();
                        var pr = Db.GetCurrentProject();
                        if (pr != null) RefreshNeeds(pr);
                    });
                    // The chosen drawing is opened and the action is handed to RunWhenActive under
                    // LSUNIT.
                    WatchOpen(uvpath);
                    RunWhenActive(uvpath, "fix ▸", "LSUNIT", uvs);
                    break;
                }
                case "setunit":
                    // Opens the project settings on their Area Unit section.
                    if (!ProjectInfoWindow.Open(null, 3)) break;
                    AfterProjectInfoChanged();
                    break;
                case "unit":
                // Both keys go to UnitMixDoor. A bare "unit" tag skips the active-drawing check,
                // which applies only to keys that carried a path after "unit:".
                case "unitmix":
                {
                    UnitMixDoor();
                    break;
                }
            }
        }
    }
}
