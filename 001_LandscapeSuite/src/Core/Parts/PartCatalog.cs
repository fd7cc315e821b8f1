/*
 * Builds, once, the list of street-furniture shelves that the rest of the program reads. Each
 * shelf holds its match words and its slots, each slot holds its dimensions and the kinds it may
 * be drawn with. The first read of All runs Build, which assembles every shelf through the small
 * factories N, C, A, K, None, S, Ns, Fixings and FixNums, and the result is kept in _all. Find
 * picks a shelf by id and ForCategory picks one from words in a category name. KindsOf joins a
 * slot's shipped kinds to the kinds DrawnParts supplies, and KindsShipped counts the shipped ones.
 */
using LandscapeSuite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Parts {
    /// <summary>
    /// The furniture shelves: each shelf's slots, the kinds a slot may be drawn with,
    /// and the dimensions each slot is built from.
    /// </summary>
    public static class PartCatalog {

        // ----------------- the dimensions --------------------------------------
        private static List<PartShelf> _all;

        /// <summary>
        /// N builds a plain dimension. Min and Max are 0 when left out, and nothing here checks
        /// Default against them, so each call must keep its default inside its own range, as
        /// N("LF", "Lift", 0, 0, 300) does at the bottom of its range.
        /// </summary>
        private static PartNum N(string k, string label, double d, double min = 0, double max = 0) {
            return new PartNum { Key = k, Label = label, Default = d, Min = min, Max = max };
        }
        /// <summary>
        /// C is N with Count set, used where the value is a number of things: slats (3, from 1 to
        /// 12), bin streams (1, from 1 to 3) and grille rings (3, from 0 to 10). Its default and
        /// bounds are still doubles like any other dimension.
        /// </summary>
        private static PartNum C(string k, string label, double d, double min = 0, double max = 0) {
            return new PartNum { Key = k, Label = label, Default = d, Count = true, Min = min, Max = max };
        }
        /// <summary>
        /// A is N with Angle set. It is used only once here, for the seat back's recline, with
        /// default 12 within 0 to 30.
        /// </summary>
        private static PartNum A(string k, string label, double d, double min = 0, double max = 0) {
            return new PartNum { Key = k, Label = label, Default = d, Angle = true, Min = min, Max = max };
        }

        // over: "T=40;PD=4" sets this kind's own default for each key named
        private static PartKind K(string id, string name, PartForm f, string mat = "", PartRole? role = null, string over = null) {
            // K builds the kind, then applies the override string pair by pair. Trace
            // "FW=100;FD=150": splitting on ';' gives "FW=100" and "FD=150". Each splits on '='
            // into exactly two parts and both values parse, so Over gets FW → 100 and FD → 150. A
            // pair without exactly one '=', or whose value won't parse, is skipped with no error,
            // so "T40" simply leaves Over without T. Keys are not checked against the slot's
            // dimensions: the bin post kind "rootpost" sets PH, which only the bin body slot
            // declares.
            PartKind kind = new PartKind { Id = id, Name = name, Form = f, Mat = mat, Role = role };
            if (!String.IsNullOrEmpty(over))
                foreach (string pair in over.Split(';')) {
                    string[] kv = pair.Split('=');
                    double d;
                    // The invariant culture makes "T=6" or "0.5" read the same whatever the
                    // machine's locale. NumberStyles.Float allows a sign, a decimal point, an
                    // exponent and surrounding white space in the value, while the key is trimmed
                    // separately below. A repeated key is simply assigned again.
                    if (kv.Length == 2 && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d))
                        kind.Over[kv[0].Trim()] = d;
                }
            return kind;
        }
        private static PartKind None(string name = "None") {
            // None gives a kind with Id "none", Form None, no material and no overrides; only the
            // display name varies, as in "None (One Piece)" on the planter corner. Most slots that
            // offer one put it first in their kind list.
            return new PartKind { Id = "none", Name = name, Form = PartForm.None };
        }
        private static PartSlot S(string id, string name, PartRole role, string z, string y,
                string layer, string source, PartNum[] nums, params PartKind[] kinds) {
            // S prefixes the layer, so "SEAT" becomes "L-FURN-SEAT". A null nums becomes an empty
            // list. Both arrays are copied into new lists, so later changes to a slot's Nums or
            // Kinds never reach the arrays passed in. Z and Y are stored exactly as written: each
            // is two expressions joined by "..", built from the slot's own keys and from names
            // such as H and D that this class never declares.
            return new PartSlot { Id = id, Name = name, Role = role, Z = z, Y = y,
                Layer = "L-FURN-" + layer, Source = source,
                Nums = new List<PartNum>(nums ?? new PartNum[0]), Kinds = new List<PartKind>(kinds) };
        }
        /// <summary>
        /// Ns returns its params array unchanged. It lets the dimensions be written inline as one
        /// array ahead of S's params list of kinds, since a method may have only one params list;
        /// Ns() is the empty case.
        /// </summary>
        private static PartNum[] Ns(params PartNum[] n) {
            return n;
        }

        // the fixings a shelf may offer; the caller names which of them it uses
        private static PartKind[] Fixings(bool wall = true, bool inGround = true) {
            // Each call builds fresh PartKind objects, so no two shelves share a fixing instance,
            // and an override put on one never shows on another. The order is bolted, root,
            // in-ground when inGround, free-standing, then wall when wall. Fixings(true) gives
            // five kinds; the table's Fixings(true, false) gives four, with no in-ground kind.
            List<PartKind> fix = new List<PartKind> {
                K("bolted", "Surface Bolted", PartForm.Bolt, "metal"),
                K("root", "Root Fixed", PartForm.Root, "concrete")
            };
            if (inGround)
                fix.Add(K("inground", "In-Ground", PartForm.Strip, "concrete"));
            fix.Add(K("free", "Free-Standing", PartForm.None));
            if (wall)
                fix.Add(K("wall", "Wall Fixed", PartForm.None));
            return fix.ToArray();
        }
        private static PartNum[] FixNums() {
            // FixNums gives Root 450 and Footing 400, each ranging 0 to 1500, as a fresh array
            // each call. The seating and shelter shelves use it. The table, bin and others declare
            // their own R and F with other defaults, e.g. table 300 and 300, bin 450 and 600.
            return Ns(N("R", "Root", 450, 0, 1500), N("F", "Footing", 400, 0, 1500));
        }

        // ----------------- every shelf -----------------------------------------
        public static List<PartShelf> All {
            // Build runs on the first read and its list is kept in _all. Every later read,
            // including those made by Find, ForCategory and KindsShipped, returns that same list
            // object, so a change any caller makes to it is seen by all the others. Nothing in
            // this class resets _all.
            get { return _all ?? (_all = Build()); }
        }

        public static PartShelf Find(string id) {
            // Ids are compared ignoring case, so "SEAT" finds Seating. A null id becomes "", and
            // since every built shelf has a non-empty Id, that returns null, as an unknown id
            // does. The built shelf Ids are all different, so at most one shelf can match.
            return All.FirstOrDefault(s => String.Equals(s.Id, id ?? "", StringComparison.OrdinalIgnoreCase));
        }

        public static PartShelf ForCategory(string categoryName) {
            // the word in the name of the category, not the other way round
            string c = (categoryName ?? "").ToLowerInvariant();
            // An empty or null name returns here, before All is read, so it never triggers Build.
            if (c.Length == 0)
                return null;
            // The shelves are tried in build order and the first word contained in the name wins,
            // unless a later word also contained in the name is longer and contains that word.
            // A name holding otherwise unrelated words from two shelves goes to the earlier shelf.
            // For example, "Seat Wall" goes to the wall shelf's "seat wall" rather than to "seat"
            // on Seating. Reordering Build or the Words arrays changes which shelf a category
            // resolves to.
            PartShelf hit = null;
            // hw is the word behind the current hit. A later word replaces it only if that word is
            // strictly longer and contains hw, so an equally long or unrelated later word never
            // takes over. Trace "Litter Bin Store": Bins matches "bin" first. "litter" is longer
            // but doesn't contain "bin", so it is passed over. The shelter shelf's "bin store" is
            // longer and contains "bin", so the name resolves to Shade and Shelters.
            string hw = null;
            // Trace "Stepping Stones": the wall shelf's "step" gives the first hit. The boulder
            // shelf's later "stepping" is longer and contains "step", so it wins. Trace "Bike
            // Shelter": "bike" hits on Cycle Parking, and the later "shelter" doesn't contain
            // "bike", so the name stays there.
            foreach (PartShelf s in All)
                foreach (string w in s.Words)
                    if (c.Contains(w) && (hw == null || (w.Length > hw.Length && w.Contains(hw)))) {
                        // Both the shelf and its winning word are recorded together, so the next
                        // comparison is always against the word that chose the current shelf.
                        hit = s;
                        hw = w;
                    }
            // Null comes back when no Word of any shelf occurs in the name.
            return hit;
        }

        private static List<PartShelf> Build() {
            // Shelves go into this list in the order below, which is the order All returns and
            // ForCategory tries. Each shelf gets all its slots before it is added. The first eight
            // built set FirstEight; the rest leave it unset.
            List<PartShelf> all = new List<PartShelf>();

            // Seating (Woodscape, BS 8300-1, Inclusive Mobility)
            PartShelf seat = new PartShelf {
                Id = "seat",
                Name = "Seating",
                FirstEight = true,
                Source = "Woodscape · BS 8300-1 · Inclusive Mobility",
                Kinds = "Bench · Chair · Stool · Lounger · Perch · Multi-Level",
                Words = new[] { "seat", "bench", "chair", "stool", "lounger", "perch" },
                YouAdd = "a back, arm or support you draw once (Draw a Part, SF39)"
            };
            // The slot's own T is 45. The solid kinds override it through K: concrete to 120,
            // stone to 80, metal sheet to 6. The slat kinds carry no override. The two "across"
            // kinds carry their own Spaced role while the slot's role is None. Z spans SH-T to SH.
            // Y runs from 0 to D-BD, with BD declared here at 60 and again, separately, on the
            // back slot.
            seat.Slots.Add(S("seat", "Seat", PartRole.None, "SH-T..SH", "0..D-BD", "SEAT",
                "slats 95 × 45, gap aimed at 8 (Woodscape)",
                Ns(N("W", "Slat Width", 95, 20, 400), N("T", "Thickness", 45, 10, 300),
                    N("G", "Gap", 8, 0, 50), N("P", "Longest Piece", 2400, 300, 6000),
                    N("BD", "Back Depth", 60, 0, 400)),
                K("slats", "Timber Slats", PartForm.SlatsAlong, "timber"),
                K("plastic", "Recycled Plastic Slats", PartForm.SlatsAlong, "plastic"),
                K("across", "Timber Slats Across", PartForm.SlatsAcross, "timber", PartRole.Spaced),
                K("plasticacross", "Recycled Plastic Slats Across", PartForm.SlatsAcross, "plastic", PartRole.Spaced),
                K("concrete", "Solid Concrete", PartForm.Solid, "concrete", null, "T=120"),
                K("stone", "Stone Slab", PartForm.Solid, "stone", null, "T=80"),
                K("sheet", "Metal Sheet", PartForm.Sheet, "metal", null, "T=6")));
            // S, O and A are the longest span, the overhang and the member size; the 1600 span
            // default is the figure the source note gives for a third frame. Frames, legs and
            // bracket leave Role null. The spine brings Follow and the plinth brings Fill. "own"
            // has Form None and an empty material.
            seat.Slots.Add(S("sup", "Support", PartRole.Spaced, "0..SH-T", "30..D-30", "SUPPORT",
                "a third frame past a 1600 span",
                Ns(N("S", "Longest Span", 1600, 300, 6000), N("O", "Overhang", 150, 0, 1000),
                    N("A", "Member", 60, 10, 300)),
                K("frames", "Frames", PartForm.Frame, "metal"),
                K("legs", "Three Legs", PartForm.Legs, "metal"),
                K("spine", "Cantilever Spine", PartForm.Spine, "metal", PartRole.Follow),
                K("plinth", "Plinth", PartForm.Solid, "concrete", PartRole.Fill),
                K("bracket", "Wall Bracket", PartForm.Bracket, "metal"),
                K("own", "Its Own Block", PartForm.None, "")));
            // The back is the one slot built with A: recline 12, from 0 to 30. The slat count N
            // defaults to 3 and the "high" kind overrides it to 5. BD is declared here with range
            // 10 to 300, while the seat slot's BD ranges 0 to 400; each slot keeps its own bounds
            // although both defaults are 60.
            seat.Slots.Add(S("back", "Back", PartRole.None, "SH..H", "D-BD..D", "BACK",
                "5°–20° from upright; 300 or more high",
                Ns(A("R", "Recline", 12, 0, 30), C("N", "Slats", 3, 1, 12),
                    N("BD", "Depth", 60, 10, 300)),
                None("None"), K("slats", "Slats", PartForm.Back, "timber"),
                K("panel", "Panel", PartForm.Back, "metal"),
                K("high", "High Back", PartForm.Back, "timber", null, "N=5")));
            // The two arm kinds share Form Arm and material. Beyond Id and name, they differ only
            // in role: "ends" repeats the slot's End and "middle" brings Spaced. Z runs from SH to
            // SH+AH, so with AH at 200 the arms sit from SH to SH+200.
            seat.Slots.Add(S("arms", "Arms", PartRole.End, "SH..SH+AH", "0..D", "ARMS",
                "200 above the seat (BS 8300-1)",
                Ns(N("AH", "Height Above the Seat", 200, 100, 400), N("A", "Member", 40, 10, 200)),
                None("None"), K("ends", "At the Ends", PartForm.Arm, "metal", PartRole.End),
                K("middle", "In the Middle", PartForm.Arm, "metal", PartRole.Spaced)));
            // Fixings(true) gives the five fixings in the order bolted, root, in-ground,
            // free-standing, wall, with FixNums' Root 450 and Footing 400. Z runs from -R to 0.
            seat.Slots.Add(S("fix", "Fixing", PartRole.Below, "-R..0", "0..D", "FOOTING",
                "the five fixings (SF16)", FixNums(), Fixings(true)));
            // the kind only describes the piece: it draws nothing of its own
            PartSlot kind = new PartSlot {
                Id = "kind", Name = "Kind", Role = PartRole.None, Descriptor = true, Layer = "",
                Source = "seat 470–480; perch 700; lounger 2100 × 770 (Extremis Sol+Luna)"
            };
            // This slot is built without S. Its Layer is "" with no "L-FURN-" prefix, Descriptor
            // is set, Nums is never assigned, and kinds are added straight to Kinds, which relies
            // on PartSlot creating that list itself. All six kinds have Form None and an empty
            // material.
            kind.Kinds.Add(K("bench", "Bench", PartForm.None, ""));
            kind.Kinds.Add(K("chair", "Chair", PartForm.None, ""));
            kind.Kinds.Add(K("stool", "Stool", PartForm.None, ""));
            kind.Kinds.Add(K("lounger", "Lounger", PartForm.None, ""));
            kind.Kinds.Add(K("perch", "Perch", PartForm.None, ""));
            kind.Kinds.Add(K("multi", "Multi-Level", PartForm.None, ""));
            // The descriptor slot goes in last, after the five slots built through S.
            seat.Slots.Add(kind);
            all.Add(seat);

            // Tables With Seats (Extremis, Larus, Falco, Escofet, ABA 1011)
            PartShelf table = new PartShelf {
                Id = "table",
                Name = "Tables With Seats",
                FirstEight = true,
                Source = "Extremis · Larus · Falco · Escofet · ABA 1011",
                Kinds = "Picnic Set · Table and Benches · Table and Stools · Bar Table · Wall Counter",
                Words = new[] { "table", "picnic" },
                YouAdd = "a top outline you draw (a kidney table)"
            };
            // Stone overrides the top's T from 40 to 60 and metal sheet to 6. The slat and solid
            // timber kinds carry no override. Z spans TH-T to TH, a name this shelf never declares
            // among its Nums.
            table.Slots.Add(S("top", "Top", PartRole.Fill, "TH-T..TH", "0..D", "TOP",
                "top 740–760 high, 40 thick",
                Ns(N("T", "Thickness", 40, 10, 200)),
                K("slats", "Timber Slats", PartForm.SlatsAlong, "timber"),
                K("solid", "Solid Timber", PartForm.Solid, "timber"),
                K("stone", "Concrete or Stone", PartForm.Solid, "stone", null, "T=60"),
                K("sheet", "Metal Sheet", PartForm.Sheet, "metal", null, "T=6")));
            // Y is a band 350 either side of D/2, 700 wide. The span default of 3300 is the source
            // note's limit for two legs. The pedestal brings Fill in place of null. "cant" shares
            // Form Frame with the A-frame and differs from it only by Id and name.
            table.Slots.Add(S("frame", "Frame", PartRole.Spaced, "0..TH-T",
                "D/2-350..D/2+350", "SUPPORT",
                "a long table: 2 legs to 3300, 3 to 5500 (Extremis Marina)",
                Ns(N("S", "Longest Span", 3300, 500, 8000), N("O", "Overhang", 300, 0, 1500),
                    N("A", "Member", 60, 10, 300)),
                K("aframe", "A-Frame", PartForm.Frame, "metal"),
                K("legs", "Legs", PartForm.Legs, "metal"),
                K("pedestal", "Pedestal", PartForm.Post, "metal", PartRole.Fill),
                K("cant", "Cantilever", PartForm.Frame, "metal"),
                K("wall", "Wall Bracket", PartForm.Bracket, "metal")));
            // With B at 130 and SD at 300, Y "-B-SD..-B" runs from -430 to -130. Every seat kind
            // has Form Seat; they differ by Id, name and material, with chairs as the one metal
            // kind. ST, the stool diameter, is declared here but no kind overrides it.
            table.Slots.Add(S("seats", "Seats", PartRole.Sides, "SH-45..SH", "-B-SD..-B", "SEAT",
                "seat 450, its front 130 outside the top",
                Ns(N("SH", "Seat Height", 450, 250, 900), N("B", "Set Back", 130, 0, 400),
                    N("SD", "Seat Depth", 300, 150, 600), N("ST", "Stool Ø", 480, 250, 700)),
                K("attached", "Benches on the Frame", PartForm.Seat, "timber"),
                K("separate", "Separate Benches", PartForm.Seat, "timber"),
                K("stools", "Stools on Posts", PartForm.Seat, "timber"),
                K("chairs", "Chairs", PartForm.Seat, "metal"),
                K("round", "Seat All Round", PartForm.Seat, "timber")));
            // Y starts at the same -B-SD as the seats slot, -430 with those defaults, and runs 40
            // further. B and SD are not among this slot's own Nums; only BH is, so Z spans SH to
            // SH+360 by default.
            table.Slots.Add(S("back", "Backs", PartRole.Sides, "SH..SH+BH", "-B-SD..-B-SD+40",
                "BACK", "300–420 above the seat",
                Ns(N("BH", "Height Above the Seat", 360, 200, 600)),
                None("None"),
                K("with", "With Backs", PartForm.Back, "timber")));
            // Fixings(true, false) leaves out in-ground, giving four kinds. The slot declares its
            // own R and F of 300 rather than using FixNums.
            table.Slots.Add(S("fix", "Fixing", PartRole.Below, "-R..0", "0..D", "FOOTING",
                "root 300 into 300 × 300 × 450",
                Ns(N("R", "Root", 300, 0, 1500), N("F", "Footing", 300, 0, 1500)),
                Fixings(true, false)));
            all.Add(table);

            // Planters (Ausdrain, Escofet Band)
            PartShelf plant = new PartShelf {
                Id = "plant",
                Name = "Planters",
                FirstEight = true,
                Source = "Ausdrain · Escofet Band",
                Words = new[] { "planter" },
                YouAdd = "a shell profile you draw (a tapered pot)"
            };
            // The shell's T default of 60 suits precast. Corten overrides it to 8, boards to 28,
            // stone clad to 80 and GRC to 20. LF is 0 here, while the feet slot declares its own
            // LF with default 60.
            plant.Slots.Add(S("shell", "Shell", PartRole.None, "LF..H", "0..T", "SHELL",
                "precast 60 · corten 6–8 · boards 28 (Escofet Band 380 l: 2000 × 500 × 450)",
                Ns(N("T", "Wall Thickness", 60, 3, 400), N("LF", "Lift", 0, 0, 300)),
                K("precast", "Precast Concrete", PartForm.Solid, "concrete"),
                K("corten", "Corten Plate", PartForm.Sheet, "metal", null, "T=8"),
                K("boards", "Timber Boards on Posts", PartForm.Cladding, "timber", null, "T=28"),
                K("clad", "Stone Clad", PartForm.Solid, "stone", null, "T=80"),
                K("grc", "GRC", PartForm.Solid, "concrete", null, "T=20")));
            // RR, the corner radius, defaults to 0. The mitre and radius kinds have Form None and
            // an empty material, as None does, but keep their own Ids and names.
            plant.Slots.Add(S("corner", "Corner", PartRole.Corner, "LF..H", "0..A", "SHELL",
                "posts 90 × 90",
                Ns(N("A", "Post Size", 90, 20, 300), N("RR", "Radius", 0, 0, 3000)),
                None("None (One Piece)"), K("posts", "Corner Posts", PartForm.Post, "timber"),
                K("mitre", "Mitred Plate", PartForm.None, ""), K("radius", "Radius Piece", PartForm.None, "")));
            // With O at 20 and CW at 140, Y "-O..CW-O" runs from -20 to 120. The seat cap
            // overrides CW to 350, inside the 300 to 400 the source note gives for a seat edge;
            // the other cap kinds carry no override.
            plant.Slots.Add(S("cap", "Cap or Rim", PartRole.None, "H..H+CT", "-O..CW-O", "CAP",
                "cap 140 × 40, overhang 20; a seat cap 300–400 makes a seat edge",
                Ns(N("CW", "Width", 140, 20, 600), N("CT", "Thickness", 40, 10, 200),
                    N("O", "Overhang", 20, 0, 150), N("P", "Longest Piece", 2400, 300, 6000)),
                None("None"), K("timber", "Timber Cap", PartForm.Cap, "timber"),
                K("coping", "Stone Coping", PartForm.Cap, "stone"),
                K("seatcap", "Seat Cap", PartForm.Cap, "timber", null, "CW=350")));
            // The ground kind brings Below and overrides LF from 60 to 0, and the plinth brings
            // Follow. Pads carry no role of their own.
            plant.Slots.Add(S("feet", "Feet", PartRole.Spaced, "0..LF", "0..T", "FOOTING",
                "lifted 60 so it drains; in the ground: a strip 150 below",
                Ns(N("S", "Longest Span", 900, 200, 3000), N("O", "Overhang", 100, 0, 600),
                    N("A", "Pad Size", 100, 20, 400), N("LF", "Lift", 60, 0, 300)),
                K("pads", "Pads", PartForm.Pad, "plastic"),
                K("plinth", "Plinth", PartForm.Solid, "concrete", PartRole.Follow),
                K("ground", "In the Ground", PartForm.Strip, "concrete", PartRole.Below, "LF=0")));
            // Z runs from LF to H-50. The "soil" kind overrides DC from 50 to 0. The liner and
            // geotextile kinds share Form Liner and differ in material.
            plant.Slots.Add(S("inside", "Inside", PartRole.Fill, "LF..H-50", "T..D", "SOIL",
                "cell 50 under geotextile, soil ≥ 400 for shrubs (Ausdrain)",
                Ns(N("DC", "Drainage Depth", 50, 0, 300), N("SD", "Soil Depth", 400, 100, 1500)),
                K("cell", "Drainage Cell and Soil", PartForm.Fill, "soil"),
                K("gravel", "Gravel and Soil", PartForm.Fill, "gravel"),
                K("soil", "Soil to a Depth", PartForm.Fill, "soil", null, "DC=0"),
                K("liner", "Liner", PartForm.Liner, "plastic"),
                K("geo", "Geotextile", PartForm.Liner, "fabric")));
            // With SD at 400, Y "-SD..0" runs from -400 to 0, and Z spans SH-40 to SH, 410 to 450
            // by default. All three real kinds are SlatsAlong timber and differ only by Id and
            // name.
            plant.Slots.Add(S("bench", "Bench on an Edge", PartRole.None, "SH-40..SH", "-SD..0", "SEAT",
                "seat 450, 400 deep, brackets ≤ 900 (a nested piece, section 5)",
                Ns(N("SH", "Seat Height", 450, 250, 700), N("SD", "Depth", 400, 200, 600),
                    N("S", "Bracket Spacing", 900, 300, 2000)),
                None("None"), K("one", "One Side", PartForm.SlatsAlong, "timber"),
                K("two", "Two Sides", PartForm.SlatsAlong, "timber"),
                K("all", "All Round", PartForm.SlatsAlong, "timber")));
            all.Add(plant);

            // Seat Walls and Steps (SF11, pavingexpert, Revit sweep)
            PartShelf wall = new PartShelf {
                Id = "wall",
                Name = "Seat Walls and Steps",
                FirstEight = true,
                Source = "SF11 · pavingexpert · Revit sweep",
                Words = new[] { "seat wall", "wall", "step", "landscape element" },
                Thin = "Made to measure (SF11, waiting for the owner): a library size is drawn from its parts; a wall along your own path waits for SF11.",
                YouAdd = "a profile you draw: any section swept along any path (SF50)"
            };
            // CW is declared on core, topper, joint and footing, each with its own default of 450,
            // so changing one leaves the others as they are. The wall's Words include "landscape
            // element" as well as "seat wall".
            wall.Slots.Add(S("core", "Core", PartRole.Fill, "0..H", "0..CW", "CORE",
                "seat 450 high, 450 wide (the section is the profile)",
                Ns(N("CW", "Width", 450, 100, 2000)),
                K("insitu", "In-Situ Concrete", PartForm.Solid, "concrete"),
                K("block", "Blockwork", PartForm.Solid, "masonry"),
                K("ashlar", "Stone Ashlar", PartForm.Solid, "stone"),
                K("gabion", "Gabion", PartForm.Mesh, "stone")));
            // Render overrides FT from 30 to 15. Fair-faced has Form None and an empty material,
            // like a None kind but with its own Id. Y runs from -FT to 0.
            wall.Slots.Add(S("face", "Face", PartRole.None, "0..H", "-FT..0", "FACE",
                "cladding 30 in 600 lengths",
                Ns(N("FT", "Cladding Thickness", 30, 5, 150), N("M", "Module", 600, 100, 3000)),
                K("fair", "Fair-Faced", PartForm.None, ""),
                K("clad", "Stone Clad", PartForm.Cladding, "stone"),
                K("render", "Render", PartForm.Sheet, "render", null, "FT=15")));
            // With O at 25 and CW at 450, Y "-O..CW+O" runs from -25 to 475. Stone coping
            // overrides TT to 60 and precast to 75. The slat kind keeps no override.
            wall.Slots.Add(S("topper", "Topper", PartRole.None, "H..H+TT", "-O..CW+O", "TOPPER",
                "slats 90 × 40, overhang 25; pieces ≤ 2400, broken over a joint",
                Ns(N("W", "Slat Width", 90, 20, 400), N("TT", "Thickness", 40, 10, 200),
                    N("G", "Gap", 8, 0, 50), N("O", "Overhang", 25, 0, 200),
                    N("P", "Longest Piece", 2400, 300, 6000), N("CW", "Width", 450, 100, 2000)),
                None("None"), K("slats", "Timber Slats", PartForm.SlatsAlong, "timber"),
                K("stone", "Stone Coping", PartForm.Cap, "stone", null, "TT=60"),
                K("precast", "Precast Coping", PartForm.Cap, "concrete", null, "TT=75")));
            // JS defaults to 6000 within 500 to 30000. Both joint kinds are Form Line in sealant
            // and differ only by Id and name.
            wall.Slots.Add(S("joint", "Joints", PartRole.Joints, "0..H", "0..CW", "JOINT",
                "a movement joint every 6000 or less (concrete)",
                Ns(N("JS", "Spacing", 6000, 500, 30000), N("CW", "Width", 450, 100, 2000)),
                K("move", "Movement Joint", PartForm.Line, "sealant"),
                K("topper", "Topper Joint", PartForm.Line, "sealant")));
            // Y is centred on CW/2. With CW 450 and FW 600, it runs from 225-300 = -75 to 525, so
            // the strip is wider than the wall on both sides. The pads kind brings Spaced.
            wall.Slots.Add(S("footing", "Footing", PartRole.Below, "-FD..0", "CW/2-FW/2..CW/2+FW/2",
                "FOOTING", "strip 600 × 300 on 100 sub-base",
                Ns(N("FW", "Width", 600, 100, 3000), N("FD", "Depth", 300, 50, 1500),
                    N("CW", "Wall Width", 450, 100, 2000)),
                K("strip", "Strip", PartForm.Strip, "concrete"),
                K("pads", "Pads Under Piers", PartForm.Pad, "concrete", PartRole.Spaced)));
            all.Add(wall);

            // Bins (Apollo, Broxap)
            PartShelf bin = new PartShelf {
                Id = "bin",
                Name = "Bins",
                FirstEight = true,
                Source = "Apollo (NBS Source) · Broxap",
                Words = new[] { "bin", "litter", "waste", "recycling", "ashtray" },
                YouAdd = "a casing you draw (a branded wrap)"
            };
            // The body's Z ends at H-LH, where the lid slot's Z begins. NS is a count with default
            // 1 within 1 to 3, and the station kind overrides it to 3.
            bin.Slots.Add(S("body", "Body", PartRole.Fill, "PH..H-LH", "0..D", "BODY",
                "Ø520 × 780; a station keeps one body per stream",
                Ns(N("PH", "Lift", 0, 0, 800), C("NS", "Streams", 1, 1, 3)),
                K("round", "Round", PartForm.Body, "metal"),
                K("square", "Square", PartForm.Body, "metal"),
                K("casing", "Timber Casing", PartForm.Cladding, "timber"),
                K("station", "Station of 2–3 Streams", PartForm.Body, "metal", null, "NS=3")));
            // Hooded is the one lid kind with Form Head; the others are Cap.
            bin.Slots.Add(S("lid", "Lid", PartRole.Fill, "H-LH..H", "0..D", "LID",
                "an opening of 300; ash top on a smoking point",
                Ns(N("OP", "Opening", 300, 50, 600), N("LH", "Lid Height", 80, 10, 300)),
                K("flat", "Flat", PartForm.Cap, "metal"),
                K("hooded", "Hooded", PartForm.Head, "metal"),
                K("tray", "Tray Top", PartForm.Cap, "metal"),
                K("ash", "Ash Top", PartForm.Cap, "metal")));
            // The liner has no dimensions of its own. Its expressions inset by 20 all round: Z
            // from PH+20 to H-LH-20 and Y from 20 to D-20.
            bin.Slots.Add(S("liner", "Liner", PartRole.Fill, "PH+20..H-LH-20", "20..D-20", "LINER",
                "80 l galvanised (Apollo)", Ns(),
                K("galv", "Galvanised", PartForm.Liner, "metal"),
                K("split", "Split for Recycling", PartForm.Liner, "metal")));
            // Y centres the post on D/2, spanning D/2-50 to D/2+50 with PD at 100. The rootpost
            // kind overrides PH to 300, a key declared only on the body slot.
            bin.Slots.Add(S("post", "Post", PartRole.Fill, "0..PH", "D/2-PD/2..D/2+PD/2", "SUPPORT",
                "post Ø100, footing 600 × 600 × 450",
                Ns(N("PD", "Post Ø", 100, 30, 300)),
                K("rootpost", "Root-Fixed Post", PartForm.Post, "metal", null, "PH=300"),
                K("base", "On Its Base", PartForm.None, ""),
                K("wall", "On a Wall", PartForm.Bracket, "metal")));
            // Fixings(true, true) gives all five fixings, with the slot's own Root 450 and Footing
            // 600.
            bin.Slots.Add(S("fix", "Fixing", PartRole.Below, "-R..0", "0..D", "FOOTING",
                "footing from the ground under it",
                Ns(N("R", "Root", 450, 0, 1500), N("F", "Footing", 600, 0, 1500)),
                Fixings(true, true)));
            all.Add(bin);

            // Bollards and Barriers (CIS, RLO-114, Inclusive Mobility)
            PartShelf boll = new PartShelf {
                Id = "boll",
                Name = "Bollards and Barriers",
                FirstEight = true,
                Source = "CIS · RLO-114 · Inclusive Mobility",
                Words = new[] { "bollard", "barrier" },
                YouAdd = "a head you draw (a cast finial)"
            };
            // HD is declared on both the shaft and the head slot, each at 65. The shaft's Z ends
            // at H-HD, where the head's Z begins.
            boll.Slots.Add(S("shaft", "Shaft", PartRole.Fill, "0..H-HD", "0..D", "SHAFT",
                "Ø140 × 900; 1000–1200 clear between (Inclusive Mobility)",
                Ns(N("HD", "Head Height", 65, 0, 300)),
                K("round", "Round", PartForm.Post, "metal"), K("square", "Square", PartForm.Post, "metal"),
                K("timber", "Timber", PartForm.Post, "timber"),
                K("flex", "Flexible (Sprung)", PartForm.Post, "plastic")));
            // Flat overrides HD from 65 to 10 and chamfered to 30. Dome keeps no override.
            boll.Slots.Add(S("head", "Head", PartRole.End, "H-HD..H", "0..D", "HEAD",
                "dome rises 65",
                Ns(N("HD", "Head Height", 65, 0, 300)),
                K("dome", "Dome", PartForm.Head, "metal"), K("flat", "Flat", PartForm.Cap, "metal", null, "HD=10"),
                K("chamfer", "Chamfered", PartForm.Head, "metal", null, "HD=30")));
            // With BZ 760 and BH 40, Z runs from 760 to 800.
            boll.Slots.Add(S("band", "Band", PartRole.Fill, "BZ..BZ+BH", "0..D", "BAND",
                "a contrasting band 40 at 760",
                Ns(N("BZ", "Band Height", 760, 0, 2000), N("BH", "Band Depth", 40, 5, 200)),
                None("None"), K("reflective", "Reflective", PartForm.Band, "reflective"),
                K("light", "Light Band", PartForm.Band, "light")));
            // With CD at 220, Y spans D/2-110 to D/2+110. Flange overrides CH from 50 to 12. None
            // comes last in this slot rather than first.
            boll.Slots.Add(S("base", "Base", PartRole.Fill, "0..CH",
                "D/2-CD/2..D/2+CD/2", "BASE", "collar 220",
                Ns(N("CD", "Collar Ø", 220, 50, 600), N("CH", "Collar Height", 50, 5, 300)),
                K("collar", "Collar", PartForm.Collar, "metal"),
                K("flange", "Flange Plate", PartForm.Collar, "metal", null, "CH=12"), None("None")));
            // Rising overrides R from 300 to 1100. The socket and rising kinds share Form Socket.
            boll.Slots.Add(S("sleeve", "Fixed or Removable", PartRole.Below, "-R..0", "0..D", "FOOTING",
                "socket 300 deep; the key billed (SF43)",
                Ns(N("R", "Root / Socket Depth", 300, 0, 1500), N("F", "Footing", 400, 0, 1500)),
                K("fixed", "Fixed (Root)", PartForm.Root, "concrete"),
                K("socket", "Socket With a Lid", PartForm.Socket, "metal"),
                K("rising", "Rising", PartForm.Socket, "metal", null, "R=1100")));
            // With EZ at 700, Z runs from 700 to 720.
            boll.Slots.Add(S("chain", "Chain Eyes", PartRole.Fill, "EZ..EZ+20", "0..D", "CHAIN",
                "eyes at 700; the chain is a run between bollards",
                Ns(N("EZ", "Eye Height", 700, 100, 1500)),
                None("None"), K("eyes", "Two Eyes", PartForm.Band, "metal"),
                K("chain", "Chain Between", PartForm.Line, "metal")));
            all.Add(boll);

            // Cycle Parking (LCDS ch. 8, Cyclehoop)
            PartShelf cyc = new PartShelf {
                Id = "cyc",
                Name = "Cycle Parking",
                FirstEight = true,
                Source = "LCDS ch. 8 · Cyclehoop",
                Words = new[] { "cycle", "bike", "bicycle" },
                YouAdd = "a stand outline you draw (a logo stand)"
            };
            // Y centres the tube on D/2: with TD at 60, from D/2-30 to D/2+30. The flat bar
            // overrides TD to 12. The wheel rack is the one kind with no role of its own.
            cyc.Slots.Add(S("hoop", "Stand", PartRole.Spaced, "0..H", "D/2-TD/2..D/2+TD/2",
                "STAND",
                "750 × 750, 1000 apart, 600 from a kerb; repair stand 1260 high (Cyclehoop)",
                Ns(N("TD", "Tube Ø", 60, 20, 150), N("S", "Spacing", 1000, 400, 3000),
                    N("O", "Overhang", 0, 0, 1000)),
                K("sheffield", "Sheffield Tube Ø60", PartForm.Hoop, "metal", PartRole.Fill),
                K("flat", "Flat Bar", PartForm.Hoop, "metal", PartRole.Fill, "TD=12"),
                K("m", "M-Stand", PartForm.Hoop, "metal", PartRole.Fill),
                K("wheel", "Wheel Rack", PartForm.Hoop, "metal"),
                K("repair", "Repair Stand", PartForm.Post, "metal", PartRole.Fill)));
            // TD is declared again here, defaulting to 40 against the stand slot's 60; each slot
            // keeps its own. With RZ at 150, Z runs from 150 to 190.
            cyc.Slots.Add(S("rail", "Tapping Rail", PartRole.Fill, "RZ..RZ+TD",
                "D/2-TD/2..D/2+TD/2", "STAND", "on the end stands, for a cane (LCDS)",
                Ns(N("RZ", "Height", 150, 50, 400), N("TD", "Tube Ø", 40, 10, 100)),
                None("None"), K("at150", "At 150", PartForm.Line, "metal")));
            // The foot lists its own two kinds instead of calling Fixings, so it offers neither
            // in-ground, free-standing nor wall.
            cyc.Slots.Add(S("foot", "Foot", PartRole.Below, "-R..0", "0..D", "FOOTING",
                "root 300, footing 300 × 300 × 450",
                Ns(N("R", "Root", 300, 0, 1000), N("F", "Footing", 300, 0, 1000)),
                K("root", "Root-Fixed", PartForm.Root, "concrete"),
                K("flange", "Flange Plate", PartForm.Bolt, "metal")));
            all.Add(cyc);

            // Tree Grilles and Guards (Green-tech)
            PartShelf gril = new PartShelf {
                Id = "gril",
                Name = "Tree Grilles and Guards",
                FirstEight = true,
                Source = "Green-tech",
                Words = new[] { "grille", "grate", "grill", "tree guard", "tree grid", "tree protection" },
                YouAdd = "a grille pattern you draw"
            };
            // The kerb frame sets two keys from one override string, FW to 100 and FD to 150, the
            // case traced at K.
            gril.Slots.Add(S("frame", "Frame", PartRole.None, "-FD..0", "0..FW", "FRAME",
                "for 1200 × 1200 (Green-tech)",
                Ns(N("FW", "Frame Width", 40, 10, 300), N("FD", "Frame Depth", 40, 10, 300)),
                K("angle", "Angle Frame", PartForm.Frame, "metal"),
                K("kerb", "Precast Kerb Frame", PartForm.Solid, "concrete", null, "FW=100;FD=150")));
            // Y starts at FW, so the grille begins where the frame's width ends; FW is declared
            // here too, with the same default of 40.
            gril.Slots.Add(S("grille", "Grille", PartRole.Fill, "-GT..0", "FW..D", "GRILLE",
                "flush with the paving, 30",
                Ns(N("GT", "Thickness", 30, 5, 150), N("FW", "Frame Width", 40, 10, 300)),
                K("slot", "Slotted Cast Iron", PartForm.Sheet, "metal"),
                K("radial", "Radial Steel", PartForm.Sheet, "metal"),
                K("resin", "Resin-Bound", PartForm.Solid, "gravel")));
            // With OD at 450, Y runs from D-225 to D. NR is a count that may be 0. The single kind
            // has an empty material.
            gril.Slots.Add(S("open", "Opening", PartRole.Fill, "-GT..0", "D-OD/2..D",
                "OPENING", "rings come out as the trunk grows",
                Ns(N("OD", "Opening Ø", 450, 100, 1500), C("NR", "Rings", 3, 0, 10),
                    N("GT", "Thickness", 30, 5, 150)),
                K("rings", "Ø450 With Knock-Out Rings", PartForm.Hoop, "")));
            // With GS at 600, Y runs from D-300 to D, and GH sets Z up to 1800 by default.
            gril.Slots.Add(S("guard", "Guard", PartRole.Fill, "0..GH",
                "D-GS/2..D", "GUARD",
                "cage 600 × 600 × 1800, a hosted piece (SF10)",
                Ns(N("GH", "Height", 1800, 300, 3000), N("GS", "Size", 600, 200, 1500)),
                None("None"), K("cage", "Cage 1800", PartForm.Cage, "metal"),
                K("hoops", "Hoops", PartForm.Hoop, "metal"),
                K("posts", "Posts and Rails", PartForm.Cage, "timber")));
            all.Add(gril);

            // Shade and Shelters (Benito Kalahari and the shelter makers)
            PartShelf shade = new PartShelf {
                Id = "shade",
                Name = "Shade and Shelters",
                Source = "Benito Kalahari · shelter makers",
                Words = new[] { "shade", "shelter", "canopy", "pergola", "bin store" },
                YouAdd = "a canopy profile you draw"
            };
            // Square overrides PA from 114 to 100 and timber to 150. Y runs from 0 to PA. This is
            // the first shelf built without FirstEight.
            shade.Slots.Add(S("posts", "Posts", PartRole.Spaced, "0..CH", "0..PA", "POST",
                "2600 clear; bus shelter 2500 under the roof",
                Ns(N("CH", "Clear Height", 2600, 1800, 6000), N("PA", "Post Size", 114, 40, 400),
                    N("S", "Longest Span", 3000, 1000, 8000), N("O", "Overhang", 0, 0, 1500)),
                K("round", "Round Ø114", PartForm.Post, "metal"),
                K("square", "Square 100", PartForm.Post, "metal", null, "PA=100"),
                K("timber", "Timber 150", PartForm.Post, "timber", null, "PA=150")));
            // With CH 2600 and BH 200, Z runs from 2600 to 2800. CH is declared here as well as on
            // posts, canopy and panels, each separately.
            shade.Slots.Add(S("beams", "Beams", PartRole.None, "CH..CH+BH", "0..BW", "BEAM",
                "4000 (Benito Kalahari 4000 × 4000 × 2590)",
                Ns(N("BH", "Beam Depth", 200, 50, 800), N("BW", "Beam Width", 75, 20, 400),
                    N("CH", "Clear Height", 2600, 1800, 6000),
                    N("P", "Longest Piece", 6000, 1000, 12000)),
                K("timber", "Timber 200 × 75", PartForm.Body, "timber"),
                K("steel", "Steel Channel", PartForm.Body, "metal")));
            // With CH 2600, BH 200 and RT 60, Z runs from 2800 to 2860. The sail overrides RT to 5
            // and the green roof to 150.
            shade.Slots.Add(S("canopy", "Canopy", PartRole.Fill, "CH+BH..CH+BH+RT", "0..D",
                "CANOPY", "what it covers = its outline (SF8)",
                Ns(N("RT", "Roof Thickness", 60, 5, 600), N("CH", "Clear Height", 2600, 1800, 6000),
                    N("BH", "Beam Depth", 200, 50, 800)),
                K("slats", "Slats", PartForm.SlatsAcross, "timber"),
                K("sail", "Sail", PartForm.Sheet, "fabric", null, "RT=5"),
                K("solid", "Solid Roof", PartForm.Sheet, "metal"),
                K("glass", "Glass", PartForm.Glass, "glass"),
                K("green", "Green Roof", PartForm.Fill, "soil", null, "RT=150")));
            // Z runs from 100 to CH and Y is a fixed 20 deep. Glass and advertising share Form
            // Glass.
            shade.Slots.Add(S("panel", "Side Panels", PartRole.None, "100..CH", "0..20", "PANEL",
                "1290–2000 a bay",
                Ns(N("CH", "Clear Height", 2600, 1800, 6000)),
                None("None"), K("glass", "Glass", PartForm.Glass, "glass"),
                K("perf", "Perforated", PartForm.Sheet, "metal"),
                K("advert", "Advertising", PartForm.Glass, "glass")));
            // The perch overrides SH from 450 to 700, so its Z spans 660 to 700.
            shade.Slots.Add(S("seat", "Seat or Perch", PartRole.None, "SH-40..SH", "20..380",
                "SEAT", "perch 700, a bench 450 (a nested piece)",
                Ns(N("SH", "Height", 450, 300, 900)),
                None("None"), K("bench", "Bench", PartForm.SlatsAlong, "timber"),
                K("perch", "Perch", PartForm.SlatsAlong, "timber", null, "SH=700")));
            // This fixing uses FixNums but names just two kinds directly, root and bolted, without
            // calling Fixings.
            shade.Slots.Add(S("fix", "Footings", PartRole.Below, "-R..0", "0..PA", "FOOTING",
                "post footings", FixNums(), K("root", "Root Fixed", PartForm.Root, "concrete"),
                K("bolted", "Surface Bolted", PartForm.Bolt, "metal")));
            all.Add(shade);

            // Fences, Gates and Railings (Benito Bardal, Inclusive Mobility)
            PartShelf fence = new PartShelf {
                Id = "fence",
                Name = "Fences, Gates and Railings",
                Source = "Benito Bardal · Inclusive Mobility",
                Words = new[] { "fence", "fencing", "railing", "handrail", "guardrail", "gate" },
                Thin = "≈ 30 products in the harvest; longer fences are runs (Kerbs and Linear Runs).",
                YouAdd = "an infill panel you draw"
            };
            // The timber post overrides PA from 80 to 100. S, the spacing, defaults to 2500.
            fence.Slots.Add(S("post", "Posts", PartRole.Spaced, "0..H", "0..PA", "POST",
                "every 2500 or less (Benito Bardal 200: 2000 × 1021)",
                Ns(N("S", "Spacing", 2500, 500, 5000), N("PA", "Post Size", 80, 20, 300),
                    N("O", "Overhang", 0, 0, 1000)),
                K("square", "Square 80", PartForm.Post, "metal"),
                K("round", "Round", PartForm.Post, "metal"),
                K("timber", "Timber", PartForm.Post, "timber", null, "PA=100")));
            // Y centres the rail on PA/2. With PA 80 and RD 45, it runs from 17.5 to 62.5. All
            // three kinds are Form Line metal.
            fence.Slots.Add(S("rail", "Rails", PartRole.None, "RZ..RZ+RD",
                "PA/2-RD/2..PA/2+RD/2", "RAIL",
                "a handrail 900–1000 high, Ø40–50, 300 past the end (Inclusive Mobility)",
                Ns(N("RZ", "Rail Height", 950, 100, 2000), N("RD", "Rail Ø", 45, 10, 150),
                    N("PA", "Post Size", 80, 20, 300), N("P", "Longest Piece", 6000, 500, 12000)),
                K("flat", "Flat Bar", PartForm.Line, "metal"),
                K("tube", "Tube", PartForm.Line, "metal"),
                K("hand", "Handrail Ø40–50", PartForm.Line, "metal")));
            // Y is a fixed band 10 either side of PA/2, and Z runs from 100 to H-50.
            fence.Slots.Add(S("infill", "Infill", PartRole.None, "100..H-50",
                "PA/2-10..PA/2+10", "INFILL", "bars at 120, gap ≤ 100 where children are",
                Ns(N("BG", "Bar Spacing", 120, 50, 500), N("PA", "Post Size", 80, 20, 300)),
                K("bars", "Vertical Bars", PartForm.SlatsAcross, "metal"),
                K("mesh", "Mesh", PartForm.Mesh, "metal"),
                K("boards", "Boards", PartForm.Cladding, "timber"),
                K("glass", "Glass", PartForm.Glass, "glass")));
            // The three leaf kinds share Form Body and metal and differ only by Id and name.
            fence.Slots.Add(S("gate", "Gate Leaf", PartRole.End, "50..H", "0..PA", "GATE",
                "1200 clear", Ns(N("GW", "Clear Width", 1200, 600, 6000)),
                None("None"), K("single", "Single", PartForm.Body, "metal"),
                K("double", "Double", PartForm.Body, "metal"),
                K("sliding", "Sliding", PartForm.Body, "metal")));
            // Root 500 and Footing 300, with two kinds of its own rather than Fixings.
            fence.Slots.Add(S("fix", "Footings", PartRole.Below, "-R..0", "0..PA",
                "FOOTING", "root 500 into a pad 300 × 300",
                Ns(N("R", "Root", 500, 0, 1500), N("F", "Footing", 300, 0, 1500)),
                K("root", "Root", PartForm.Root, "concrete"),
                K("plate", "Base Plate", PartForm.Bolt, "metal")));
            all.Add(fence);

            // Signage and Wayfinding (makers' totems)
            PartShelf sign = new PartShelf {
                Id = "sign",
                Name = "Signage and Wayfinding",
                Source = "makers' totems",
                Words = new[] { "sign", "totem", "noticeboard", "notice board", "wayfinding", "street librar" },
                Thin = "≈ 40 products, read from the makers' totems: the panels' messages are a later list.",
                YouAdd = "a panel shape you draw"
            };
            // The frame has no dimensions of its own; the four kinds differ by Form and material.
            sign.Slots.Add(S("frame", "Frame", PartRole.Fill, "0..H", "0..D", "FRAME",
                "totem 400 × 150 × 2200", Ns(), K("totem", "Totem", PartForm.Body, "metal"),
                K("finger", "Finger Post", PartForm.Post, "metal"),
                K("lectern", "Lectern", PartForm.Body, "metal"),
                K("notice", "Noticeboard", PartForm.Body, "timber")));
            // PZ and PZ2 are separate keys. The default band runs from 900 to 1800, and each key
            // keeps its own range.
            sign.Slots.Add(S("panel", "Panel", PartRole.Fill, "PZ..PZ2", "-5..0", "PANEL",
                "reading band 900–1800", Ns(N("PZ", "Panel Bottom", 900, 0, 3000),
                    N("PZ2", "Panel Top", 1800, 100, 4000)),
                K("printed", "Printed", PartForm.Sheet, "panel"),
                K("perf", "Perforated", PartForm.Sheet, "metal"),
                K("engraved", "Engraved", PartForm.Sheet, "metal"),
                K("tactile", "Tactile", PartForm.Sheet, "panel")));
            // HH defaults to 120, giving a Z from H to H+120.
            sign.Slots.Add(S("head", "Head", PartRole.End, "H..H+HH", "0..D", "HEAD", "—",
                Ns(N("HH", "Head Height", 120, 0, 600)),
                None("None"), K("name", "Name Band", PartForm.Cap, "metal"),
                K("light", "Light", PartForm.Band, "light")));
            // Root 510 and Footing 600; the plate kind is listed before root here.
            sign.Slots.Add(S("base", "Base", PartRole.Below, "-R..0", "0..D", "FOOTING",
                "footing 600 × 450 × 510",
                Ns(N("R", "Root", 510, 0, 1500), N("F", "Footing", 600, 0, 1500)),
                K("plate", "Plate", PartForm.Bolt, "metal"), K("root", "Root", PartForm.Root, "concrete")));
            all.Add(sign);

            // Drinking Water (Benito Dual, ADA 602)
            PartShelf water = new PartShelf {
                Id = "water", Name = "Drinking Water", Source = "Benito Dual · ADA 602", Thin =
                    "≈ 35 products; the supply and drain are dashed, never designed here.",
                Words = new[] { "drinking", "fountain and water", "water dispenser", "shower" },
                YouAdd = "a body you draw" };
            // The body has no dimensions and three kinds, all Form Body metal.
            water.Slots.Add(S("body", "Body", PartRole.Fill, "0..H", "0..D", "BODY",
                "Benito Dual 700 × 550, spouts at 1040 and 855", Ns(),
                K("column", "Column", PartForm.Body, "metal"), K("two", "Two Heights", PartForm.Body, "metal"),
                K("wall", "Wall", PartForm.Body, "metal")));
            // The seated kind overrides SZ from 1040 to 855 and the child kind to 760. The
            // standing kind carries no override.
            water.Slots.Add(S("spout", "Spouts", PartRole.Fill, "SZ..SZ+60", "-60..0", "SPOUT",
                "the low spout ≤ 915 for a wheelchair (ADA 602.4)", Ns(N("SZ", "Spout Height", 1040, 300, 1500)),
                K("standing", "Standing", PartForm.Item, "metal"),
                K("seated", "Seated (Wheelchair)", PartForm.Item, "metal", null, "SZ=855"),
                K("child", "Child", PartForm.Item, "metal", null, "SZ=760")));
            // With FZ at 1100, Z runs from 1100 to 1250.
            water.Slots.Add(S("filler", "Bottle Filler", PartRole.Fill, "FZ..FZ+150", "-40..0", "SPOUT",
                "1040–1300", Ns(N("FZ", "Height", 1100, 600, 1500)), None("None"),
                K("tap", "Push Tap", PartForm.Item, "metal")));
            // With DZ at 200, Z runs from 0 to 200, and Y reaches 250 out in front.
            water.Slots.Add(S("dog", "Dog Bowl", PartRole.End, "0..DZ", "-250..0", "SPOUT",
                "200 (Benito Husky)", Ns(N("DZ", "Height", 200, 50, 400)), None("None"),
                K("foot", "At the Foot", PartForm.Item, "metal")));
            // R and F here are a depth of 600 and a grate size of 300. The grate is Form Socket
            // and the soakaway Form Pad in gravel.
            water.Slots.Add(S("drain", "Drain and Supply", PartRole.Below, "-R..0", "0..D", "SERVICES",
                "the supply and drain below ground, dashed", Ns(N("R", "Depth", 600, 0, 1500), N("F", "Grate Size", 300, 0, 1000)),
                K("grate", "Grate in the Paving", PartForm.Socket, "metal"),
                K("soak", "Soakaway", PartForm.Pad, "gravel")));
            all.Add(water);

            // Play Equipment (EN 1176-1, SF31)
            PartShelf play = new PartShelf {
                Id = "play", Name = "Play Equipment", Source = "EN 1176-1 (SF31)", Thin =
                    "The maker's item is one part: play makers draw their own (the parts engine draws its box with its heights).",
                Words = new[] { "play", "children" },
                YouAdd = "nothing: the maker's item is one part" };
            // The play shelf has one drawn slot whose single kind is the maker's item, with FH
            // defaulting to 1800.
            play.Slots.Add(S("item", "The Maker's Item", PartRole.Fill, "0..H", "0..D", "ITEM",
                "1800 platform", Ns(N("FH", "Free Height of Fall", 1800, 0, 3000)),
                K("item", "One Piece, as the Maker Draws It", PartForm.Item, "")));
            // Z "0..0" has no height. With IA at 1500, Y runs from -1500 to D+1500.
            play.Slots.Add(S("impact", "Impact Area", PartRole.Fill, "0..0", "-IA..D+IA", "IMPACT",
                "1500 round up to 1500 of fall", Ns(N("IA", "Impact Distance", 1500, 0, 4000)),
                None("None"), K("option", "An Option (SF31)", PartForm.Hoop, "rubber")));
            all.Add(play);

            // Fitness Equipment (EN 16630)
            PartShelf fit = new PartShelf {
                Id = "fit", Name = "Fitness Equipment", Source = "EN 16630",
                Words = new[] { "fitness", "exercise", "check-up trail" },
                Thin = "≈ 5 products in the harvest: the parts are EN 16630's, one maker's numbers to be checked.",
                YouAdd = "a station you draw" };
            // Y centres the frame on D/2, from D/2-57 to D/2+57 with PA at 114.
            fit.Slots.Add(S("frame", "Frame", PartRole.Spaced, "0..H", "D/2-PA/2..D/2+PA/2", "FRAME", "2300",
                Ns(N("PA", "Post Size", 114, 40, 300), N("S", "Longest Span", 2000, 500, 5000), N("O", "Overhang", 0, 0, 1000)),
                K("posts", "Posts and Top Bar", PartForm.Post, "metal")));
            // Parallel bars override GZ from 2100 to 1200, push-up to 300 and sit-up to 450. The
            // sit-up bench is the one Form Body kind.
            fit.Slots.Add(S("station", "Stations", PartRole.Fill, "GZ..GZ+40", "D/2-20..D/2+20", "STATION",
                "bar 2100, dips 1200", Ns(N("GZ", "Grip Height", 2100, 300, 2600)),
                K("pullup", "Pull-Up Bar", PartForm.Line, "metal"),
                K("parallel", "Parallel Bars", PartForm.Line, "metal", null, "GZ=1200"),
                K("pushup", "Push-Up", PartForm.Line, "metal", null, "GZ=300"),
                K("situp", "Sit-Up Bench", PartForm.Body, "metal", null, "GZ=450")));
            // With GZ at 1200, Z runs from 1200 to 1230.
            fit.Slots.Add(S("grips", "Grips and Seats", PartRole.Fill, "GZ..GZ+30", "D/2-15..D/2+15", "STATION", "1200",
                Ns(N("GZ", "Height", 1200, 300, 2600)), None("None"), K("grips", "Grips", PartForm.Line, "metal")));
            // Z "0..0" has no height. With TR at 1000, Y runs from -1000 to D+1000.
            fit.Slots.Add(S("surface", "Surface", PartRole.Fill, "0..0", "-TR..D+TR", "IMPACT",
                "a training space of 1000 radius round each user (EN 16630)",
                Ns(N("TR", "Training Space", 1000, 0, 3000)),
                K("rubber", "Rubber Crumb", PartForm.Hoop, "rubber"),
                K("grass", "Grass Mat", PartForm.Hoop, "grassmat")));
            // Fixed Z from 900 to 1800 and no dimensions of its own.
            fit.Slots.Add(S("sign", "Sign Board", PartRole.End, "900..1800", "-5..0", "PANEL", "—",
                Ns(), None("None"), K("instructions", "Instructions", PartForm.Sheet, "panel")));
            all.Add(fit);

            // Games and Sport (Bellitalia)
            PartShelf games = new PartShelf {
                Id = "games", Name = "Games and Sport", Source = "Bellitalia",
                Words = new[] { "game", "ping", "chess", "sport" },
                Thin = "≈ 10 products: Bellitalia Pingpong and Scacchi, Metalco Ping Pong.",
                YouAdd = "a top you draw" };
            // Steel overrides T from 60 to 8; Z spans H-T to H.
            games.Slots.Add(S("top", "Top", PartRole.Fill, "H-T..H", "0..D", "TOP",
                "2740 × 1525 × 760 (Bellitalia Pingpong)", Ns(N("T", "Thickness", 60, 10, 200)),
                K("concrete", "Concrete", PartForm.Solid, "concrete"),
                K("steel", "Steel", PartForm.Sheet, "metal", null, "T=8")));
            // Y is a fixed 400-wide band on D/2. Overhang defaults to 400 with a longest span of
            // 1800.
            games.Slots.Add(S("base", "Base", PartRole.Spaced, "0..H-T",
                "D/2-200..D/2+200", "SUPPORT", "—",
                Ns(N("S", "Longest Span", 1800, 300, 5000), N("O", "Overhang", 400, 0, 1500),
                    N("A", "Member", 200, 20, 600)),
                K("plinths", "Two Plinths", PartForm.Solid, "concrete"),
                K("legs", "Legs", PartForm.Legs, "metal")));
            // With NH at 152, Z runs from H to H+152. The chess kind has Form None and an empty
            // material.
            games.Slots.Add(S("net", "Net or Board", PartRole.Fill, "H..H+NH", "0..D",
                "NET", "net 152 high", Ns(N("NH", "Net Height", 152, 0, 400)),
                None("None"), K("net", "Steel Net", PartForm.Mesh, "metal"),
                K("chess", "Chess Board", PartForm.None, "")));
            all.Add(games);

            // Barbecues and Picnic Points (Metalco C-BQ)
            PartShelf bbq = new PartShelf {
                Id = "bbq", Name = "Barbecues and Picnic Points", Source = "Metalco C-BQ",
                Words = new[] { "barbecue", "bbq", "grill unit", "outdoor kitchen" },
                Thin = "≈ 15 products: Metalco C-BQ and Larus Balarés.",
                YouAdd = "a body you draw" };
            // The body has no dimensions; steel is Form Body while masonry and concrete are Solid.
            bbq.Slots.Add(S("body", "Body", PartRole.Fill, "0..H", "0..D", "BODY", "1050 × 800 × 1060 (Metalco C-BQ)",
                Ns(), K("steel", "Steel", PartForm.Body, "metal"), K("masonry", "Masonry", PartForm.Solid, "masonry"),
                K("concrete", "Concrete", PartForm.Solid, "concrete")));
            // With GZ at 850, Z runs from 840 to 850, and Y is inset 50 from each side.
            bbq.Slots.Add(S("grill", "Grill", PartRole.Fill, "GZ-10..GZ", "50..D-50", "GRILL", "850",
                Ns(N("GZ", "Height", 850, 400, 1200)), K("plate", "Plate", PartForm.Sheet, "metal"),
                K("grid", "Grid", PartForm.Mesh, "metal")));
            // A fixed 40 above H, with no dimensions of its own.
            bbq.Slots.Add(S("hood", "Hood or Worktop", PartRole.Fill, "H..H+40", "0..D", "TOP", "—",
                Ns(), None("None"), K("worktop", "Worktop", PartForm.Cap, "stone"), K("hood", "Hood", PartForm.Head, "metal")));
            // Fixed Z from 100 to 400 and Y 20 deep.
            bbq.Slots.Add(S("ash", "Ash Bin", PartRole.Fill, "100..400", "0..20", "BODY", "—",
                Ns(), None("None"), K("door", "Door", PartForm.Sheet, "metal")));
            all.Add(bbq);

            // Kiosks, Lockers and Small Buildings (makers' kiosks)
            PartShelf kiosk = new PartShelf {
                Id = "kiosk", Name = "Kiosks, Lockers and Small Buildings", Source = "makers' kiosks",
                Words = new[] { "kiosk", "locker", "hangar", "parklet", "building", "lifeguard" },
                Thin = "≈ 40 products of many kinds: drawn as a frame with its modules; services dashed, never designed here.",
                YouAdd = "a module you draw" };
            // PL is declared on frame, doors and plinth, each at 100. The frame's Z starts at PL,
            // where the plinth's Z ends.
            kiosk.Slots.Add(S("frame", "Frame", PartRole.Fill, "PL..H", "0..D", "FRAME",
                "1800 × 550 × 2000", Ns(N("PL", "Plinth Height", 100, 0, 600)),
                K("lockers", "Locker Bank", PartForm.Body, "metal"), K("kiosk", "Kiosk", PartForm.Body, "timber"),
                K("hangar", "Hangar", PartForm.Body, "metal")));
            // S here is a module width of 570, with no overhang by default. Y is a fixed 10 in
            // front.
            kiosk.Slots.Add(S("doors", "Doors or Modules", PartRole.Spaced, "PL..H", "-10..0", "DOORS",
                "3 × 4 of 570 × 455", Ns(N("S", "Module Width", 570, 200, 2000), N("O", "Overhang", 0, 0, 600),
                    N("PL", "Plinth Height", 100, 0, 600)),
                K("doors", "Doors", PartForm.Sheet, "metal"), K("hatches", "Hatches", PartForm.Sheet, "metal"),
                K("glazing", "Glazing", PartForm.Glass, "glass")));
            // Y reaches 50 past each side. The green roof is Form Fill in soil.
            kiosk.Slots.Add(S("roof", "Roof", PartRole.Fill, "H..H+RT", "-50..D+50", "ROOF", "—",
                Ns(N("RT", "Roof Thickness", 100, 10, 600)),
                K("flat", "Flat", PartForm.Cap, "metal"), K("pitched", "Pitched", PartForm.Head, "metal"),
                K("green", "Green", PartForm.Fill, "soil")));
            // Z runs from 0 to PL, meeting the frame and door slots at PL.
            kiosk.Slots.Add(S("plinth", "Plinth", PartRole.Fill, "0..PL", "0..D", "BASE", "—",
                Ns(N("PL", "Plinth Height", 100, 0, 600)),
                K("concrete", "Concrete", PartForm.Solid, "concrete"), K("feet", "Feet", PartForm.Pad, "metal")));
            // R and F here are a depth of 600 and a duct size of 150. Both real kinds are Form
            // Socket.
            kiosk.Slots.Add(S("services", "Services", PartRole.Below, "-R..0", "0..D", "SERVICES",
                "below ground, dashed", Ns(N("R", "Depth", 600, 0, 1500), N("F", "Duct Size", 150, 0, 600)),
                None("None"), K("power", "Power", PartForm.Socket, "metal"), K("water", "Water", PartForm.Socket, "metal")));
            all.Add(kiosk);

            // Water Features and Fountains (Bellitalia fountains)
            PartShelf fount = new PartShelf {
                Id = "fount", Name = "Water Features and Fountains", Source = "Bellitalia fountains",
                Words = new[] { "fountain", "water feature", "pool" },
                Thin = "≈ 10 products: Bellitalia Girasole Ø4840, Margherita Ø4000. The pump chamber is dashed, never designed here.",
                YouAdd = "a jet pattern (a spacing)" };
            // With WD at 0, Z starts at 0. Steel overrides BT from 200 to 10.
            fount.Slots.Add(S("basin", "Basin", PartRole.None, "-WD..H", "0..BT", "BASIN", "water 350 deep in a 200 wall",
                Ns(N("BT", "Wall", 200, 50, 600), N("WD", "Floor Below Ground", 0, 0, 1000)),
                K("concrete", "Concrete", PartForm.Solid, "concrete"), K("stone", "Stone", PartForm.Solid, "stone"),
                K("steel", "Steel", PartForm.Sheet, "metal", null, "BT=10")));
            // With CW 300 and BT 200, Y "-CW+BT..BT" runs from -100 to 200, so the coping sits
            // over the wall and overhangs inward.
            fount.Slots.Add(S("coping", "Coping", PartRole.None, "H..H+CT", "-CW+BT..BT", "CAP",
                "300 wide in 1000 pieces", Ns(N("CW", "Width", 300, 50, 800), N("CT", "Thickness", 50, 10, 200),
                    N("BT", "Wall", 200, 50, 600), N("P", "Longest Piece", 1000, 200, 4000)),
                K("stone", "Stone", PartForm.Cap, "stone"), K("precast", "Precast", PartForm.Cap, "concrete")));
            // With WL at 400, Z runs from H-400 to H-50, and Y starts at the wall's BT.
            fount.Slots.Add(S("water", "Water", PartRole.Fill, "H-WL..H-50", "BT..D", "WATER", "350",
                Ns(N("WL", "Water Depth", 400, 50, 1500), N("BT", "Wall", 200, 50, 600)),
                K("water", "Water", PartForm.Fill, "water")));
            // The bubbler overrides JH from 600 to 150 and the weir to 0. O defaults to 375, half
            // the 750 spacing.
            fount.Slots.Add(S("jets", "Jets", PartRole.Spaced, "H-50..H+JH", "D-40..D", "JETS",
                "every 750, spaced along the middle", Ns(N("S", "Spacing", 750, 200, 3000), N("O", "Overhang", 375, 0, 1500),
                    N("JH", "Jet Height", 600, 0, 5000)),
                K("jet", "Jet", PartForm.Line, "water"), K("bubbler", "Bubbler", PartForm.Line, "water", null, "JH=150"),
                K("weir", "Weir", PartForm.Line, "water", null, "JH=0")));
            // Both chamber kinds are Form Pad concrete, with R and F each defaulting to 900.
            fount.Slots.Add(S("pump", "Pump Chamber", PartRole.Below, "-R..0", "0..D", "SERVICES",
                "below ground, dashed", Ns(N("R", "Depth", 900, 0, 2000), N("F", "Size", 900, 0, 2000)),
                K("beside", "Beside", PartForm.Pad, "concrete"), K("under", "Under", PartForm.Pad, "concrete")));
            all.Add(fount);

            // Boulders, Stepping Stones and Plinths (makers' podiums)
            PartShelf stone = new PartShelf {
                Id = "stone", Name = "Boulders, Stepping Stones and Plinths", Source = "makers' podiums",
                Words = new[] { "boulder", "stepping", "podium", "pillar", "cube", "plinth" },
                Thin = "research + ≈ 20 products: one piece, its outline its shape (Irregular).",
                YouAdd = "the outline, picked from a polyline" };
            // One slot with no dimensions; the podium is concrete and the rest are stone.
            stone.Slots.Add(S("stone", "Stone", PartRole.Fill, "0..H", "0..D", "STONE",
                "one piece: its outline is its shape (Irregular)",
                Ns(), K("boulder", "Boulder", PartForm.Solid, "stone"),
                K("cube", "Cube", PartForm.Solid, "stone"), K("podium", "Podium", PartForm.Solid, "concrete"),
                K("plinth", "Plinth", PartForm.Solid, "stone")));
            // S is the pace of 650. With ST at 50, Z runs from 0 to 50.
            stone.Slots.Add(S("step", "Stepping Stones", PartRole.Spaced, "0..ST", "0..D", "STONE",
                "450 × 450 at a pace of 650 (Place Along Path)", Ns(N("S", "Pace", 650, 400, 1000),
                    N("O", "Overhang", 225, 0, 1000), N("ST", "Thickness", 50, 10, 300)),
                None("None"), K("slab", "Slab", PartForm.Solid, "stone"),
                K("round", "Round", PartForm.Solid, "stone"), K("log", "Log Slice", PartForm.Solid, "timber")));
            // With BD 100 and SI 150, Z "-BD-SI..-SI" runs from -250 to -150.
            stone.Slots.Add(S("bed", "Bedding", PartRole.Below, "-BD-SI..-SI", "0..D", "FOOTING",
                "100 under, set 150 into the ground", Ns(N("BD", "Depth", 100, 0, 500), N("SI", "Set Into the Ground", 150, 0, 600)),
                K("sand", "Sand", PartForm.Fill, "sand"), K("mortar", "Mortar", PartForm.Fill, "mortar"),
                K("concrete", "Concrete", PartForm.Fill, "concrete")));
            all.Add(stone);

            // Swings and Hammocks (EN 1176-2)
            PartShelf swing = new PartShelf {
                Id = "swing", Name = "Swings and Hammocks", Source = "EN 1176-2",
                Words = new[] { "swing", "hammock" },
                Thin = "research only (adult swings, hammock posts, swing seats): no maker's product harvested yet.",
                YouAdd = "a seat you draw" };
            // With BZ at 2450, Z runs from 0 to 2450. This frame carries role End.
            swing.Slots.Add(S("frame", "Frame", PartRole.End, "0..BZ", "0..D", "FRAME",
                "beam 2400–2550, 3000 between frames; hammock posts 3500–4500 apart", Ns(N("BZ", "Beam Height", 2450, 1500, 4000), N("A", "Member", 100, 30, 300)),
                K("aframe", "A-Frame", PartForm.Frame, "metal"), K("posts", "Posts", PartForm.Post, "timber"),
                K("hammock", "Hammock Posts", PartForm.Post, "timber")));
            // BZ is declared here as well as on frame and chains, each at 2450. With BH at 120, Z
            // runs from 2450 to 2570.
            swing.Slots.Add(S("beam", "Beam", PartRole.None, "BZ..BZ+BH", "D/2-50..D/2+50",
                "BEAM", "—",
                Ns(N("BZ", "Beam Height", 2450, 1500, 4000), N("BH", "Beam Depth", 120, 30, 400),
                    N("P", "Longest Piece", 6000, 1000, 12000)),
                K("timber", "Timber", PartForm.Body, "timber"), K("steel", "Steel", PartForm.Body, "metal")));
            // Y is a fixed 400-wide band on D/2. S 1200 and O 750 are the spacing and overhang,
            // and Z spans SH-40 to SH.
            swing.Slots.Add(S("seat", "Seat", PartRole.Spaced, "SH-40..SH",
                "D/2-200..D/2+200", "SEAT", "450; at most 2 a bay (EN 1176-2), spread to fit",
                Ns(N("SH", "Seat Height", 450, 300, 700), N("S", "Spacing", 1200, 600, 3000),
                    N("O", "Overhang", 750, 0, 2000)),
                K("flat", "Flat", PartForm.Sheet, "rubber"), K("cradle", "Cradle", PartForm.Body, "rubber"),
                K("nest", "Nest", PartForm.Mesh, "rope"),
                K("bench", "Bench Swing", PartForm.SlatsAlong, "timber")));
            // With SH 450 and BZ 2450, Z runs from 450 to 2450. S and O repeat the seat slot's
            // 1200 and 750.
            swing.Slots.Add(S("chain", "Chains", PartRole.Spaced, "SH..BZ",
                "D/2-5..D/2+5", "CHAIN", "to the beam",
                Ns(N("SH", "Seat Height", 450, 300, 700), N("BZ", "Beam Height", 2450, 1500, 4000),
                    N("S", "Spacing", 1200, 600, 3000), N("O", "Overhang", 750, 0, 2000)),
                K("chain", "Chain", PartForm.Line, "metal"), K("rope", "Rope", PartForm.Line, "rope")));
            // Z "0..0" has no height. With IA at 1750, Y runs from -1750 to D+1750.
            swing.Slots.Add(S("impact", "Impact Area", PartRole.Fill, "0..0",
                "-IA..D+IA", "IMPACT", "EN 1176-2",
                Ns(N("IA", "Impact Distance", 1750, 0, 4000)),
                None("None"), K("option", "An Option (as SF31)", PartForm.Hoop, "rubber")));
            all.Add(swing);

            // The list holds twenty shelves in the order built above.
            return all;
        }

        // the kinds a slot may be drawn with: its own shipped kinds, then the parts the user has drawn
        public static List<PartKind> KindsOf(PartShelf shelf, PartSlot slot) {
            // The shipped kinds are copied first, so adding drawn kinds never changes slot.Kinds
            // and the shipped ones always come before the drawn ones. A null slot throws here,
            // before the try.
            List<PartKind> ks = new List<PartKind>(slot.Kinds);
            try {
                // Any exception from reading the drawn parts is caught and noted through
                // Fault.Note, and the caller still gets the shipped kinds. That includes a null
                // shelf, whose Id read throws inside the try, and a null result from KindsFor,
                // which makes AddRange throw ArgumentNullException.
                ks.AddRange(DrawnParts.KindsFor(shelf.Id, slot.Id));
            } catch (Exception ex) {
                Fault.Note("PartCatalog.KindsOf — the drawn parts were not read", ex);
            }
            return ks;
        }

        // how many kinds the shelves ship; a None counts only where it is a slot's sole kind
        public static int KindsShipped() {
            // Reading All builds the shelves if this is the first read. A kind is counted unless
            // its IsNone is set while its slot has other kinds. For example, a slot holding one
            // IsNone kind and three others adds 3, and a slot whose only kind has IsNone set still
            // adds 1.
            return All.Sum(s => s.Slots.Sum(t => t.Kinds.Count(k => !k.IsNone || t.Kinds.Count == 1)));
        }
    }
}
