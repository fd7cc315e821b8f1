/*
 * Sorts a flat list of Problem rows into ordered, coloured groups for a health view, and writes
 * the wording shown around those groups. Plan drives the process. It de-duplicates the input,
 * gives each problem a group key through GroupOf, and opens a HealthGroup the first time a key
 * appears, taking its title from ActOf, its family from FamilyOfGroup and its batch flag from
 * Batches. Each problem is then split into one row per drawing, and each row is filed as a note, a
 * kept row or a counted row. Once every problem is filed, Plan totals each group, sets its tier,
 * sorts the groups and gives out hues. Verdict, CountsLine, HeadCount, PrimaryOf, LandOn and LitBy
 * all read the finished groups, while Sentence and Plain turn one problem's text into a single
 * sentence; apart from the fixed Labels list the class keeps no state between calls.
 */
namespace LandscapeSuite.Core
{
    public static class HealthPlan
    {
        /// <summary>
        /// Gives the file name without folder or extension, used to title per-drawing groups; a
        /// null path becomes empty, and if the path helper throws on a malformed path the raw text
        /// comes back instead.
        /// </summary>
        private static string Dwg(string path)
        {
            try { return System.IO.Path.GetFileNameWithoutExtension(path ?? "") ?? ""; }
            catch { return path ?? ""; }
        }

        /// <summary>
        /// Fallback hue that Hue gives any family it does not list, and the hue HeadHues falls back
        /// to once MaxHues distinct colours are in use; groups at this hue do not use up that
        /// budget.
        /// </summary>
        public const string Grey = "#8B939C";

        /// <summary>
        /// Group keys returned by GroupOf and matched by ActOf, TierOf, Batches, BatchWord and
        /// Verdict. Several also serve as family names in Hue (Unit, Unread, Style, Gap, Untagged,
        /// Tables, Outside, Suite), and Tags is also compared as a producer name in RepeatsCodeRow.
        /// </summary>
        public const string Stops = "stops";
        public const string CouldNotCheck = "cnr";
        public const string Unit = "unit";
        public const string UnitSave = "unitsave";
        public const string Unread = "unread";
        public const string Hidden = "hidden";
        public const string Layer = "layer";
        public const string ByLayer = "bylayer";
        public const string Scale = "scale";
        public const string Borders = "borders";
        public const string Laid = "laid";
        public const string Wires = "wires";
        public const string Style = "style";
        public const string Assign = "assign";
        public const string LayerStd = "layerstd";
        public const string Layer0 = "layer0";
        public const string Read = "read";
        public const string Plot = "plot";
        public const string Gap = "gap";
        public const string PlotScale = "plotscale";
        public const string TagCode = "tagcode";
        public const string TagStyle = "tagstyle";
        public const string Tags = "tags";
        public const string Untagged = "untagged";
        public const string Spacing = "spacing";
        public const string Leaders = "leaders";
        public const string Tables = "tables";
        public const string DrawAs = "drawas";
        public const string Hosted = "hosted";
        public const string Coords = "coords";
        public const string SetOut = "setout";
        public const string Shapes = "shapes";
        public const string Symbol = "symbol";
        public const string BlockEdit = "blockedit";
        public const string BlockTidy = "blocktidy";
        public const string Crossings = "crossings";
        public const string Access = "access";
        public const string Walkways = "walkways";
        public const string SiteUse = "siteuse";
        public const string Runs = "runs";
        public const string Outside = "outside";
        public const string Suite = "suite";
        public const string Backup = "backup";
        public const string Furniture = "furniture";
        public const string Data = "data";
        public const string Healed = "healed";

        /// <summary>
        /// Ends in a colon because GroupOf appends the car park's name, giving one group per park;
        /// ActOf strips the prefix again to title the group.
        /// </summary>
        public const string CarParkHead = "carpark:";
        public const string SheetPaths = "sheetpaths";
        public const string SheetNone = "sheetnone";
        public const string SheetEnlarge = "sheetenlarge";
        public const string SizeFollowGroup = "sizefollow";
        public const string SizeClash = "sizeclash";
        public const string NotAsSizeGroup = "notassize";
        public const string RunHosts = "runhosts";
        public const string RunsOld = "runsold";
        public const string RunsDetail = "runsdetail";
        public const string RunsMatch = "runsmatch";
        public const string RunsEdge = "runsedge";
        public const string RunsUpstand = "runsupstand";
        public const string RunsSite = "runssite";
        public const string BandHosts = "bandhosts";
        public const string TileFrames = "tileframes";
        public const string HatchSiteGroup = "hatchsite";
        public const string SectionOldGroup = "secold";
        public const string NamedUcsGroup = "ucsnamed";
        public const string TagTwiceGroup = "tagtwice";
        public const string TagOriginGroup = "tagorigin";
        public const string TbWriteGroup = "tbwrite";
        /// <summary>
        /// Serves as a producer name matched in GroupOf, as the family FamilyOf gives to sheet-like
        /// producers, and as a door prefix in NeedsItOpen; PaperHead is the single group key all
        /// paper-producer problems share.
        /// </summary>
        public const string PaperProducer = "paper";
        public const string PaperHead = "paper:";

        /// <summary>
        /// DataAct is also the title ActOf gives for null and unknown keys, so the Data group and
        /// anything unmatched read alike.
        /// </summary>
        public const string DataAct = "The Project's Own Choices — No Drawing Touched";
        public const string DataLine = "The Project (No Drawing)";
        public const string HealedAct = "Put Right on Its Own";
        /// <summary>
        /// StandardHead and DrawingHead are followed by a drawing path in a group key, making one
        /// group per drawing; ActOf turns the path back into a file name for the title.
        /// </summary>
        public const string StandardHead = "standard:";
        public const string DrawingHead = "drawing:";
        public const string StandardAct = "Bring This Drawing to Standard";
        /// <summary>
        /// The four kinds StandardKindOf can return; StdLayers doubles as the "layers" producer
        /// name checked throughout.
        /// </summary>
        public const string StdLayers = "layers";
        public const string StdWords = "words and marks";
        public const string StdInk = "ink";
        public const string StdNoStandard = "no standard";
        /// <summary>
        /// Limit on distinct non-grey hues HeadHues hands out in one plan; a group that would add
        /// one more new hue is shown in Grey instead.
        /// </summary>
        public const int MaxHues = 9;

        /// <summary>
        /// Titles the paper group. GroupOf builds that group's key as PaperHead with nothing after
        /// it, so ActOf passes an empty sheet here and the first, general wording is the one
        /// normally shown.
        /// </summary>
        public static string PaperAct(string sheet)
        {
            if (string.IsNullOrEmpty(sheet)) return "Make the Sheets Read on Paper";
            if (sheet == "Not on Any Sheet") return "Not on Any Sheet";
            if (sheet == "No Sheet Yet") return "Make It Read on Paper (No Sheet Yet)";
            return "Make " + sheet + " Read on Paper";
        }

        /// <summary>
        /// Only problems from the "layers" producer have a standard kind, picked by the first key
        /// prefix that matches, checked in this order. Any other layers key, such as frozen, read
        /// or plot, gives null, so GroupOf carries on to its own layers checks.
        /// </summary>
        public static string StandardKindOf(Problem p)
        {
            if (p == null || p.Producer != StdLayers) return null;
            string k = p.Key ?? "";
            if (k.StartsWith("layers:nostd", System.StringComparison.Ordinal)) return StdNoStandard;
            if (k.StartsWith("layers:drift", System.StringComparison.Ordinal)
                || k.StartsWith("layers:zero", System.StringComparison.Ordinal)) return StdLayers;
            if (k.StartsWith("layers:anno", System.StringComparison.Ordinal)) return StdWords;
            if (k.StartsWith("layers:ink", System.StringComparison.Ordinal)) return StdInk;
            return null;
        }

        /// <summary>
        /// True when the key starts with one of six kerb prefixes; GroupOf uses it to move those
        /// kerbs problems into RunsSite instead of RunHosts. A null key is treated as empty and so
        /// gives false.
        /// </summary>
        public static bool SiteRowKey(string key)
        {
            foreach (string head in new[] { "kerb:joints", "kerb:weeps", "kerb:panel", "kerb:outlet", "kerb:load", "kerb:engineer" })
                if ((key ?? "").StartsWith(head, System.StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The order of the checks decides the group. A null problem goes to Data, then the
        /// CouldNotRun and BlocksIssue flags outrank everything else, then producer names, then
        /// standard kinds, then key and kind tests, then family. Only after all of those does a
        /// DataOnly or pathless problem fall to Data. For example, producer "kerbs" with key
        /// "kerb:weeps:2" passes the car park and sheet checks and lands in RunsSite.
        /// </summary>
        public static string GroupOf(Problem p)
        {
            if (p == null) return Data;
            if (p.CouldNotRun) return CouldNotCheck;
            if (p.BlocksIssue) return Stops;

            string key = p.Key ?? "";
            string producer = p.Producer ?? "";
            string fam = FamilyOf(p);
            string kind = p.Kind ?? "";

            // Car park problems match either by producer or by key prefix. ParkName supplies the
            // suffix; a problem whose name cannot be found gets the bare prefix, which ActOf
            // titles "Car Parks".
            if (producer == "carpark" || key.StartsWith(CarParkHead, System.StringComparison.Ordinal))
                return CarParkHead + ParkName(p);
            if (producer == PaperProducer) return PaperHead;
            // Sheet file problems split three ways by key, and any key that is neither "full" nor
            // "nosheet" falls to SheetEnlarge.
            if (producer == "sheetfiles")
                return key.StartsWith("sheetfiles:full:", System.StringComparison.Ordinal)
                    ? SheetPaths
                    : (key.StartsWith("sheetfiles:nosheet:", System.StringComparison.Ordinal) ? SheetNone : SheetEnlarge);

            if (producer == "crossing") return Crossings;
            if (producer == "access") return Access;
            if (producer == "walkway") return Walkways;
            if (producer == "siteuse") return SiteUse;
            if (producer == "run") return Runs;
            if (producer == "hosted") return Hosted;
            if (producer == "borderhost") return BandHosts;
            if (producer == "tileframes") return TileFrames;
            if (producer == "hatchsite") return HatchSiteGroup;
            if (producer == "secold") return SectionOldGroup;
            if (producer == "ucsnamed") return NamedUcsGroup;
            if (producer == "tagtwice") return TagTwiceGroup;
            if (producer == "tagorigin") return TagOriginGroup;
            if (producer == "tbwrite" && !p.BlocksIssue) return TbWriteGroup;
            // Kerb key prefixes are tried in order, then the site-row prefixes; anything left,
            // including an empty key, goes to RunHosts.
            if (producer == "kerbs")
            {
                if (key.StartsWith("kerb:old", System.StringComparison.Ordinal)) return RunsOld;
                if (key.StartsWith("kerb:detail", System.StringComparison.Ordinal)) return RunsDetail;
                if (key.StartsWith("kerb:match", System.StringComparison.Ordinal)) return RunsMatch;
                if (key.StartsWith("kerb:edge", System.StringComparison.Ordinal)) return RunsEdge;
                if (key.StartsWith("kerb:upstand", System.StringComparison.Ordinal)) return RunsUpstand;
                if (SiteRowKey(key)) return RunsSite;
                return RunHosts;
            }
            if (producer == "coord") return Coords;
            if (producer == "setout") return SetOut;
            if (producer == "shapes") return Shapes;
            if (producer == "drawas" || producer == "overedge") return DrawAs;
            if (producer == "furniture") return Furniture;
            if (producer == "backups") return Backup;
            if (producer == "plot scale") return PlotScale;
            // Sizes and blocknames each pick a group by key prefix, with SizeFollowGroup and
            // Symbol catching every other key.
            if (producer == "sizes")
                return key.StartsWith("sizes:clash", System.StringComparison.Ordinal) ? SizeClash
                    : key.StartsWith("sizes:notas", System.StringComparison.Ordinal) ? NotAsSizeGroup
                    : SizeFollowGroup;
            if (producer == "blocknames")
                return key.StartsWith("blocknames:edited", System.StringComparison.Ordinal) ? BlockEdit
                    : key.StartsWith("blocknames:tidy", System.StringComparison.Ordinal) ? BlockTidy
                    : Symbol;

            // Every layers problem that has a standard kind shares one group per drawing, keyed by
            // the problem's own Path, whatever its kind.
            string std = StandardKindOf(p);
            if (std != null) return StandardHead + p.Path;

            // Layers problems without a standard kind are grouped by key prefix; a key matching
            // none of these falls through to the checks below.
            if (producer == StdLayers)
            {
                if (key.StartsWith("layers:drift", System.StringComparison.Ordinal)) return LayerStd;
                if (key.StartsWith("layers:zero", System.StringComparison.Ordinal)) return Layer0;
                if (key.StartsWith("layers:frozen", System.StringComparison.Ordinal)) return Hidden;
                if (key.StartsWith("layers:read", System.StringComparison.Ordinal)) return Read;
                if (key.StartsWith("layers:plot", System.StringComparison.Ordinal)) return Plot;
            }
            // Hidden gathers the count producer's problems and bad-hatch problems, found either by
            // key prefix or by kind.
            if (producer == "count" || key.StartsWith("badhatch", System.StringComparison.Ordinal)
                || kind == "badhatch") return Hidden;
            if (kind == "tagtouch" || kind == "tagclose") return Spacing;
            if (kind == "tagleaders") return Leaders;
            if (key.StartsWith("tagunitsave", System.StringComparison.Ordinal)) return UnitSave;
            if (fam == Outside) return Outside;
            if (fam == Suite || producer == "faults" || producer == "L3 fault") return Suite;
            if (fam == Tables) return Tables;
            if (fam == Untagged) return Untagged;

            // This fallback sits after every producer and family test above, so a pathless problem
            // of, say, family Tables still reaches Tables; only the families in the switch below
            // need a drawing.
            if (p.DataOnly || PathCount(p) == 0) return Data;

            // The "fault" family splits by kind, and so does "code"; in both, a kind not listed
            // goes to Tags.
            switch (fam)
            {
                case Unit: return Unit;
                case Unread: return Unread;
                case Style: return kind == "assignname" ? Assign : Style;
                case Gap: return Gap;
                case "fault":
                    if (kind == Layer) return Layer;
                    switch (kind)
                    {
                        case "ovr": return ByLayer;
                        case Scale: return Scale;
                        case "border": return Borders;
                        case "lay": return Laid;
                        case "wiremoved": return Wires;
                    }
                    return Tags;
                case "code": if (kind == "code" || kind == "tagunit") return TagCode;
                    if (kind == "tagfp2" || kind == "cobw" || kind == "cob") return TagStyle; return Tags;
            }

            // Any family not handled above gets a group per drawing, keyed by the first path
            // PathsOf gives, which puts paths from the drawing list ahead of any others.
            return PathCount(p) > 0 ? DrawingHead + PathsOf(p)[0] : Data;
        }


        /// <summary>
        /// Turns a group key back into the title shown on its head. Prefixed keys are handled first
        /// because their suffix varies; null and unknown keys, Data included, get DataAct.
        /// </summary>
        public static string ActOf(string group)
        {
            if (group == null) return DataAct;
            if (group.StartsWith(CarParkHead, System.StringComparison.Ordinal))
            {
                // An empty suffix comes from a car park problem whose name could not be read.
                string name = group.Substring(CarParkHead.Length);
                return name.Length > 0 ? "Car Park " + name : "Car Parks";
            }
            if (group.StartsWith(PaperHead, System.StringComparison.Ordinal))
                return PaperAct(group.Substring(PaperHead.Length));
            if (group.StartsWith(StandardHead, System.StringComparison.Ordinal))
            {
                // Example: "standard:L-101 Plan.dwg" becomes "Bring This Drawing to Standard ·
                // L-101 Plan"; a suffix that gives no file name falls back to the general title.
                string name = Dwg(group.Substring(StandardHead.Length));
                return name.Length > 0 ? "Bring This Drawing to Standard · " + name : StandardAct;
            }
            if (group.StartsWith(DrawingHead, System.StringComparison.Ordinal))
            {
                // A per-drawing group whose path gives no name is titled like the Data group.
                string name = Dwg(group.Substring(DrawingHead.Length));
                return name.Length > 0 ? "In " + name : DataAct;
            }
            switch (group)
            {
                case Stops: return "Stops the Issue";
                case CouldNotCheck: return "Could Not Be Checked";
                case Unit: return "Set the Drawing's Unit";
                case UnitSave: return "Save the Re-Measured Drawing";
                case Unread: return "Name the Items the Project Cannot Match";
                case Hidden: return "Count What Is Hidden";
                case Layer: return "Put Them on the Project's Layer";
                case ByLayer: return "Set Them Back to ByLayer";
                case Scale: return "Scale Them Evenly";
                case Borders: return "Lay the Borders Again";
                case Laid: return "Re-Lay the Paving, or Keep It As Edited";
                case Wires: return "Reconnect the Group Lines";
                case Style: return "Draw It As the Project Decided";
                case Assign: return "Assign Their Blocks to Items";
                case LayerStd: return "Bring the Layers to the Office Standard";
                case Layer0: return "Take Things Off Layer 0";
                case Read: return "Will It Read at Its Scale";
                case Plot: return "Print As the Office Prints";
                case Gap: return "Give the Areas Their Missing Hatch";
                case PlotScale: return "Set the Plot Scale";
                case TagCode: return "Update the Tags";
                case TagStyle: return "Restyle the Tags";
                case Tags: return "Put the Tags Right";
                case Untagged: return "Tag What Has No Tag";
                case Spacing: return "Space Out the Tags";
                case Leaders: return "Shorten the Long Leaders";
                case Tables: return "Update the Tables";
                case DrawAs: return "Draw Them As the Card Says";
                case Hosted: return "Bring the Fittings Back to Their Trees";
                case Coords: return "Update the Coordinate Tags";
                case SetOut: return "Set Out the Points";
                case Shapes: return "Put the Shapes Back";
                case Symbol: return "Update to the New Symbol";
                case BlockEdit: return "Put the Edited Blocks Back, or Keep Them";
                case BlockTidy: return "Tidy Block Names";
                case SizeFollowGroup: return "Draw the Pieces at Their Size Now";
                case SizeClash: return "Look at What Now Comes Too Close";
                case NotAsSizeGroup: return "Put the Pieces Back to Their Size, or Keep Them";
                case Crossings: return "Lay the Crossings Again";
                case Access: return "Make the Access Routes Work";
                case Walkways: return "Mend the Walkways";
                case SiteUse: return "Reach the Site Use Targets";
                case Runs: return "Lay the Runs Again";
                case RunHosts: return "Bring the Runs Back to Their Hosts";
                case BandHosts: return "Put the Bands Back on Their Outlines";
                case TileFrames: return "Tidy the Old Tile Frames";
                case HatchSiteGroup: return "Turn the Beds Square to the Site";
                case SectionOldGroup: return "Turn the Old Sections Into Your Block";
                case NamedUcsGroup: return "Give the Drawings the Project's Coordinate Systems";
                case TagTwiceGroup: return "Remove the Newer Tags";
                case TagOriginGroup: return "Keep Only the Suite's Tags";
                case TbWriteGroup: return "Bring the Title Blocks Up to Date";
                case RunsOld: return "Upgrade the Runs Drawn the Old Way";
                case RunsDetail: return "Redraw the Runs at the Drawing's Detail Level";
                case RunsMatch: return "Match the Kerbs to Their Paving Again";
                case RunsEdge: return "Hold Every Paving Edge";
                case RunsUpstand: return "Check the Kerbs Against the Profile";
                case RunsSite: return "Check the Walls, Fences and Channels";
                case Outside: return "Read the Changed Drawings Again";
                case Suite: return "Send What Went Wrong";
                case Backup: return "Keep the Backups Fresh";
                case Furniture: return "Sizes Taken Off but Drawn";
                case SheetPaths: return "Make the Paths Relative";
                case SheetNone: return "Show It on a Sheet";
                case SheetEnlarge: return "Enlargements";
                case Healed: return HealedAct;
                default: return DataAct;
            }
        }

        /// <summary>
        /// Stops, Data and Healed groups get no family and so no colour; CouldNotCheck is coloured as Unread.
        /// </summary>
        public static string FamilyOfGroup(string group, Problem first)
        {
            if (group == Stops || group == Data) return null;
            if (group == CouldNotCheck) return Unread;
            if (group == Healed) return null;
            // Plan passes the problem that opened the group, so the group's colour comes from its
            // first problem and later rows never change it.
            return FamilyOf(first);
        }

        /// <summary>
        /// Marks groups whose fix can run across many drawings with one press. Plan clears the flag
        /// again for any group that ends up touching fewer than two drawings.
        /// </summary>
        public static bool Batches(string group)
        {
            switch (group)
            {
                case Unit: case Plot: case Layer: case Scale: case ByLayer:
                case Borders: case TagCode: case Layer0:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the batch button text. Example: Layer0 across 5 drawings gives "Open, Move and
        /// Save All 5…". A count of exactly 2 reads "Both", and any other count, including 1, reads
        /// "All n".
        /// </summary>
        public static string BatchWord(string group, int drawings)
        {
            string verb;
            {
                switch (group)
                {
                    case Unit: verb = "Set"; break;
                    case Layer: case Layer0: verb = "Move"; break;
                    case Scale: case ByLayer: verb = "Reset"; break;
                    case Borders: verb = "Lay"; break;
                    case TagCode: verb = "Update"; break;
                    case Plot: verb = "Set"; break;
                    default: verb = "Fix"; break;
                }
            }
            return "Open, " + verb + " and Save "
                + (drawings == 2 ? "Both" : "All " + drawings)
                + "…";
        }

        /// <summary>
        /// A problem with a NotCheckedSince value is always a note. Otherwise it is a note only at
        /// Severity.Know and only when it neither blocks the issue nor failed to run. Notes are
        /// listed but kept out of Rows, so they never reach totals, presses or the verdict, even in
        /// the Stops group.
        /// </summary>
        public static bool IsNote(Problem p)
        {
            if (p != null && p.NotCheckedSince != null) return true;
            return p != null && p.Sev == Severity.Know && !p.BlocksIssue && !p.CouldNotRun;
        }


        /// <summary>
        /// Same as the overload below without a holds lookup, so Plan assigns no Hold to any row.
        /// </summary>
        public static System.Collections.Generic.List<HealthGroup> Plan(
            System.Collections.Generic.IEnumerable<Problem> rows)
        {
            return Plan(rows, null);
        }

        /// <summary>
        /// The first pass files every row and creates groups in the order they first appear. The
        /// second pass totals each group, then sorts its rows and the group list. Hues come last,
        /// so the hue budget goes to the groups nearest the top.
        /// </summary>
        public static System.Collections.Generic.List<HealthGroup> Plan(
            System.Collections.Generic.IEnumerable<Problem> rows,
            System.Func<string, string, LandscapeSuite.Core.Comments.HealthComment.Hold> holds)
        {
            // Keys are compared ordinally, so keys differing only in case stay separate groups;
            // order keeps first-appearance order for building the result before it is sorted.
            var byGroup = new System.Collections.Generic.Dictionary<string, HealthGroup>(
                System.StringComparer.Ordinal);
            var order = new System.Collections.Generic.List<string>();

            foreach (var p in Dedup(rows))
            {
                string g = GroupOf(p);
                HealthGroup hg;
                if (!byGroup.TryGetValue(g, out hg))
                {
                    // Title, family and batch flag are fixed from the problem that opens the group
                    // and are not revised by later problems.
                    hg = new HealthGroup
                    {
                        Key = g,
                        Act = ActOf(g),
                        Family = FamilyOfGroup(g, p),
                        Batch = Batches(g)
                    };
                    byGroup[g] = hg;
                    order.Add(g);
                }

                foreach (var r in Expand(p))
                {
                    // The lookup is asked only for muteable problems that do not forbid leaving
                    // them, and receives the problem key and the row's path, with null passed as
                    // empty.
                    if (holds != null && p.Muteable && !p.NoLeave)
                        r.Hold = holds(p.Key ?? "", r.Path ?? "");

                    // Notes are tested first, so a note row is never moved to Kept even when it
                    // received a Hold; a row is kept only when its Hold says it is not counted.
                    if (IsNote(p))
                        hg.Notes.Add(r);
                    else if (r.Hold != null && !r.Hold.Counted)
                        hg.Kept.Add(r);
                    else
                        hg.Rows.Add(r);
                }
            }

            // Second pass: totals come from counted rows, so kept rows never add to Things, Paths
            // or Items.
            var result = new System.Collections.Generic.List<HealthGroup>();
            foreach (var key in order)
            {
                var g = byGroup[key];

                foreach (HealthRow r in g.Rows)
                {
                    // Paths are de-duplicated with SamePath, so two spellings of one file count
                    // once. Items also take the ItemIds of a problem's Parts, each listed once.
                    g.Things += r.Count;
                    if (!string.IsNullOrEmpty(r.Path) && !HasPath(g.Paths, r.Path))
                        g.Paths.Add(r.Path);
                    if (!string.IsNullOrEmpty(r.P.ItemId) && !g.Items.Contains(r.P.ItemId))
                        g.Items.Add(r.P.ItemId);
                    if (r.P.Parts != null)
                        foreach (Problem c in r.P.Parts)
                            if (c != null && !string.IsNullOrEmpty(c.ItemId) && !g.Items.Contains(c.ItemId))
                                g.Items.Add(c.ItemId);
                }
                // Notes add their drawings to Paths so the head can mention them, which also lets
                // them count toward the two-drawing batch test below, but they add nothing to
                // Things or Items.
                foreach (HealthRow r in g.Notes)
                    if (!string.IsNullOrEmpty(r.Path) && !HasPath(g.Paths, r.Path))
                        g.Paths.Add(r.Path);

                // The tier must be set before the list sort, because ByOrder compares tiers first.
                g.Tier = TierOf(g);
                g.Rows.Sort(ByThings);
                // A batch over one drawing is no different from a single fix, so the flag is
                // cleared below two paths.
                if (g.Batch && g.Paths.Count < 2) g.Batch = false;
                result.Add(g);
            }

            result.Sort(ByOrder);

            HeadHues(result);

            return result;
        }

        /// <summary>
        /// Stops sort first (0), then CouldNotCheck (1), the two unit groups (2), every other group
        /// and null (3), Data (4) and Healed last (5).
        /// </summary>
        public static int TierOf(HealthGroup g)
        {
            if (g == null) return 3;
            if (g.Key == Stops) return 0;
            if (g.Key == CouldNotCheck) return 1;
            if (g.Key == Unit || g.Key == UnitSave) return 2;
            if (g.Key == Data) return 4;
            if (g.Key == Healed) return 5;
            return 3;
        }

        /// <summary>
        /// Within a tier, groups with counted rows come before groups holding only kept rows or
        /// notes, then more Things first, then more rows, then title ignoring case. Example: two
        /// tier-3 groups with 40 and 12 things sort 40 first whatever their titles.
        /// </summary>
        private static int ByOrder(HealthGroup a, HealthGroup b)
        {
            int c = a.Tier.CompareTo(b.Tier); if (c != 0) return c;
            bool ad = a.Rows.Count > 0, bd = b.Rows.Count > 0;
            if (ad != bd) return ad ? -1 : 1;
            c = b.Things.CompareTo(a.Things); if (c != 0) return c;
            c = b.Rows.Count.CompareTo(a.Rows.Count); if (c != 0) return c;
            return string.Compare(a.Act, b.Act, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rows sort by Count descending, then problem Rank ascending, then problem text and path
        /// ignoring case; PrimaryOf relies on this to pick the first stop row.
        /// </summary>
        private static int ByThings(HealthRow a, HealthRow b)
        {
            int c = b.Count.CompareTo(a.Count); if (c != 0) return c;
            c = a.P.Rank.CompareTo(b.P.Rank); if (c != 0) return c;
            c = string.Compare(a.P.Text ?? "", b.P.Text ?? "", System.StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            return string.Compare(a.Path ?? "", b.Path ?? "", System.StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Gives one row per distinct path of the problem, each linked to the Drawings entry whose
        /// path matches by SamePath, or to no entry when none does. A problem with no paths still
        /// yields one pathless row, so it is never dropped; a null problem yields none.
        /// </summary>
        public static System.Collections.Generic.List<HealthRow> Expand(Problem p)
        {
            var rows = new System.Collections.Generic.List<HealthRow>();
            if (p == null) return rows;

            var paths = PathsOf(p);
            if (paths.Count == 0)
            {
                rows.Add(new HealthRow { P = p });
                return rows;
            }

            foreach (var path in paths)
            {
                DeltaLeg leg = null;
                if (p.Drawings != null)
                    foreach (var d in p.Drawings)
                        if (d != null && SamePath(d.Path, path)) { leg = d; break; }
                rows.Add(new HealthRow { P = p, Path = path, Leg = leg });
            }
            return rows;
        }

        /// <summary>
        /// Sums the drawings' counts, skipping null entries and treating negative counts as 0; only
        /// when that sum is 0 does it use p.Times, and a p.Times that is not positive gives 0.
        /// Example: counts 3, -1 and 2 give 5.
        /// </summary>
        public static int Times(Problem p)
        {
            if (p == null) return 0;
            int t = 0;
            if (p.Drawings != null) foreach (var d in p.Drawings) if (d != null) t += System.Math.Max(0, d.Count);
            if (t == 0 && p.Times > 0) t = p.Times;
            return t;
        }

        /// <summary>
        /// Drops null problems and those with empty Text. It then keeps the first problem seen for
        /// each non-empty Key, compared ordinally so case matters, and drops tag-heal rows that
        /// repeat a code row. Problems with no key are never merged, and input order is kept.
        /// </summary>
        public static System.Collections.Generic.List<Problem> Dedup(
            System.Collections.Generic.IEnumerable<Problem> rows)
        {
            var result = new System.Collections.Generic.List<Problem>();
            if (rows == null) return result;

            var live = new System.Collections.Generic.List<Problem>();
            foreach (var p in rows) if (p != null && !string.IsNullOrEmpty(p.Text)) live.Add(p);

            // The code rows that RepeatsCodeRow compares against are problems of family "code",
            // kind "code" and producer "Δ".
            var codeRows = new System.Collections.Generic.List<Problem>();
            foreach (var p in live)
                if (p.Family == "code" && p.Kind == "code" && p.Producer == "Δ") codeRows.Add(p);

            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

            foreach (var p in live)
            {
                string key = p.Key ?? "";
                if (key.Length > 0 && !seen.Add(key)) continue;
                if (RepeatsCodeRow(p, codeRows))       continue;
                result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// True only for a tags-producer "tagheal" problem whose first drawing is not open, whose
        /// What and Text mention "code" in any case, and which shares a file with some code row.
        /// The code row's text must then start with the problem's Subject, or the Subject must
        /// start with the code row's item name, ignoring case in both. Example: Subject "Bench B2"
        /// and code text "Bench B2 — 2 tags still read …" on the same file match.
        /// </summary>
        public static bool RepeatsCodeRow(Problem p, System.Collections.Generic.List<Problem> codeRows)
        {
            if (p == null || codeRows == null || codeRows.Count == 0) return false;
            if (p.Producer != Tags || p.Kind != "tagheal") return false;
            if (p.Drawings == null || p.Drawings.Count == 0 || p.Drawings[0].IsOpen) return false;
            if ((p.What + " " + p.Text).ToLowerInvariant().IndexOf("code", System.StringComparison.Ordinal) < 0)
                return false;

            string left = (p.Subject ?? "").Trim();
            if (left.Length == 0) return false;

            foreach (var code in codeRows)
            {
                if (code.Drawings == null) continue;
                bool sameFile = false;
                foreach (var d in code.Drawings)
                    if (d != null && SamePath(d.Path, p.Path)) { sameFile = true; break; }
                if (!sameFile) continue;
                if ((code.Text ?? "").StartsWith(left, System.StringComparison.OrdinalIgnoreCase)
                    || left.StartsWith(ItemOfCodeRow(code), System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string ItemOfCodeRow(Problem c)
        {
            string t = c.Text ?? "";
            int i = t.IndexOf(" — ", System.StringComparison.Ordinal);
            string s = i > 0 ? t.Substring(0, i) : t;
            return s.Length > 0 ? s : "\u0001";
        }

        /// <summary>
        /// Counts counted rows in every group except Healed; kept and note rows are left out.
        /// </summary>
        public static int ToLookAt(System.Collections.Generic.List<HealthGroup> groups)
        {
            int n = 0;
            if (groups != null)
                foreach (var g in groups)
                    if (g.Key != Healed) n += g.Rows.Count;
            return n;
        }

        /// <summary>
        /// A batch group with two or more rows costs two presses whatever its size. Otherwise each
        /// row whose problem Acts costs one press, or three for kinds notlisted, unread and
        /// assignname. Example: a non-batch group with two actionable rows, one of them notlisted,
        /// costs 4.
        /// </summary>
        public static int Presses(HealthGroup g)
        {
            if (g == null || g.Key == Healed) return 0;
            if (g.Batch && g.Rows.Count > 1) return 2;

            int n = 0;
            foreach (var r in g.Rows)
            {
                var p = r.P;
                if (!Acts(p)) continue;
                n += p.Kind == "notlisted" || p.Kind == Unread || p.Kind == "assignname" ? 3 : 1;
            }
            return n;
        }

        public static int Presses(System.Collections.Generic.List<HealthGroup> groups)
        {
            int n = 0;
            if (groups != null)
                foreach (var g in groups) n += Presses(g);
            return n;
        }

        /// <summary>
        /// A problem can be acted on when it has a FixDoor, is DataOnly, has any drawing that can
        /// be fixed directly or after opening, or has a Door.
        /// </summary>
        public static bool Acts(Problem p)
        {
            if (p == null) return false;
            if (!string.IsNullOrEmpty(p.FixDoor) || p.DataOnly) return true;
            if (p.Drawings != null)
                foreach (var d in p.Drawings)
                    if (d != null && (d.CanFix || d.CanOpenFix)) return true;
            return !string.IsNullOrEmpty(p.Door);
        }


        /// <summary>
        /// States are checked in order: stop, could-not-check, unchecked when no check ran, then
        /// ready. Only counted rows of the Stops and CouldNotCheck groups count. The sentence
        /// callback is used only when exactly one row is involved, and a null callback falls back
        /// to the general wording.
        /// </summary>
        public static HealthVerdict Verdict(
            System.Collections.Generic.List<HealthGroup> groups,
            bool ran,
            System.Func<HealthRow, string> sentence)
        {
            var v = new HealthVerdict();

            HealthGroup stops = null, cnr = null;
            if (groups != null)
                foreach (var g in groups)
                {
                    // If two groups shared a key, the later one would win; Plan gives each key one
                    // group.
                    if (g.Key == Stops) stops = g;
                    else if (g.Key == CouldNotCheck) cnr = g;
                }

            v.Stops = stops == null ? 0 : stops.Rows.Count;
            v.CouldNotRun = cnr == null ? 0 : cnr.Rows.Count;

            if (v.Stops > 0)
            {
                v.State = "stop";
                v.Hex = "#E0533D";
                v.Title = v.Stops == 1
                    ? "1 Thing Stops the Issue"
                    : v.Stops + " Things Stop the Issue";
                v.Line = v.Stops == 1 && sentence != null
                    ? sentence(stops.Rows[0])
                    : "They are first in the list below.";
                return v;
            }

            if (v.CouldNotRun > 0)
            {
                v.State = CouldNotCheck;
                v.Hex = "#828282";
                v.Title = v.CouldNotRun == 1
                    ? "1 Thing Could Not Be Checked"
                    : v.CouldNotRun + " Things Could Not Be Checked";
                // Example: one row whose sentence is "L-101 could not be read" gives "L-101 could
                // not be read. Until it is checked, Health cannot say …".
                v.Line = (v.CouldNotRun == 1 && sentence != null
                            ? sentence(cnr.Rows[0]) + ". " : "")
                       + "Until " + (v.CouldNotRun == 1 ? "it is" : "they are")
                       + " checked, Health cannot say the set is ready — Read All Drawings Again.";
                return v;
            }

            // Stops and failed checks outrank this, so a run that never happened only shows as
            // unchecked when neither is present.
            if (!ran)
            {
                v.State = "unchecked";
                v.Hex = "#828282";
                v.Title = "Not Checked";
                v.Line = "Nothing was checked — open a project, then Read All Drawings Again.";
                return v;
            }

            v.State = "ready";
            v.Hex = "#6FAE72";
            v.Title = "Ready to Issue";
            int look = ToLookAt(groups);
            v.Line = look == 0
                ? "Nothing to look at."
                : look + " to look at, none stops the issue.";
            return v;
        }

        /// <summary>
        /// Joins up to three parts with " · ". Example: 5 rows, 3 presses, rows in 2 drawings and
        /// some Data rows give "5 to look at · 3 presses put the known ones right · 2 drawings and
        /// the project's own data". Drawings come from counted rows only, and Healed is skipped.
        /// </summary>
        public static string CountsLine(System.Collections.Generic.List<HealthGroup> groups)
        {
            int look = ToLookAt(groups);
            int presses = Presses(groups);

            var files = new System.Collections.Generic.List<string>();
            bool project = false;
            if (groups != null)
                foreach (var g in groups)
                {
                    if (g.Key == Healed) continue;
                    if (g.Key == Data && g.Rows.Count > 0) project = true;
                    foreach (var r in g.Rows)
                        if (!string.IsNullOrEmpty(r.Path) && !HasPath(files, r.Path))
                            files.Add(r.Path);
                }

            if (look == 0)
                return "Nothing to look at";

            var bits = new System.Collections.Generic.List<string>();
            bits.Add(look + " to look at");
            if (presses > 0)
                bits.Add(presses + (presses == 1 ? " press puts" : " presses put")
                    + " the known ones right");
            // Either part may be absent; " and " appears only when both a drawing count and
            // project data are present.
            if (files.Count > 0 | project)
                bits.Add((files.Count > 0 ? files.Count + (files.Count == 1 ? " drawing" : " drawings") : "")
                    + (files.Count > 0 & project ? " and " : "")
                    + (project ? "the project's own data" : ""));

            return string.Join(" · ", bits.ToArray());
        }

        /// <summary>
        /// The short form of the same totals without the drawings part, for example "5 to look at ·
        /// 1 press".
        /// </summary>
        public static string CountsShort(System.Collections.Generic.List<HealthGroup> groups)
        {
            int look = ToLookAt(groups);
            int presses = Presses(groups);
            if (look == 0) return "Nothing to look at";
            return look + " to look at"
                + (presses > 0 ? " · " + presses + (presses == 1 ? " press" : " presses") : "");
        }

        /// <summary>
        /// Stops, CouldNotCheck and Data show a bare row count; other groups prefer items, then drawings,
        /// then rows. Kept and note counts are appended and marked as not counted.
        /// </summary>
        public static string HeadCount(HealthGroup g)
        {
            if (g == null) return "";
            var bits = new System.Collections.Generic.List<string>();

            if (g.Key == Data || g.Key == Stops || g.Key == CouldNotCheck)
            {
                bits.Add(g.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (g.Items.Count > 0)
            {
                bits.Add(g.Items.Count + (g.Items.Count == 1 ? " item" : " items"));
                // The "#,0" format with the invariant culture adds comma group separators, so
                // 12345 reads "12,345 placed".
                if (g.Things > 0) bits.Add(g.Things.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " placed");
            }
            else if (g.Paths.Count > 0)
            {
                bits.Add(g.Paths.Count + (g.Paths.Count == 1 ? " drawing" : " drawings"));
                if (g.Things > 0) bits.Add(g.Things.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)
                    + (g.Things == 1 ? " thing" : " things"));
            }
            else if (g.Rows.Count > 0)
            {
                bits.Add(g.Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (g.Kept.Count > 0)
                bits.Add(g.Kept.Count + (g.Kept.Count == 1 ? " kept as a comment" : " kept as comments") + ", not counted");
            if (g.Notes.Count > 0)
                bits.Add(g.Notes.Count + (g.Notes.Count == 1 ? " note" : " notes") + ", not counted");

            return string.Join(" · ", bits.ToArray());
        }

        /// <summary>
        /// Walking mode overrides everything. In the stop state the answer is "stop:" plus the Id
        /// of the Stops group's first row, which is the top row after ByThings sorting. The ready
        /// state gives "record" and every other state gives empty.
        /// </summary>
        public static string PrimaryOf(
            System.Collections.Generic.List<HealthGroup> groups, HealthVerdict v, bool walking)
        {
            if (walking) return "walk";
            if (v == null) return "";
            if (v.State == "stop" && groups != null)
                foreach (var g in groups)
                    if (g.Key == Stops && g.Rows.Count > 0) return "stop:" + g.Rows[0].Id;
            return v.State == "ready" ? "record" : "";
        }

        /// <summary>
        /// Maps a family name to a fixed colour; any family not listed, including null and "setup",
        /// gets Grey.
        /// </summary>
        public static string Hue(string fam)
        {
            string f = fam ?? "";
            switch (f)
            {
                case Unread: return "#E0533D";
                case "fault": return "#E07A3D";
                case Style: return "#C9A227";
                case Gap: return "#B08A3E";
                case "code": return "#46B4D6";
                case "codes": return "#D68CBF";
                case Untagged: return "#8FB7D9";
                case Tables: return "#A89BD4";
                case Unit: return "#7D7DE0";
                case Outside: return "#C77DD6";
                case PaperProducer: return "#6B8FB3";
                case Suite: return "#CB6A5E";
                default: return Grey;
            }
        }

        /// <summary>
        /// Walks groups in list order, which after Plan's sort is display order. No family means no
        /// hue, Grey stays Grey without using the budget, and the first MaxHues distinct colours
        /// are handed out. A group whose colour would be a new one past that limit becomes Grey,
        /// while later groups reusing an already-given colour keep it.
        /// </summary>
        public static void HeadHues(System.Collections.Generic.List<HealthGroup> groups)
        {
            if (groups == null) return;
            var distinct = new System.Collections.Generic.List<string>();

            foreach (var g in groups)
            {
                if (g.Family == null) { g.Hue = null; continue; }
                string h = Hue(g.Family);
                if (h == Grey) { g.Hue = Grey; continue; }

                if (!distinct.Contains(h))
                {
                    if (distinct.Count >= MaxHues) { g.Hue = Grey; continue; }
                    distinct.Add(h);
                }
                g.Hue = h;
            }
        }

        /// <summary>
        /// A default DateTime means the save time is unknown. Under a minute, including a future
        /// asOf, reads "just now", and under an hour gives whole minutes rounded down, so 59.9
        /// gives 59. Later the same calendar day shows the clock time, and the previous calendar
        /// day reads "yesterday". Older saves give whole days below 60, otherwise days divided by
        /// 30 rounded down, so 75 days reads "2 months ago".
        /// </summary>
        public static string AgeWords(System.DateTime asOf, System.DateTime now)
        {
            if (asOf == default(System.DateTime)) return "From its last save";

            var d = now - asOf;
            if (d.TotalMinutes < 1)  return "From its last save, just now";
            if (d.TotalMinutes < 60) { int m = (int)d.TotalMinutes; return "From its last save, " + m + (m == 1 ? " minute ago" : " minutes ago"); }
            if (asOf.Date == now.Date) return "From its last save, today at " + asOf.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            if (asOf.Date == now.Date.AddDays(-1)) return "From its last save, yesterday";

            int days = (int)System.Math.Round((now.Date - asOf.Date).TotalDays);
            if (days < 60) return "From its last save, " + days + " days ago";
            int months = days / 30;
            return "From its last save, " + months + " months ago";
        }

        /// <summary>
        /// True for door strings that start with any of these prefixes, which OpenThen treats as
        /// needing the drawing open before they run.
        /// </summary>
        public static bool NeedsItOpen(string door)
        {
            if (string.IsNullOrEmpty(door)) return false;
            foreach (var p in new[] { "dshow:", "dfix:", "dfix2:", "drelay:", "layers:fix:", "layers:put:",
                    "layers:thaw:", "layers:page:", "layers:std:", "inarray:", "inblock:", "hlbad:", "tagfix:", "carpark:show:", "tblall:", "tblupd:", "paperrow:", PaperHead })
                if (door.StartsWith(p, System.StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// A wrapped door has the form "dopenthen:" + path + "|" + inner door; OpenThen builds it
        /// and SplitOpenThen takes it apart.
        /// </summary>
        public const string OpenThenHead = "dopenthen:";

        /// <summary>
        /// Returns the door unchanged when it is empty, when there is no path, or when it does not
        /// need the drawing open. Example: path "A.dwg" with door "dfix:12" gives
        /// "dopenthen:A.dwg|dfix:12".
        /// </summary>
        public static string OpenThen(string path, string door)
        {
            if (string.IsNullOrEmpty(door)) return door;
            if (string.IsNullOrEmpty(path) || !NeedsItOpen(door)) return door;
            return OpenThenHead + path + "|" + door;
        }

        /// <summary>
        /// Splits at the first bar, so the inner door may itself contain bars. An empty path or
        /// empty inner part gives false, with both outputs left null.
        /// </summary>
        public static bool SplitOpenThen(string door, out string path, out string inner)
        {
            path = null; inner = null;
            if (string.IsNullOrEmpty(door) || !door.StartsWith(OpenThenHead, System.StringComparison.Ordinal))
                return false;
            string rest = door.Substring(OpenThenHead.Length);
            int bar = rest.IndexOf('|');
            if (bar <= 0 || bar == rest.Length - 1) return false;
            path = rest.Substring(0, bar);
            inner = rest.Substring(bar + 1);
            return true;
        }

        /// <summary>
        /// Example: "Set the Plot Scale" becomes "Open &amp; Set the Plot Scale". A title already
        /// starting with "Open" in any case is kept, and a blank one becomes "Open".
        /// </summary>
        public static string OpenWord(string act)
        {
            string a = (act ?? "").Trim();
            if (a.Length == 0) return "Open";
            if (a.StartsWith("Open", System.StringComparison.OrdinalIgnoreCase)) return a;
            return "Open & " + a;
        }


        /// <summary>
        /// A landing that names a Group finds that group alone and gives null when it is absent,
        /// without looking at rows. Otherwise the first group with a matching counted or note row
        /// wins; kept rows are never searched.
        /// </summary>
        public static string LandOn(
            System.Collections.Generic.List<HealthGroup> groups, HealthLanding at)
        {
            if (groups == null || at == null) return null;

            if (!string.IsNullOrEmpty(at.Group))
            {
                foreach (var g in groups)
                    if (g.Key == at.Group) return g.Key;
                return null;
            }

            foreach (var g in groups)
            {
                foreach (var r in g.Rows)
                    if (Matches(r, at)) return g.Key;
                foreach (var r in g.Notes)
                    if (Matches(r, at)) return g.Key;
            }
            return null;
        }

        /// <summary>
        /// Lights every counted and note row of the named group, plus any matching rows in other
        /// groups; kept rows are never lit.
        /// </summary>
        public static System.Collections.Generic.List<HealthRow> LitBy(
            System.Collections.Generic.List<HealthGroup> groups, HealthLanding at)
        {
            var hit = new System.Collections.Generic.List<HealthRow>();
            if (groups == null || at == null) return hit;

            foreach (var g in groups)
            {
                bool byGroup = !string.IsNullOrEmpty(at.Group) && g.Key == at.Group;
                foreach (var r in g.Rows) if (byGroup || Matches(r, at)) hit.Add(r);
                foreach (var r in g.Notes) if (byGroup || Matches(r, at)) hit.Add(r);
            }
            return hit;
        }

        /// <summary>
        /// A landing path narrows the match first. A landing with only a path matches every row in
        /// that drawing, and a landing with nothing set matches nothing; otherwise the problem
        /// itself decides.
        /// </summary>
        private static bool Matches(HealthRow r, HealthLanding at)
        {
            if (r == null || r.P == null || at == null) return false;

            if (!string.IsNullOrEmpty(at.Path) && !SamePath(r.Path, at.Path)) return false;

            if (string.IsNullOrEmpty(at.Key) && string.IsNullOrEmpty(at.ItemId))
                return !string.IsNullOrEmpty(at.Path);

            return Matches(r.P, at);
        }

        /// <summary>
        /// Key outranks ItemId: when a Key is given, ItemId is ignored. Both are checked against
        /// the problem and its Parts, and ItemId also against ItemIds.
        /// </summary>
        private static bool Matches(Problem p, HealthLanding at)
        {
            if (p == null || at == null) return false;

            if (!string.IsNullOrEmpty(at.Key))
            {
                if (p.Key == at.Key) return true;
                if (p.Parts != null)
                    foreach (var c in p.Parts)
                        if (c != null && c.Key == at.Key) return true;
                return false;
            }

            if (!string.IsNullOrEmpty(at.ItemId))
            {
                if (p.ItemId == at.ItemId) return true;
                if (p.ItemIds != null && p.ItemIds.Contains(at.ItemId)) return true;
                if (p.Parts != null)
                    foreach (var c in p.Parts)
                        if (c != null && c.ItemId == at.ItemId) return true;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Compares only letters and digits, lower-cased, so "Bench-B2." and "bench b2" are equal.
        /// Either string being null gives false, and so does a first string with no letters or
        /// digits.
        /// </summary>
        public static bool SameWords(string a, string b)
        {
            if (a == null || b == null) return false;
            var x = new System.Text.StringBuilder();
            var y = new System.Text.StringBuilder();
            foreach (char c in a) if (char.IsLetterOrDigit(c)) x.Append(char.ToLowerInvariant(c));
            foreach (char c in b) if (char.IsLetterOrDigit(c)) y.Append(char.ToLowerInvariant(c));
            return x.Length > 0 && x.ToString() == y.ToString();
        }

        /// <summary>
        /// True when both lists are non-empty and the same length, and each pair of rows has the
        /// same first cell, compared ordinally; any null or empty row gives false.
        /// </summary>
        public static bool DetailSaidByItems(
            System.Collections.Generic.IList<string[]> detail,
            System.Collections.Generic.IList<string[]> items)
        {
            if (detail == null || items == null || detail.Count == 0 || detail.Count != items.Count)
                return false;

            for (int i = 0; i < detail.Count; i++)
            {
                var d = detail[i]; var w = items[i];
                if (d == null || w == null || d.Length == 0 || w.Length == 0) return false;
                if (!string.Equals(d[0] ?? "", w[0] ?? "", System.StringComparison.Ordinal))
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Tries the tailored wording from Said first. If that yields nothing or throws, Plain's
        /// generic wording is used; either way Finish collapses spaces, drops one trailing full
        /// stop and capitalises.
        /// </summary>
        public static string Sentence(Problem p, string path)
        {
            if (p == null) return "";

            try
            {
                string said = Said(p, path);
                if (!string.IsNullOrEmpty(said)) return Finish(said);
            }
            catch { }

            return Finish(Plain(p, path));
        }

        /// <summary>
        /// Tried in order: the per-drawing head from HeadFor, then Head, then pattern rewrites of
        /// the drawing's text (or Text). Null means no pattern fitted, and Sentence then falls back
        /// to Plain.
        /// </summary>
        private static string Said(Problem p, string path)
        {
            if (p.HeadFor != null && !string.IsNullOrEmpty(path) && p.Drawings != null)
            {
                foreach (var d in p.Drawings)
                    if (d != null && SamePath(d.Path, path))
                    {
                        string h = p.HeadFor(d.Path, d.Count);
                        if (!string.IsNullOrEmpty(h)) return h;
                        // Only the first drawing with this path is asked; if its head is empty the
                        // search stops and Head is tried next.
                        break;
                    }
            }
            if (!string.IsNullOrEmpty(p.Head)) return p.Head;

            // TextFor gives per-drawing text when a path is known; a null result, from a missing
            // drawing or a thrown error, falls back to Text.
            string text = p.TextFor != null && !string.IsNullOrEmpty(path)
                ? SafeTextFor(p, path) : null;
            if (text == null) text = p.Text ?? "";

            string t = text, kind = p.Kind ?? "", fam = p.Family ?? "", key = p.Key ?? "";

            if (fam == Unit && kind == Unit)
            {
                // Example: "L-101.dwg declares millimetres, the project is metres — …" becomes
                // "L-101 is set to millimetres; the project is in metres".
                var m = System.Text.RegularExpressions.Regex.Match(t,
                    @"^(?<f>.+?) declares (?<u>[^,]+), the project is (?<pu>[^—]+?) —");
                if (m.Success)
                    return Sheet(m.Groups["f"].Value) + " is set to " + m.Groups["u"].Value.Trim()
                        + "; the project is in " + m.Groups["pu"].Value.Trim();
            }

            if (fam == Style && p.Producer == "Δ" && kind != "assignname")
            {
                var m = System.Text.RegularExpressions.Regex.Match(t,
                    @"^(?<item>.+?) — (?<n>\d+) \S+ (is|are) drawn (?<st>.+?); the project decided (?<dec>.+?)( \(\d+ agree\))?\.?$");
                if (m.Success)
                {
                    int n = Int(m.Groups["n"].Value);
                    string drawn = m.Groups["st"].Value;
                    // A single style loses a trailing " ×n" count, so "Hatch ×12" reads "Hatch"; a
                    // list joined with " · " keeps its counts.
                    if (drawn.IndexOf(" · ", System.StringComparison.Ordinal) < 0)
                        drawn = System.Text.RegularExpressions.Regex.Replace(drawn, @" ×\d+$", "");
                    return n + " " + m.Groups["item"].Value + (n == 1 ? " wears " : " wear ")
                        + Quote(drawn) + "; the project's is " + Quote(m.Groups["dec"].Value);
                }
            }

            if (fam == "fault" && p.Producer == "Δ")
            {
                if (kind == Layer)
                {
                    // Example: Tree — 3 blocks on layer "0"; the project maps it to "L-TREE"
                    // becomes "3 Tree are on 0; the project puts them on L-TREE".
                    var m = System.Text.RegularExpressions.Regex.Match(t,
                        @"^(?<item>.+?) — (?<n>\d+) \S+ on layer ""(?<x>[^""]+)""; the project maps it to ""(?<y>[^""]+)""");
                    if (m.Success)
                    {
                        int n = Int(m.Groups["n"].Value);
                        return n + " " + m.Groups["item"].Value + (n == 1 ? " is on " : " are on ")
                            + m.Groups["x"].Value + "; the project puts " + (n == 1 ? "it" : "them")
                            + " on " + m.Groups["y"].Value;
                    }
                }
                if (kind == "ovr")
                {
                    var m = System.Text.RegularExpressions.Regex.Match(t,
                        @"^(?<item>.+?) — (?<n>\d+) \S+ (carry|carries) (?<o>.+?) typed on the object");
                    if (m.Success)
                    {
                        int n = Int(m.Groups["n"].Value);
                        return n + " " + m.Groups["item"].Value + (n == 1 ? " carries " : " carry ")
                            + m.Groups["o"].Value + " typed on the object; the layer standard is ByLayer";
                    }
                }
                if (kind == "scale")
                {
                    var m = System.Text.RegularExpressions.Regex.Match(t,
                        @"^(?<item>.+?) — (?<n>\d+) \S+ (is|are) (?<o>.+?); a plan symbol is scaled evenly");
                    if (m.Success)
                    {
                        int n = Int(m.Groups["n"].Value);
                        return n + " " + m.Groups["item"].Value + (n == 1 ? " is " : " are ")
                            + m.Groups["o"].Value + "; a plan symbol is scaled evenly";
                    }
                }
                if (kind == "border")
                {
                    // Only the item and the count are read; the rest of the text is ignored.
                    var m = System.Text.RegularExpressions.Regex.Match(t,
                        @"^(?<item>.+?) — Border Out of Date: (?<n>\d+) ");
                    if (m.Success)
                    {
                        int n = Int(m.Groups["n"].Value);
                        return "The outline of " + n + " " + m.Groups["item"].Value
                            + (n == 1 ? " area" : " areas") + " moved since the border was laid";
                    }
                }
                if (kind == "lay")
                {
                    var m = System.Text.RegularExpressions.Regex.Match(t,
                        @"^(?<item>.+?) — Laid Pattern Out of Date: (?<n>\d+) \S+ — (?<why>.+?)\.?$");
                    if (m.Success)
                    {
                        int n = Int(m.Groups["n"].Value);
                        return n + " " + m.Groups["item"].Value + (n == 1 ? " area changed" : " areas changed")
                            + " since " + (n == 1 ? "it was" : "they were") + " laid: " + m.Groups["why"].Value;
                    }
                }
            }

            if (fam == "code" && kind == "code")
            {
                // Example: "Bench — 2 tags still read B1 · B3; the schedule code is B2." becomes
                // "2 tags still read B1, B3 on Bench; the schedule says B2".
                var m = System.Text.RegularExpressions.Regex.Match(t,
                    @"^(?<item>.+?) — (?<rest>\d+ tags? still reads? .+?); the schedule code is (?<c>.+?)\.?$");
                if (m.Success)
                    return m.Groups["rest"].Value.Replace(" · ", ", ") + " on "
                        + m.Groups["item"].Value + "; the schedule says " + m.Groups["c"].Value;
            }

            if (fam == Gap && kind != "miss")
            {
                var m = System.Text.RegularExpressions.Regex.Match(t,
                    @"^(?<item>.+?) — this project never decided a (?<slot>.+?), but (?<n>\d+) (?<u>\S+) in .+? already wear (?<st>.+?)\.?$");
                if (m.Success)
                    return "The project has no " + m.Groups["slot"].Value + " for "
                        + m.Groups["item"].Value + "; " + m.Groups["n"].Value + " " + m.Groups["u"].Value
                        + " already wear " + m.Groups["st"].Value;
            }

            // Uses the Subject as the item's name, or "This item" when it has none.
            if (kind == "notlisted")
                return (p.Subject ?? "This item") + " is placed, but it is not on the project's list";

            if (p.Producer == "count" && key.StartsWith("inarray:", System.StringComparison.Ordinal))
            {
                // Strips the trailing phrase from What to leave the item; an empty remainder falls
                // through to the checks below.
                string item = System.Text.RegularExpressions.Regex.Replace(
                    (p.What ?? ""), @" inside an array — not counted$", "");
                if (item.Length > 0) return item + " sit inside an array, so the schedule does not count them";
            }
            if (p.Producer == "count" && key.StartsWith("inblock:", System.StringComparison.Ordinal))
            {
                string item = System.Text.RegularExpressions.Regex.Replace(
                    (p.What ?? ""), @" — not counted$", "");
                if (item.Length > 0) return item + ", so the schedule does not count them";
            }
            if (key.StartsWith("badhatch", System.StringComparison.Ordinal) || kind == "badhatch")
            {
                // Subject and What are joined so the count may sit in either; concatenating a null
                // gives empty text here.
                var m = System.Text.RegularExpressions.Regex.Match(p.Subject + " " + p.What, @"(?<n>\d+) bad hatch");
                if (m.Success)
                {
                    int n = Int(m.Groups["n"].Value);
                    return n + (n == 1
                        ? " hatch cannot measure its own area; its m² is estimated"
                        : " hatches cannot measure their own area; their m² is estimated");
                }
            }

            if (fam == Untagged)
            {
                // Two What forms are read. Example: "5 placed have no tag · 3 items" becomes "5
                // placed things in 3 items have no tag".
                var m = System.Text.RegularExpressions.Regex.Match(p.What ?? "",
                    @"^(?<n>\d+) placed (has|have) no tag · (?<k>\d+) items$");
                if (m.Success)
                {
                    int n = Int(m.Groups["n"].Value);
                    return n + (n == 1 ? " placed thing" : " placed things") + " in " + m.Groups["k"].Value
                        + " items " + (n == 1 ? "has" : "have") + " no tag";
                }
                m = System.Text.RegularExpressions.Regex.Match(p.What ?? "",
                    @"^(?<n>\d+) of (?<m>\d+) placed (has|have) no tag$");
                if (m.Success)
                {
                    int n = Int(m.Groups["n"].Value);
                    return n + " of " + m.Groups["m"].Value + " " + (p.Subject ?? "placed")
                        + " " + (n == 1 ? "has" : "have") + " no tag";
                }
            }
            // Spacing and leader wording applies only to grouped problems with Parts, or to
            // problems whose Subject is one of the fixed Labels; others are left to Plain.
            if ((kind == "tagtouch" || kind == "tagclose" || kind == "tagleaders")
                && (p.Parts != null || In(Labels, p.Subject)))
            {
                string w = p.What ?? "";
                if (kind == "tagtouch")
                {
                    var m = System.Text.RegularExpressions.Regex.Match(w, @"(?<m>\d+) pairs?");
                    if (m.Success) { int n = Int(m.Groups["m"].Value); return n + (n == 1 ? " pair of tags touch" : " pairs of tags touch"); }
                }
                if (kind == "tagclose")
                {
                    var m = System.Text.RegularExpressions.Regex.Match(w, @"^(?<n>\d+) tags? too close");
                    if (m.Success)
                    {
                        int n = Int(m.Groups["n"].Value);
                        // Example: What "4 tags too close · 1 with no clear spot" gives "4 tags
                        // sit closer than your Gap Between Tags; 1 had no clear spot". Without the
                        // second part the empty match adds nothing.
                        return n + (n == 1 ? " tag sits" : " tags sit") + " closer than your Gap Between Tags"
                            + System.Text.RegularExpressions.Regex.Match(w, @" · \d+ with no clear spot").Value
                                .Replace(" · ", "; ").Replace("with no clear spot", "had no clear spot");
                    }
                }
                if (kind == "tagleaders")
                {
                    var m = System.Text.RegularExpressions.Regex.Match(w, @"^(?<n>\d+) leaders?");
                    if (m.Success) { int n = Int(m.Groups["n"].Value); return n + (n == 1 ? " leader is" : " leaders are") + " longer than your Leader Length"; }
                }
            }

            if (p.Producer == StdLayers && key.StartsWith("layers:plot", System.StringComparison.Ordinal))
            {
                // Reads the office's style name after "the office's is", stopping at a full stop
                // or space unless ".ctb" follows. A single layout line is reworded and several are
                // counted; no lines falls through.
                string office = System.Text.RegularExpressions.Regex.Match(t,
                    @"the office's is (?<c>[^.\s]+(\.ctb)?)").Groups["c"].Value;
                if (p.Lines != null && p.Lines.Count == 1 && !string.IsNullOrEmpty(p.Lines[0].Text))
                    return p.Lines[0].Text.Replace(" plots with ", " prints with ")
                        + (office.Length > 0 ? "; the office prints with " + office : "");
                int n = p.Lines == null ? 0 : p.Lines.Count;
                if (n > 1) return n + " layouts print otherwise than the office"
                    + (office.Length > 0 ? " (" + office + ")" : "");
            }

            if (p.Producer == StdLayers && key.StartsWith("layers:read", System.StringComparison.Ordinal))
            {
                var m = System.Text.RegularExpressions.Regex.Match(p.What ?? "",
                    @"^(?<n>\d+) things? do(es)? not read at (?<s>1:\S+)$");
                if (m.Success)
                {
                    int n = Int(m.Groups["n"].Value);
                    return n + (n == 1 ? " thing is" : " things are") + " too thin or too small to read at "
                        + m.Groups["s"].Value;
                }
            }

            if (fam == Tables)
            {
                // Only out-of-date table problems are reworded: one line names its table, several
                // are counted, and none falls through.
                if ((p.Subject ?? "").StartsWith("Out-of-Date Tables", System.StringComparison.Ordinal))
                {
                    int n = p.Lines == null ? 0 : p.Lines.Count;
                    if (n == 1 && !string.IsNullOrEmpty(p.Lines[0].Text))
                        return p.Lines[0].Text + " no longer matches the schedule";
                    if (n > 1) return n + " placed tables no longer match the schedule";
                }
            }

            if (p.Producer == "buildups")
            {
                // Subject and What are searched together for the variant and area counts.
                var m = System.Text.RegularExpressions.Regex.Match(p.Subject + " " + p.What,
                    @"Placed With No Build-Up · (?<v>\d+) variants? · (?<a>\d+) areas?");
                if (m.Success) return m.Groups["a"].Value + " areas of " + m.Groups["v"].Value + " variants have no build-up";
            }
            if (p.Producer == "watcher")
            {
                // Example: "L-101.dwg changed 14:05 — 2 blocks moved" becomes "L-101 changed at
                // 14:05 outside the suite: 2 blocks moved".
                var m = System.Text.RegularExpressions.Regex.Match(t, @"^(?<f>.+?) changed (?<t>\d\d:\d\d) — (?<s>.+)$");
                if (m.Success)
                    return Sheet(m.Groups["f"].Value) + " changed at " + m.Groups["t"].Value
                        + " outside the suite: " + m.Groups["s"].Value;
            }
            if (p.Producer == "faults")
            {
                var m = System.Text.RegularExpressions.Regex.Match(t, @"(?<n>\d+) things? went wrong");
                if (m.Success) { int n = Int(m.Groups["n"].Value); return "The suite caught " + n + (n == 1 ? " fault" : " faults") + " this session"; }
            }
            if (fam == "setup" && kind == "vrule" && !string.IsNullOrEmpty(p.Subject))
                return p.Subject + " breaks its variant rule: " + Low(p.What ?? "");
            if (key.StartsWith(CarParkHead, System.StringComparison.Ordinal)
                && !string.IsNullOrEmpty(p.Subject) && !string.IsNullOrEmpty(p.What))
            {
                // The park name is the Subject before " · ", and the rest goes in brackets.
                // Example: Subject "North · 40 bays" with What "The ramp is too steep" gives "Car
                // park North (40 bays): the ramp is too steep".
                string rule = p.Subject;
                int sep = rule.IndexOf(" · ", System.StringComparison.Ordinal);
                string name = sep > 0 ? rule.Substring(0, sep) : rule;
                string detail = sep > 0 ? rule.Substring(sep + 3) : "";
                return "Car park " + name + (detail.Length > 0 ? " (" + detail + ")" : "") + ": " + Low(p.What);
            }
            return null;
        }

        /// <summary>
        /// Asks TextFor for the first drawing matching the path; any exception, or no match, gives
        /// null so Said uses Text.
        /// </summary>
        private static string SafeTextFor(Problem p, string path)
        {
            try
            {
                if (p.Drawings == null) return null;
                foreach (var d in p.Drawings)
                    if (d != null && SamePath(d.Path, path)) return p.TextFor(d.Path, d.Count);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// When Subject and What are both empty, Text is split at its first " — ". File names are
        /// then stripped from both parts, and a subject that merely repeats a label is dropped.
        /// When the head already starts with the subject, only the head is used. Example: Subject
        /// "Bench", What "3 have no tag" gives "Bench: 3 have no tag".
        /// </summary>
        public static string Plain(Problem p, string path)
        {
            if (p == null) return "";

            string subject = (p.Subject ?? "").Trim();
            string head = (p.What ?? "").Trim();
            if (subject.Length == 0 && head.Length == 0)
            {
                string whole = (p.Text ?? "").Trim();
                int sep = whole.IndexOf(" — ", System.StringComparison.Ordinal);
                // A dash found at or past 70 characters is taken as part of a long sentence, so
                // the whole text becomes the subject.
                if (sep > 0 && sep < 70)
                {
                    subject = whole.Substring(0, sep);
                    head = whole.Substring(sep + 3);
                }
                else
                {
                    subject = whole;
                }
            }

            subject = StripNames(subject, p);
            head = StripNames(head, p);

            if (RepeatsLabel(subject, p)) subject = "";

            if (subject.Length == 0) return Cap(head);
            if (head.Length == 0) return subject;

            if (head.StartsWith(subject, System.StringComparison.OrdinalIgnoreCase))
                return Cap(head);

            return subject + ": " + Low(head);
        }

        /// <summary>
        /// An empty subject counts as repeating. A trailing " · n" count is ignored, so "Missing
        /// Tags · 12" matches the label "Missing Tags". The family's word and the problem's file
        /// names, with or without extension, also count.
        /// </summary>
        public static bool RepeatsLabel(string subject, Problem p)
        {
            string s = (subject ?? "").Trim();
            if (s.Length == 0) return true;

            string stripped = System.Text.RegularExpressions.Regex.Replace(s, @"\s*·\s*\d+$", "");

            foreach (string label in Labels)
                if (string.Equals(stripped, label, System.StringComparison.OrdinalIgnoreCase))
                    return true;

            if (p != null)
            {
                if (string.Equals(stripped, DeltaFamily.Word(p.Family), System.StringComparison.OrdinalIgnoreCase))
                    return true;
                foreach (var path in PathsOf(p))
                {
                    string file = FileName(path);
                    string noext = NoExt(path);
                    if (string.Equals(stripped, file, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(stripped, noext, System.StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes each drawing's file name (with " in " or brackets), bracketed notes naming a
        /// .dwg or the last save, and the last-save sentence. It also cuts everything after ". Fix
        /// " or ". Open &amp; Fix ". Example: "3 trees moved in A.dwg. Fix them now" becomes "3
        /// trees moved".
        /// </summary>
        private static string StripNames(string s, Problem p)
        {
            if (string.IsNullOrEmpty(s)) return "";

            foreach (var path in PathsOf(p))
            {
                string file = FileName(path);
                if (file.Length == 0) continue;
                s = s.Replace(" in " + file, "").Replace("(" + file + ")", "").Replace(file, "");
            }

            s = System.Text.RegularExpressions.Regex.Replace(s,
                @"\s*\((read from the file's last save|[^)]*\.dwg[^)]*)\)", "");
            s = System.Text.RegularExpressions.Regex.Replace(s,
                @"\s+Read from the file's last save\.?", "");

            int cut = s.IndexOf(". Fix ", System.StringComparison.Ordinal);
            if (cut < 0) cut = s.IndexOf(". Open & Fix ", System.StringComparison.Ordinal);
            if (cut > 0) s = s.Substring(0, cut + 1);

            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s{2,}", " ").Trim();
            return s.TrimEnd('.').Trim();
        }

        /// <summary>
        /// Collapses runs of spaces, drops one trailing full stop and capitalises the first letter.
        /// </summary>
        private static string Finish(string s)
        {
            s = System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s{2,}", " ").Trim();
            if (s.EndsWith(".", System.StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            return Cap(s);
        }

        /// <summary>
        /// Leaves empty text, text already holding a quote mark, and " · " lists unquoted.
        /// </summary>
        private static string Quote(string s)
        {
            s = (s ?? "").Trim();
            return s.Length == 0 || s.IndexOf('"') >= 0 || s.IndexOf(" · ", System.StringComparison.Ordinal) >= 0
                ? s : "\"" + s + "\"";
        }

        /// <summary>
        /// Picks a short sheet label by three rules. A name led by a digit, with up to six letters
        /// or digits before "-", "_" or a space, gives that prefix ("101-Planting Plan" gives
        /// "101"). A name longer than five characters of letters then one to three digits gives its
        /// first letter, upper-cased, plus the digits ("Planting12" gives "P12"). Otherwise the
        /// whole name is used if it is five characters or fewer, else its first three ("General
        /// Arrangement" gives "Gen").
        /// </summary>
        public static string Sheet(string path)
        {
            string noext = NoExt(path);

            int at = 0;
            while (at < noext.Length && char.IsLetterOrDigit(noext[at])) at++;
            if (at > 0 && at < noext.Length && at <= 6
                && char.IsDigit(noext[0]) && (noext[at] == '-' || noext[at] == '_' || noext[at] == ' '))
                return noext.Substring(0, at);

            var m = System.Text.RegularExpressions.Regex.Match(noext, @"^(?<w>[A-Za-z]+)(?<n>\d{1,3})$");
            if (m.Success && noext.Length > 5)
                return char.ToUpperInvariant(m.Groups["w"].Value[0]) + m.Groups["n"].Value;

            return noext.Length <= 5 ? noext : noext.Substring(0, 3);
        }

        /// <summary>
        /// Drops the sheet label and its separator from the name, so "101-Planting Plan.dwg" gives
        /// "Planting Plan"; a name with no separated label comes back whole.
        /// </summary>
        public static string SheetName(string path)
        {
            string noext = NoExt(path);
            string number = Sheet(path);
            if (noext.StartsWith(number, System.StringComparison.Ordinal)
                && noext.Length > number.Length + 1
                && (noext[number.Length] == '-' || noext[number.Length] == '_' || noext[number.Length] == ' '))
                return noext.Substring(number.Length + 1).Trim();
            return noext;
        }

        /// <summary>
        /// Empty for a null or empty path; if the path helper throws, the raw path is returned.
        /// </summary>
        public static string FileName(string path)
        {
            try { return string.IsNullOrEmpty(path) ? "" : System.IO.Path.GetFileName(path); }
            catch { return path ?? ""; }
        }

        /// <summary>
        /// Same fallbacks as FileName, but without the extension.
        /// </summary>
        public static string NoExt(string path)
        {
            try { return string.IsNullOrEmpty(path) ? "" : System.IO.Path.GetFileNameWithoutExtension(path); }
            catch { return path ?? ""; }
        }

        public static string Cap(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Lower-cases the first letter only when the first word is a common sentence opener, so
        /// names such as "Bench" keep their capital; strings shorter than two characters come back
        /// unchanged.
        /// </summary>
        public static string Low(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 2) return s ?? "";
            int sp = s.IndexOf(' ');
            string first = sp < 0 ? s : s.Substring(0, sp);
            foreach (string keep in new[] { "The", "A", "An", "Its", "It", "No", "Not", "Only", "Every", "One",
                "Some", "This", "These", "Those", "Nothing" })
                if (first == keep) return char.ToLowerInvariant(s[0]) + s.Substring(1);
            return s;
        }

        /// <summary>
        /// Text that does not parse, including numbers that overflow, gives 0.
        /// </summary>
        private static int Int(string s)
        {
            int n; int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n); return n;
        }

        /// <summary>
        /// Case-insensitive membership test; a null list or value gives false.
        /// </summary>
        private static bool In(string[] list, string s)
        {
            if (list == null || s == null) return false;
            foreach (string x in list)
                if (string.Equals(x, s, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Subjects that only name a section. Plain drops them as subjects, and Said accepts tag
        /// spacing rows whose Subject is one of them.
        /// </summary>
        private static readonly string[] Labels = new[]
        {
            "Missing Tags", "Touching Tags", "Tags Too Close", "Leader Too Long",
            "Inside an Array", "Inside block definitions", "Drawings", "Sheets",
            "Tag quantities", "Coordinate Tags", "Drawing unit", "Project unit",
            "Plot scale", "Auto-backup", "The suite", "Units",
            "Drawn Wrong", "Drawn Differently",
            "Could Not Read", "Nothing Decided Yet", "Tag Out of Date",
            "Schedule Codes Out of Date", "Tables", "Out-of-Date Tables",
            "Project Setup", "Paperwork", "Suite Fault", "Changed Outside", "Group Lines"
        };

        /// <summary>
        /// An explicit Family always wins. Otherwise "carpark" exactly gives "carparks"; a
        /// lower-cased producer containing sheet, issue, rfi, boq or paper gives the paper family;
        /// suite or fault gives Suite; watch or outside gives Outside; anything else, and a null
        /// problem, gives "setup". The checks run in that order, so a producer matching several
        /// takes the first.
        /// </summary>
        public static string FamilyOf(Problem p)
        {
            if (p == null) return "setup";
            if (!string.IsNullOrEmpty(p.Family)) return p.Family;
            if (p.Producer == "carpark") return "carparks";
            string pr = (p.Producer ?? "").ToLowerInvariant();
            if (pr.Contains("sheet") || pr.Contains("issue") || pr.Contains("rfi") || pr.Contains("boq")
                || pr.Contains(PaperProducer))
                return PaperProducer;
            if (pr.Contains(Suite) || pr.Contains("fault")) return Suite;
            if (pr.Contains("watch") || pr.Contains(Outside)) return Outside;
            return "setup";
        }

        /// <summary>
        /// The name is the Subject before " · ". When that is empty it is read from a Text starting
        /// "Car Park &lt;name&gt;:", and failing both it is empty.
        /// </summary>
        private static string ParkName(Problem p)
        {
            string s = (p.Subject ?? "").Trim();
            int cut = s.IndexOf(" · ", System.StringComparison.Ordinal);
            if (cut > 0) s = s.Substring(0, cut);
            if (s.Length == 0)
            {
                var m = System.Text.RegularExpressions.Regex.Match(p.Text ?? "", @"^Car Park (?<n>[^:]+):");
                s = m.Success ? m.Groups["n"].Value : "";
            }
            return s.Trim();
        }

        /// <summary>
        /// Paths from the drawing list come first, then any from AllPaths. Each is kept once,
        /// compared with SamePath, and empty ones are skipped.
        /// </summary>
        public static System.Collections.Generic.List<string> PathsOf(Problem p)
        {
            var paths = new System.Collections.Generic.List<string>();
            if (p == null) return paths;

            if (p.Drawings != null)
                foreach (var d in p.Drawings)
                    if (d != null && !string.IsNullOrEmpty(d.Path) && !HasPath(paths, d.Path))
                        paths.Add(d.Path);

            foreach (var raw in p.AllPaths())
                if (!string.IsNullOrEmpty(raw) && !HasPath(paths, raw))
                    paths.Add(raw);

            return paths;
        }

        private static int PathCount(Problem p) { return PathsOf(p).Count; }

        /// <summary>
        /// Compares resolved full paths ignoring case; an empty path never matches, not even
        /// another empty one.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(Full(a), Full(b), System.StringComparison.OrdinalIgnoreCase);
        }

        private static string Full(string p)
        {
            // A path the helper rejects is compared as written.
            try { return System.IO.Path.GetFullPath(p); } catch { return p ?? ""; }
        }

        /// <summary>
        /// A linear scan that resolves both paths on every comparison; a null list contains
        /// nothing.
        /// </summary>
        public static bool HasPath(System.Collections.Generic.List<string> l, string path)
        {
            if (l == null) return false;
            foreach (var x in l) if (SamePath(x, path)) return true;
            return false;
        }
    }
}
