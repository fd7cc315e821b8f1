/*
 * Builds the studio's fixed starting library of usages and gives each one a repeatable id. IdOf
 * hashes a fixed prefix, the pool and the name into a 32-digit hex guid, so an id depends only on
 * those two strings. All appends every usage through one local delegate. That delegate splits the
 * offered groups, adds "Usage Zone" to "hs" usages whose code is in ZoneCodes, and stamps the
 * running list position as Sort. ZoneCodes is read during All, while HardKindsOrder is only
 * declared here. Each call to All returns a fresh list built in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    // A studio's starting usages, and their stable identities.
    //
    // The id is a guid derived from a fixed prefix, the pool and the name,
    // so the same usage has the SAME id on every computer and in every
    // template. Nothing here is random; seeding twice gives the same ids.
    public static class UsageSeed
    {
        /// <summary>
        /// Returns the same id for the same pool and name on every run, because nothing but those
        /// strings feeds the hash. Renaming a usage, changing its case or spacing, or moving it to
        /// another pool gives a different id, so any stored copy of the old id stops matching. The
        /// same name in two pools, such as Wayfinding under "sf" and "lt", gets two different ids.
        /// A null pool or name joins the text as empty.
        /// </summary>
        public static string IdOf(string pool, string name)
        {
            // MD5 only makes a stable, uniform name from two plain strings.
            // It is NOT used for security.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // The text is encoded as UTF-8 before hashing, so names with characters such as
                // the en dash in "Toddler Play (0–5)" or the é in "Café / Dining" hash their
                // multi-byte forms. MD5 always yields 16 bytes, which is exactly what the Guid
                // constructor below needs.
                var h = md5.ComputeHash(Encoding.UTF8.GetBytes("LS-USAGE|" + pool + "|" + name));
                // The Guid constructor reads its first three fields from the bytes in
                // little-endian order, so the text is not the plain hex of the hash, though it is
                // still fully repeatable. "N" prints 32 lowercase hex digits with no hyphens or
                // braces.
                return new Guid(h).ToString("N");
            }
        }

        /// <summary>
        /// Builds the list from scratch on each call, in the exact order of the calls below.
        /// Nothing is cached, so a caller that changes the returned list or its items does not
        /// affect the next call.
        /// </summary>
        public static List<Usage> All()
        {
            // The delegate below captures this list, and its Count at each append supplies the
            // Sort value. Sort therefore runs 0, 1, 2 and on across all four pools rather than
            // restarting per pool.
            var o = new List<Usage>();
            // A tiny local that keeps the long list readable: one line per
            // usage.
            Action<string, string, string, string, string, string, string> u =
                delegate (string pool, string name, string code,
                    string colour, string on, string note, string src)
                {
                    // Splitting on '|' gives one offered group per segment with no trimming, so
                    // "Runs · Kerb|Runs · Edging" becomes two entries and a single group stays one
                    // entry. Every "hs" group string in this list appears in HardKindsOrder. The
                    // pool test that follows matters: without it, Shade Over Seating in "sf",
                    // whose code is SS, would also gain Usage Zone.
                    var offered = new List<string>(on.Split('|'));
                    // A hard usage whose code is one of the zone codes is
                    // also offered as a Usage Zone.
                    if (pool == "hs" && Array.IndexOf(ZoneCodes, code) >= 0)
                        offered.Add("Usage Zone");
                    // Sort takes o.Count before the Add, so the first usage gets 0 and each later
                    // one gets its index in the returned list. Colour is upper-cased so hex
                    // letters compare alike. Note and Source are stored as given, and nothing here
                    // parses them. Origin is "library" for every seeded usage.
                    o.Add(new Usage
                    {
                        Id = IdOf(pool, name),
                        Pool = pool,
                        Name = name,
                        Code = code,
                        Colour = colour.ToUpperInvariant(),
                        OfferedTo = offered,
                        Note = note,
                        Source = src,
                        Sort = o.Count,
                        Origin = "library"
                    });
                };

            // ---------------- what is around the building (hs) ----------------
            u("hs", "Pedestrian Footway", "PF", "#D9CFB8", "Paving",
              "clear width 2.0 m, 1.5 m past an obstacle · crossfall 1 in 40 at most · walks go over it",
              "DfT Inclusive Mobility (2021)");
            // Code AR is in ZoneCodes, so this usage is offered to Paving and also to Usage Zone.
            // Coming right after Pedestrian Footway (Sort 0), it gets Sort 1.
            u("hs", "Accessible Route", "AR", "#E3C9A0", "Paving",
              "step-free · 1.5 m wide with 1.8 m passing places · 1 in 20 or gentler, else a Ramp",
              "BS 8300-1:2018");
            // SS is a zone code too, so this usage also gains Usage Zone. Shade Over Seating in
            // the "sf" pool reuses SS but gains nothing, since only "hs" is tested.
            u("hs", "Shared Surface", "SS", "#B59A6E", "Paving",
              "a 2.0 m walking corridor kept free of furniture · bollard gap 1.2 m (your numbers)", "Manual for Streets");
            // VC is not in ZoneCodes, so this usage is offered to Paving alone.
            u("hs", "Vehicular Carriageway", "VC", "#8A8F96", "Paving",
              "vehicular build-up · the road’s design stays civil: counted, never checked", "");
            // FR heads ZoneCodes, so this usage ends up offered to both Paving and Usage Zone.
            u("hs", "Fire Access Route", "FR", "#C8574F", "Paving",
              "3.7 m clear · 3.1 m at a gate · nothing fixed inside it · carries a 12.5 t pump appliance",
              "Approved Document B, Vol. 2, B5");
            u("hs", "Emergency Vehicle Hardstanding", "EH", "#A33B35", "Paving",
              "carries a 17 t high-reach appliance · no steeper than 1 in 12", "Approved Document B, Vol. 2, B5");
            u("hs", "Service / Delivery Yard", "SY", "#8B7AA8", "Paving",
              "vehicular build-up · left out of walks", "");
            u("hs", "Car Parking Bay", "CB", "#9AA3AD", "Paving",
              "bays 2.4 × 4.8 m (your number) · counted per bay", "");
            u("hs", "Accessible Parking Bay", "AB", "#4F7FC0", "Paving",
              "2.4 × 4.8 m with a 1.2 m zone at both sides and the rear · step-free to an Entrance marker",
              "BS 8300-1:2018");
            u("hs", "Cycle Track", "CT", "#3F8FA0", "Paving",
              "2.0 m one way (your flow) · bollard gap 1.5 m", "DfT LTN 1/20");
            // PE is a zone code, as are SA and MA just below, so Plaza / Event Space, Seating Area
            // and Maintenance Access each gain Usage Zone. Across the list, seven "hs" usages do.
            u("hs", "Plaza / Event Space", "PE", "#CDBF9D", "Paving",
              "where event trucks set up, a vehicular build-up (a switch, per project)", "");
            u("hs", "Seating Area", "SA", "#D3A03F", "Paving",
              "seats per 100 m² against your target", "");
            u("hs", "Play Surface", "PS", "#4F8FC0", "Paving",
              "impact surfacing under play equipment, an option", "EN 1176-1 · EN 1177");
            u("hs", "Maintenance Access", "MA", "#9AA47A", "Paving",
              "build-up for a light vehicle (your number, 3.5 t)", "");
            u("hs", "Terrace", "TE", "#C9A98A", "Paving",
              "on the Usage Plan; no check", "");
            u("hs", "Pool Deck", "PD", "#6FB3C9", "Paving",
              "slip resistance for bare feet (your class; B or C by default)", "DIN 51097");
            u("hs", "Rooftop / Podium", "RP", "#A7A07F", "Paving",
              "build-up weight per m² against the slab’s allowance (the structural engineer’s number)", "");
            // Ramp is offered only to "Flights · Ramp", the last entry of HardKindsOrder.
            u("hs", "Ramp", "RA", "#E0B070", "Flights · Ramp",
              "1 in 20 or gentler; at most 1 in 12 over 2 m, 1 in 15 over 5 m", "Approved Document M, Vol. 1");
            // Code PR appears again in the "ss" pool as Fruit / Productive. Codes are unique
            // within each pool in this list but not across pools. Ids stay distinct because they
            // hash the pool and name, not the code.
            u("hs", "Primary Route Steps", "PR", "#E0A060", "Flights · Steps",
              "rise 150–170 · going 280 or more · 12 risers a flight at most · handrails both sides · tactile at top and bottom", "Approved Document M, Vol. 1");
            u("hs", "Secondary Steps", "SC", "#C89060", "Flights · Steps",
              "rise and going as the project sets (your numbers)", "");
            u("hs", "Seating Steps", "ST", "#D8B04A", "Flights · Steps",
              "counted as seats (600 mm a seat, your number) · a stepped way with a handrail beside", "");
            u("hs", "Feature Steps", "FS", "#B07A50", "Flights · Steps",
              "on the Usage Plan; no check", "");
            u("hs", "Road Edge", "RE", "#7D838A", "Runs · Kerb",
              "upstand 100–125 mm (your number) · counted, the road stays civil", "");
            u("hs", "Drop Crossing", "DC", "#E7D2A8", "Runs · Kerb",
              "flush, 6 mm upstand at most · blister tactile paving both sides", "DfT Guidance on the Use of Tactile Paving Surfaces");
            u("hs", "Vehicle Crossover", "VX", "#9A9EA4", "Runs · Kerb",
              "dropped for vehicles · a vehicular build-up behind it", "");
            u("hs", "Bus Boarding Kerb", "BK", "#6B8FC7", "Runs · Kerb",
              "raised kerb at a Bus Stop marker (your height)", "");
            u("hs", "Cycle Track Edge", "CE", "#4F9FB0", "Runs · Kerb",
              "splayed or low upstand beside a Cycle Track", "DfT LTN 1/20");
            u("hs", "Car Park Edge", "PK", "#A9B0B8", "Runs · Kerb",
              "upstand or wheel stop at the head of each bay", "");
            // Planting Edge is the only usage offered to both Runs · Kerb and Runs · Edging, so
            // its split yields two entries.
            u("hs", "Planting Edge", "PL", "#6B8F4E", "Runs · Kerb|Runs · Edging",
              "holds a bed; no check", "");
            u("hs", "Mowing Edge", "ME", "#8AA56A", "Runs · Edging",
              "flush with the lawn, 100 mm wide at least (your number)", "");
            u("hs", "Path Edge", "PA", "#C3B48F", "Runs · Edging",
              "holds a gravel or bound path; no check", "");
            u("hs", "Tree Pit Surround", "TP", "#3F7D3A", "Runs · Edging",
              "round a tree Used For Street Tree; no check", "");
            u("hs", "Play Surface Edge", "PX", "#5F9FD0", "Runs · Edging",
              "flush with the impact surfacing, no trip", "");
            // Seat Wall is offered to three groups, so the split yields three entries. Parapet /
            // Guarding below leaves out Cladding and gets two.
            u("hs", "Seat Wall", "SW", "#E0B85A", "Runs · Wall|Runs · Coping|Cladding",
              "seat height 450 mm (your number) · counted as seats", "");
            u("hs", "Planter Wall", "PW", "#7FA06A", "Runs · Wall|Runs · Coping|Cladding", "no check", "");
            u("hs", "Retaining Wall", "RW", "#8B8171", "Runs · Wall|Runs · Coping|Cladding",
              "guarding where the drop is over 600 mm (your number)", "Approved Document K");
            u("hs", "Water Edge", "WE", "#5FA9C0", "Runs · Wall|Runs · Coping|Cladding",
              "on the Usage Plan; guarding is the project’s call", "");
            u("hs", "Parapet / Guarding", "PG", "#6B6F78", "Runs · Wall|Runs · Coping",
              "top 1100 mm above the walking level", "Approved Document K");
            u("hs", "Feature Wall", "FW", "#9C5AB8", "Runs · Wall|Runs · Coping|Cladding",
              "on the Usage Plan; may take an uplight", "");
            u("hs", "Boundary Wall", "BW", "#7A7F86", "Runs · Wall|Runs · Coping|Cladding",
              "on the Usage Plan; no check", "");

            // ---------------- what the planting is for (ss) ----------------
            u("ss", "Street Tree", "ST", "#3F7D3A", "Trees",
              "root barrier near a kerb · clear stem over a footway (your number)", "TDAG, Trees in Hard Landscapes");
            // The "ss" usages share the same list as "hs", so their Sort values continue from
            // where the hard usages stopped.
            u("ss", "Avenue", "AV", "#4B7D45", "Trees|Palms|Palm-like",
              "even spacing along its line (your number) · one plant, one size", "");
            // Colour #9C5AB8 is also used by Feature Wall and Feature Planter, so colours are not
            // unique across usages.
            u("ss", "Specimen / Feature", "SF", "#9C5AB8", "Trees|Palms|Palm-like|Shrubs|Ornamental Grass|Cacti & Succulents",
              "may take a Tree Uplight · on the Usage Plan", "");
            u("ss", "Shade Tree", "SH", "#5E9E66", "Trees|Palms",
              "crown over a Seating Area or Play Surface at maturity (your cover %)", "");
            u("ss", "Car Park Shade", "CS", "#6F8F5A", "Trees|Palms",
              "one tree per N bays (your number)", "");
            // Code SC is shared with Secondary Steps in "hs" and Sports Court in "lt", so the code
            // alone does not pick out one usage.
            u("ss", "Screening", "SC", "#2F5F3A", "Trees|Shrubs|Hedges|Climbers|Ornamental Grass",
              "tall enough at maturity", "");
            u("ss", "Windbreak", "WB", "#56724A", "Trees|Hedges",
              "shelters about 5–10 × its height downwind (a rule of thumb)", "");
            u("ss", "Buffer", "BU", "#6B8F4E", "Trees|Shrubs|Hedges",
              "width to the boundary (your number)", "");
            u("ss", "Fruit / Productive", "PR", "#B8863A", "Trees|Palms|Shrubs",
              "kept off paving where fruit drops (your distance)", "");
            u("ss", "Native / Habitat", "NH", "#7A9A3A", "Trees|Shrubs|Hedges|Groundcover|Lawn|Ornamental Grass|Aquatic Plants",
              "counted toward the brief’s habitat share", "");
            u("ss", "Memorial", "MM", "#8A7AA8", "Trees",
              "named on the schedule; no check", "");
            u("ss", "Pool Side", "PO", "#6FB3C9", "Palms|Palm-like",
              "crown clear of the pool edge (your distance)", "");
            // SE here, Seating Planter in "sf" and Security in "lt" all share one code.
            u("ss", "Security Planting", "SE", "#6B6F78", "Shrubs|Hedges|Cacti & Succulents",
              "thorny, under windows and along boundaries", "Secured by Design, Homes");
            u("ss", "Formal Hedge", "FH", "#4B7D45", "Hedges",
              "clipped to its height (your number)", "");
            u("ss", "Low Edge", "LE", "#8AA56A", "Shrubs|Hedges",
              "mature height 600 mm at most (your number)", "");
            u("ss", "Mass Planting", "MP", "#7FAE5A", "Shrubs|Groundcover|Ornamental Grass|Seasonal",
              "density per m² (the area’s)", "");
            u("ss", "Visibility Splay", "VS", "#C0C060", "Shrubs|Groundcover|Ornamental Grass|Lawn",
              "mature height 600 mm at most inside a splay (your number)", "Manual for Streets");
            u("ss", "Sensory / Fragrance", "SN", "#B889C9", "Shrubs|Groundcover|Seasonal",
              "within reach of a path (your distance)", "");
            u("ss", "Slope Stabilisation", "SL", "#8A9F5A", "Shrubs|Groundcover|Lawn|Ornamental Grass",
              "on slopes steeper than 1 in 3 (your number)", "");
            u("ss", "Low Water", "LW", "#C4B27A", "Shrubs|Groundcover|Lawn|Ornamental Grass|Cacti & Succulents",
              "the plant card’s water need is Low", "");
            u("ss", "Rain Garden / Bioswale", "RG", "#4F8FA0", "Shrubs|Groundcover|Lawn|Ornamental Grass|Aquatic Plants",
              "plants that take wet and dry · the m² toward the drainage strategy", "CIRIA C753, The SuDS Manual");
            u("ss", "Under-Tree Planting", "UT", "#5E8F4E", "Groundcover",
              "shade tolerant (the plant card)", "");
            u("ss", "Amenity Lawn", "AL", "#7FBF6A", "Lawn",
              "on the Usage Plan; no check", "");
            u("ss", "Play Lawn", "PY", "#7FBF9A", "Lawn",
              "no shrub inside it · counted toward play", "");
            u("ss", "Sports Turf", "SP", "#5AA04A", "Lawn",
              "the pitch size of its sport (your sport)", "Sport England");
            u("ss", "Event Lawn", "EV", "#A0C070", "Lawn",
              "reinforced where vehicles set up (a switch)", "");
            u("ss", "Green Wall", "GW", "#3F7D3A", "Climbers",
              "its wires or trellis billed in m² (a switch)", "");
            u("ss", "Screening Fence", "FC", "#2F6F4A", "Climbers",
              "tall enough at maturity, along its fence", "");
            // Code PS matches Play Surface in "hs". ZoneCodes holds no PS, so neither of them
            // gains Usage Zone.
            u("ss", "Pergola Shade", "PS", "#6FAE6A", "Climbers",
              "over a Seating Area", "");
            u("ss", "Colour Bed", "CB", "#E07A9A", "Seasonal",
              "changed per season (a note on the schedule)", "");
            u("ss", "Container Display", "CD", "#D08AB0", "Seasonal",
              "inside a planter (the furniture piece’s)", "");
            u("ss", "Water Feature Planting", "WF", "#4F8FC0", "Aquatic Plants",
              "inside a water body’s outline", "");
            u("ss", "Reed Bed / Wetland", "RB", "#3F8F80", "Aquatic Plants",
              "the m² toward the drainage strategy", "CIRIA C753, The SuDS Manual");

            // ---------------- what fills those places (sf) ----------------
            u("sf", "Rest Stop", "RS", "#D3A03F", "Seating",
              "counted in a Seating Area; a bin within a walk", "");
            // Code AR equals Accessible Route's, which is a zone code, but the "sf" pool skips the
            // zone test. This usage is offered to Seating only.
            u("sf", "Accessible Rest", "AR", "#E3B04F", "Seating",
              "every 50 m on a pedestrian route · back and arms · a wheelchair space beside",
              "DfT Inclusive Mobility (2021)");
            u("sf", "Waiting", "WT", "#C09040", "Seating",
              "at a Bus Stop or Drop-off marker (your distance)", "");
            u("sf", "Social Seating", "SO", "#E0A060", "Seating|Tables & picnic",
              "counted in a Seating Area", "");
            u("sf", "Contemplative", "CT", "#B8A070", "Seating",
              "away from Play and Event (your distance)", "");
            u("sf", "Event Seating", "EV", "#C0703A", "Seating",
              "counted toward the event capacity (your number)", "");
            u("sf", "Play Supervision", "PV", "#6F9FC8", "Seating",
              "within sight of a Play Surface (your distance)", "");
            u("sf", "Litter", "LI", "#7A6A4F", "Bins",
              "within a walk of each seat and Entrance, 25 m (your number)", "");
            u("sf", "Recycling", "RC", "#3F8F60", "Bins",
              "beside a Litter bin", "");
            u("sf", "Dog Waste", "DW", "#8B5A3A", "Bins",
              "at park Gates and along lawns (your number)", "");
            u("sf", "Cigarette", "CG", "#6B6F78", "Bins",
              "kept away from an Entrance marker (your distance)", "");
            // A furniture usage may be offered to several groups; this one gets three.
            u("sf", "Fire Route Barrier (Removable)", "FB", "#C8574F", "Bollards|Planters|Gates & Barriers",
              "may stand across a Fire Access Route · its size says removable",
              "Approved Document B, Vol. 2, B5");
            u("sf", "Vehicle Barrier (Fixed)", "VB", "#8A8F96", "Bollards|Gates & Barriers",
              "gap 1.2 m at most (your number) · never across a Fire Access Route", "");
            u("sf", "Hostile Vehicle Mitigation", "HV", "#4A4F58", "Bollards|Planters",
              "its size carries an impact rating · gap 1.2 m at most", "IWA 14-1 · PAS 68");
            u("sf", "Pedestrian Guidance", "PG", "#B7AD98", "Bollards",
              "gap 1.2 m at least for a wheelchair (your number)", "DfT Inclusive Mobility (2021)");
            u("sf", "Cycle Stand Guard", "CS", "#3F8FA0", "Bollards",
              "at the end of a row of cycle stands", "");
            u("sf", "Feature Planter", "FP", "#9C5AB8", "Planters",
              "on the Usage Plan", "");
            u("sf", "Screening Planter", "SP", "#2F5F3A", "Planters",
              "its plants tall enough at maturity", "");
            u("sf", "Tree Planter", "TR", "#3F7D3A", "Planters",
              "soil volume for its tree (your m³ per tree)", "TDAG, Trees in Hard Landscapes");
            u("sf", "Seating Planter", "SE", "#D8B04A", "Planters",
              "its seat edge counted", "");
            u("sf", "Short Stay", "SH", "#3F8FA0", "Cycle parking",
              "close to an Entrance marker (your distance) · stands 1.0 m apart", "DfT LTN 1/20");
            u("sf", "Long Stay", "LG", "#2F6F80", "Cycle parking",
              "covered: a shelter over it", "DfT LTN 1/20");
            u("sf", "Visitor", "VI", "#5FA0B0", "Cycle parking",
              "counted against the project’s target", "");
            u("sf", "Accessible Cycle", "AC", "#4F7FC0", "Cycle parking",
              "a share of stands take non-standard cycles (your %)", "DfT LTN 1/20");
            u("sf", "Picnic", "PI", "#C9A060", "Tables & picnic",
              "counted as seats (its size’s seats)", "");
            u("sf", "Café / Dining", "CF", "#D08A50", "Tables & picnic",
              "counted as seats; kept off a Fire Access Route", "");
            u("sf", "Work Table", "WK", "#A08A60", "Tables & picnic",
              "no check", "");
            u("sf", "Accessible Table", "AT", "#4F7FC0", "Tables & picnic",
              "a wheelchair place at the table", "BS 8300-1:2018");
            // SS is a zone code, but in the "sf" pool it adds nothing, so Shade & shelters stays
            // the only group.
            u("sf", "Shade Over Seating", "SS", "#B8A070", "Shade & shelters",
              "covers a Seating Area (your cover %)", "");
            u("sf", "Shade Over Play", "SL", "#5F8FC0", "Shade & shelters",
              "covers a Play Surface (your cover %)", "");
            u("sf", "Bus Shelter", "BS", "#6B8FC7", "Shade & shelters",
              "at a Bus Stop marker", "");
            u("sf", "Car Park Canopy", "CC", "#9AA3AD", "Shade & shelters",
              "over Car Parking Bays", "");
            u("sf", "Waiting Shelter", "WS", "#A08A60", "Shade & shelters",
              "at a Drop-off or Gate marker", "");
            u("sf", "Footway Tree Pit", "PT", "#6B8F4E", "Tree grilles",
              "slots safe for heels and canes (your width)", "");
            u("sf", "Trafficked Tree Pit", "TT", "#5A5F66", "Tree grilles",
              "load class C250 or more", "EN 124");
            // The same name appears in the "lt" pool. IdOf mixes in the pool, so the two
            // Wayfinding usages keep separate ids.
            u("sf", "Wayfinding", "WF", "#7FD08A", "Signage",
              "at each Entrance marker and junction of walks", "");
            u("sf", "Regulatory", "RG", "#C8574F", "Signage",
              "the highway authority’s: counted only", "");
            u("sf", "Interpretive", "IN", "#9C8AB8", "Signage",
              "no check", "");
            u("sf", "Identity", "ID", "#D3A03F", "Signage",
              "at each Entrance marker", "");
            u("sf", "Warning / Safety", "WN", "#E0A030", "Signage",
              "no check", "");
            // The en dash in the name is part of the hashed text, so retyping it as a hyphen would
            // change this usage's id.
            u("sf", "Toddler Play (0–5)", "TD", "#8FC1FF", "Play Equipment",
              "a LAP: 100 m² of activity within 100 m walk", "Fields in Trust");
            u("sf", "Junior Play (5–12)", "JN", "#4F8FC0", "Play Equipment",
              "a LEAP: 400 m² within 400 m walk", "Fields in Trust");
            u("sf", "Youth (12+)", "YT", "#2F5C8F", "Play Equipment",
              "a NEAP: 1000 m² within 1000 m walk", "Fields in Trust");
            u("sf", "Inclusive Play", "IP", "#7F9FE0", "Play Equipment",
              "step-free to it · a transfer point", "BS 8300-1:2018");
            u("sf", "Outdoor Fitness", "FT", "#5F7FA0", "Play Equipment",
              "its impact area, as play", "EN 16630");
            u("sf", "Drinking Water", "DR", "#5FA9C0", "Drinking & Water",
              "one within a walk of play and seating (your distance) · step-free",
              "BS 8300-1:2018");
            u("sf", "Bottle Refill", "BR", "#4F8FA0", "Drinking & Water",
              "no check", "");
            // Water Feature also appears in "lt", and each keeps its own id and its own Sort.
            u("sf", "Water Feature", "WE", "#3F7FB0", "Drinking & Water",
              "its edge against a Play Surface (your distance)", "");

            // ---------------- where the light is (lt) ----------------
            u("lt", "Amenity Path", "AP", "#E8C66A", "Bollard Lights|Pole Lights|Linear LED|Wall-mounted",
              "P-class average over its area, P4 by default", "BS 5489-1 · EN 13201-2");
            // The "lt" usages are appended last, so they take the highest Sort values in the list.
            u("lt", "Road / Carriageway", "RD", "#B0B4BA", "Pole Lights",
              "counted, never checked: road lighting is civil (M-class)", "EN 13201-2");
            u("lt", "Car Park", "CP", "#9AA3AD", "Pole Lights|Wall-mounted",
              "5 lx light traffic · 10 medium · 20 heavy", "EN 12464-2");
            u("lt", "Security", "SE", "#6B8FC7", "Wall-mounted|Pole Lights|Bollard Lights",
              "one within 6 m of each Entrance marker (your number)", "");
            u("lt", "Feature / Accent", "FT", "#C77DD1", "Uplights|Linear LED|Feature|Wall-mounted",
              "left out of the estimate", "");
            u("lt", "Tree Uplight", "TU", "#9FD08A", "Uplights",
              "under the crown of a Specimen or Avenue tree", "");
            u("lt", "Façade", "FA", "#D9A0E0", "Uplights|Wall-mounted|Linear LED",
              "on the architect’s wall: counted only", "");
            u("lt", "Wayfinding", "WA", "#7FD08A", "Bollard Lights|Linear LED|Uplights",
              "along the walk to each Entrance marker", "");
            u("lt", "Step and Handrail", "SH", "#E0A060", "Linear LED|Wall-mounted",
              "each flight of a Steps area lit", "");
            // Source may hold more than one reference joined in one string. It is kept as a single
            // value and never split.
            u("lt", "Emergency Egress", "EE", "#C8574F", "Wall-mounted|Bollard Lights|Pole Lights",
              "1 lx along the escape route’s centre line", "BS 5266-1 · EN 1838");
            u("lt", "Play Area", "PL", "#4F8FC0", "Pole Lights|Bollard Lights",
              "counted over a Play Surface", "");
            u("lt", "Sports Court", "SC", "#5AA04A", "Pole Lights",
              "the class of its sport (your class)", "EN 12193");
            u("lt", "Event", "EV", "#E07A9A", "Pole Lights|Feature|Linear LED",
              "switched apart; left out of the estimate", "");
            // This is the last call of the list, so this usage's Sort is one less than the
            // returned list's Count.
            u("lt", "Water Feature", "WT", "#5FA9C0", "Feature|Uplights",
              "the fitting’s IP rating is IP68", "");

            // The list comes back in call order, so each item's list position equals its Sort.
            return o;
        }

        // The street's own designations.
        public static readonly string[] ZoneCodes =
        { "FR", "PF", "AR", "SS", "PE", "MA", "SA" };

        // The groups the fixed hard kinds are filed under, in order.
        public static readonly string[] HardKindsOrder =
        { "Paving", "Cladding", "Runs · Kerb", "Runs · Edging",
          "Runs · Coping", "Runs · Wall", "Flights · Steps", "Flights · Ramp" };
    }
}
