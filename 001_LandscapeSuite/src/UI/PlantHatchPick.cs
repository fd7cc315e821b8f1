using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    // The plant's own hatch, picked through the one picker the suite keeps.
    internal static class PlantHatchPick
    {
        public const string BaseHatch = "Plant Hatch";
        public const string WornTitle = "Another Plant Wears It";
        public const string UseItAnyway = "Use It Anyway";
        public const string PickAnother = "Pick Another";

        // True when the plant stands under Softscape and its picker kind,
        // given or read, is hatch; a kind that cannot be read leaves the old
        // picker to ask.
        internal static bool PicksHatch(BlockDef def, IList<Category> cats, string onlyKind = null)
        {
            if (def == null || cats == null) return false;
            if (!UnderSoftscape(def.CategoryId, cats)) return false;
            // An explicit kind skips reading the palette, so only the palette read can throw here.
            try { return (onlyKind ?? SuitePalette.PickerKind(def, cats)) == "hatch"; }
            catch (Exception ex) { Fault.Note("PlantHatchPick.PicksHatch — the kind was not read; the old picker asks", ex); return false; }
        }

        // The shelf's root is Softscape's: the chain is climbed to its root.
        internal static bool UnderSoftscape(string categoryId, IList<Category> cats)
        {
            Category root = Root(categoryId, cats);
            return root != null && string.Equals(root.Name, "Softscape", StringComparison.OrdinalIgnoreCase);
        }

        // The topmost category the chain of rows names, climbed at most
        // twelve steps: a category the list does not hold ends the climb
        // where it is.
        static Category Root(string categoryId, IList<Category> cats)
        {
            if (cats == null) return null;
            Category root = null;
            string id = categoryId;
            // Twelve steps bound the climb, so a parent chain that loops back on itself still
            // ends.
            for (int guard = 0; guard < 12 && !string.IsNullOrEmpty(id); guard++)
            {
                Category c = cats.FirstOrDefault(x => x != null && x.Id == id);
                // A missing parent stops the climb at the last category found, and that category
                // is taken as the root.
                if (c == null) break;
                root = c;
                id = c.ParentId;
            }
            return root;
        }

        // The plant's own shelf, for the picker's ask line.
        internal static string ShelfName(BlockDef def, IList<Category> cats)
        {
            Category own = def == null || cats == null ? null : cats.FirstOrDefault(x => x != null && x.Id == def.CategoryId);
            return own == null || string.IsNullOrEmpty(own.Name) ? "This Shelf" : own.Name;
        }

        // What the plant's hatch sheet offers: this project's own hatches
        // first, then the handed-in ones, then the root category's pool, each
        // hatch once. Null rows, rows without a pattern and rows without an
        // id do not count.
        internal static List<CategorySymbol> Offer(IEnumerable<CategorySymbol> projectOwn, IEnumerable<CategorySymbol> handedIn, IEnumerable<CategorySymbol> rootPool)
        {
            var list = new List<CategorySymbol>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // The source order sets priority: a hatch id already taken from an earlier source is
            // skipped later, so the project's own row is the one kept.
            foreach (IEnumerable<CategorySymbol> src in new[] { projectOwn, handedIn, rootPool })
            {
                if (src == null) continue;
                foreach (CategorySymbol s in src)
                {
                    if (s == null || !s.IsHatch || string.IsNullOrEmpty(s.HatchPattern)) continue;
                    // A hatch with a null id never makes the list.
                    if (s.Id != null && ids.Add(s.Id)) list.Add(s);
                }
            }
            return list;
        }

        // The work's own load: the project's hatch library, and the root
        // category's own pool behind it.
        internal static List<CategorySymbol> Offer(BlockDef def, IList<Category> cats, IEnumerable<CategorySymbol> handedIn, out HashSet<string> projectOwnIds)
        {
            projectOwnIds = new HashSet<string>(StringComparer.Ordinal);
            List<CategorySymbol> own = null, pool = null;

            try
            {
                // Each load is tried on its own, so a failed read drops only that source and the
                // rest is still offered.
                own = (Db.GetJobOnlySymbols() ?? new List<CategorySymbol>()).Where(s => s != null && s.IsHatch).ToList();
                foreach (CategorySymbol s in own) if (s.Id != null) projectOwnIds.Add(s.Id);
            }
            catch (Exception ex) { Fault.Note("PlantHatchPick.Offer — this project's own hatches are not listed", ex); }

            try
            {
                Category root = Root(def == null ? null : def.CategoryId, cats);
                if (root != null) pool = Db.GetCategorySymbols(root.Id);
            }
            catch (Exception ex) { Fault.Note("PlantHatchPick.Offer — the hatch pool was not read", ex); }

            return Offer(own, handedIn, pool);
        }

        // Who wears each offered hatch: this plant is not its own rival; a
        // plant on another row that wears it is, when it is present (or no
        // present set is given), and so is each claim handed in.
        internal static Dictionary<string, List<string>> WornBy(BlockDef plant, IEnumerable<CategorySymbol> offered, IEnumerable<BlockDef> blocks,
            HashSet<string> present, Dictionary<string, List<string>> claims)
        {
            var byHatch = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            Action<Dictionary<string, List<string>>, string, string> add = (d, k, who) =>
            {
                if (string.IsNullOrEmpty(k) || string.IsNullOrWhiteSpace(who)) return;
                List<string> v; if (!d.TryGetValue(k, out v)) { v = new List<string>(); d[k] = v; } if (!v.Contains(who)) v.Add(who);
            };
            var offered_ = (offered ?? new List<CategorySymbol>()).Where(s => s != null && s.Id != null).ToList();
            var byId = new HashSet<string>(offered_.Select(s => s.Id), StringComparer.Ordinal);

            if (blocks != null)
            {
                foreach (BlockDef b in blocks)
                {
                    if (b == null || string.IsNullOrEmpty(b.SymbolId) || !byId.Contains(b.SymbolId)) continue;
                    if (plant != null && b.Id == plant.Id) continue;
                    // A null present set means every plant counts; otherwise only plants whose
                    // count key appears in it do.
                    if (present != null && !present.Contains(CountEngine.KeyOf(b))) continue;
                    add(byHatch, b.SymbolId, b.Name);
                }
            }
            if (claims != null)
                foreach (KeyValuePair<string, List<string>> kv in claims)
                {
                    if (!byId.Contains(kv.Key) || kv.Value == null) continue;
                    foreach (string who in kv.Value) add(byHatch, kv.Key, who);
                }

            // Through the pattern it draws rather than the id: hatches that
            // draw the same pattern share their wearers.
            var byPattern = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Wearers are merged by pattern, ignoring case, so if hatch A and hatch B both draw
            // the same pattern, a plant wearing A also shows up on B.
            foreach (CategorySymbol s in offered_)
                if (byHatch.TryGetValue(s.Id, out List<string> who)) foreach (string w in who) add(byPattern, s.HatchPattern, w);
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (CategorySymbol s in offered_)
                if (byPattern.TryGetValue(s.HatchPattern ?? "", out List<string> who) && who.Count > 0)
                    result[s.Id] = new List<string>(who);
            return result;
        }

        // The plant's hatch as it renders: its own booking if it has one, else
        // the hatch symbol it wears.
        internal static AllocatedHatch CurrentLook(BlockDef def)
        {
            if (def == null) return null;
            // The plant's own booking takes priority over the symbol it wears.
            AllocatedHatch owned = BaseHatchLook.Of(def.Id);
            if (owned != null) return owned;
            try
            {
                CategorySymbol s = string.IsNullOrEmpty(def.SymbolId) ? null : Db.GetCategorySymbol(def.SymbolId);
                if (s == null || !s.IsHatch || string.IsNullOrEmpty(s.HatchPattern)) return null;
                // A symbol with a scale of zero or less renders at scale 1.
                return new AllocatedHatch { Slot = 0, Pattern = s.HatchPattern,
                    Scale = s.HatchScale > 0 ? s.HatchScale : 1,
                    Angle = s.HatchAngle, Color = s.HatchColor };
            }
            catch (Exception ex) { Fault.Note("PlantHatchPick.CurrentLook — the symbol worn was not read", ex); return null; }
        }

        internal static string Title(string plant, string slot)
        {
            return "Pick a Hatch  |  Plant Hatch  ·  " + plant;
        }

        // A chip's badge: the first word of the first wearer's name, the rest
        // counted, so a chip stays one row of text.
        internal static string Badge(IList<string> names)
        {
            if (names == null || names.Count == 0) return "";
            string first = (names[0] ?? "").Trim();
            int cut = first.IndexOf(' ');
            // A leading space yields IndexOf 0 and the name is kept whole; but it is trimmed
            // first, so this only cuts at an inner space: "Acer rubrum" with two others gives
            // "Acer +2".
            if (cut > 0) first = first.Substring(0, cut);
            return names.Count == 1 ? first
                : first + " +" + (names.Count - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Who else wears a hatch, read out in full: "A", "A and B",
        // "A, B and C".
        internal static string UsedByWords(IList<string> names)
        {
            if (names == null || names.Count == 0) return "";
            if (names.Count == 1) return names[0];
            // Three names give "A, B and C": every name but the last is joined by commas, then
            // "and" comes before the last.
            return string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        // A chip's card line, the hatch's full word: who else wears it on
        // this project.
        internal static string UsedByLine(IList<string> names)
        {
            return names == null || names.Count == 0 ? "free: nothing else on this project wears it" : UsedByWords(names);
        }

        // The modal's question, for one wearer or for many.
        internal static string WornQuestion(IList<string> names)
        {
            if (names == null || names.Count == 0) return "";
            return names.Count == 1
                ? names[0] + " wears it too: the two will look the same in the drawing and the legend."
                : UsedByWords(names) + " wear it too: they will all look the same in the drawing and the legend.";
        }

        static bool ShowWornAsk(Window owner, IList<string> names)
        {
            return BuildWornAsk(owner, names).ShowDialog() == true;
        }

        // The modal built on its own, with Pick Another as the default button.
        internal static AskWindow BuildWornAsk(Window owner, IList<string> names)
        {
            var w = new AskWindow(owner, WornTitle, null, UseItAnyway);
            w.Width = 420;
            w.Para(WornQuestion(names));
            w.Stay.Content = PickAnother;
            // Pick Another is made the default and takes focus, so pressing Enter does not accept
            // a shared hatch.
            w.Stay.IsDefault = true;
            w.Go.IsDefault = false;
            // A focus failure is swallowed, so the dialog still opens.
            w.Loaded += (_, __) => { try { w.Stay.Focus(); } catch { } };
            return w;
        }

        // The plant's picker shown modally; what it picked comes back as a
        // Choice, or null.
        internal static Choice Ask(Window owner, BlockDef def, IList<Category> cats,
            IEnumerable<CategorySymbol> handedIn, HashSet<string> present, Dictionary<string, List<string>> claims,
            string slot, string ask)
        {
            if (def == null) return null;
            HatchPickWindow picker = Build(def, cats, handedIn, present, claims, slot, ask);
            // A failure setting the owner still lets the picker open, just without an owner.
            if (owner != null) { try { picker.Owner = owner; } catch { } }
            // A confirmed close without a chosen symbol counts the same as a cancel.
            if (picker.ShowDialog() != true || picker.Chosen == null) return null;
            return new Choice { Symbol = picker.Chosen, Scale = picker.PickScale,
                Angle = picker.PickAngle, Transparency = picker.PickTransparency,
                JoinedLibrary = picker.JoinedLibrary, PaperMm = picker.PickPaperMm };
        }

        // The plant's own picker window, built here so a caller can also show
        // it itself.
        internal static HatchPickWindow Build(BlockDef def, IList<Category> cats,
            IEnumerable<CategorySymbol> handedIn, HashSet<string> present, Dictionary<string, List<string>> claims,
            string slot, string ask)
        {
            HashSet<string> own;
            List<CategorySymbol> offered = Offer(def, cats, handedIn, out own);
            List<BlockDef> blocks = null;
            try { blocks = Db.BlocksJobFirst(); } catch (Exception ex) { Fault.Note("PlantHatchPick — who wears what was not read; every hatch shows free", ex); }
            Dictionary<string, List<string>> worn = WornBy(def, offered, blocks, present, claims);
            AllocatedHatch look = CurrentLook(def);
            var picker = new HatchPickWindow(string.IsNullOrEmpty(slot) ? BaseHatch : slot,
                def.Name, ask, look == null ? null : look.Pattern);
            return picker.ForPlant(def.Name, ShelfName(def, cats), offered, worn, own, look, def.SymbolId, ask);
        }

        // True when a pick leaves the plant its own row: a hatch row it
        // already had, a paper size, or a scale, an angle or a transparency
        // other than the symbol's own. A plain pick keeps the look its
        // category packed it with.
        internal static bool NeedsOwnRow(AllocatedHatch owned, CategorySymbol sym, double scale, double angle, int transparency, double paperMm = 0)
        {
            // Once a plant has its own row, every later pick writes that row rather than going
            // back to the packed hatch.
            if (owned != null) return true;
            if (paperMm > 0) return true;
            if (sym == null) return false;
            double baseScale = sym.HatchScale > 0 ? sym.HatchScale : 1;
            // The scale is compared relatively and the angle absolutely, so the round-off from a
            // stored value does not create an own row; any transparency at all does.
            return Math.Abs(baseScale - scale) > 1e-9 * Math.Max(1, Math.Abs(baseScale))
                || Math.Abs(sym.HatchAngle - angle) > 1e-6
                || transparency != 0;
        }

        // The hatch a pick leaves, as the plant booking holds it.
        internal static AllocatedHatch LookOf(Choice c, AllocatedHatch owned)
        {
            if (c == null || c.Symbol == null) return null;
            return new AllocatedHatch { Slot = 0, Pattern = c.Symbol.HatchPattern,
                Scale = c.Scale > 0 ? c.Scale : 1, Angle = c.Angle,
                Color = c.Symbol.HatchColor ?? (owned == null ? null : owned.Color),
                Transparency = c.Transparency,
                // An own row already there keeps its anchor.
                OriginX = owned == null ? 0 : owned.OriginX,
                OriginY = owned == null ? 0 : owned.OriginY,
                PaperMm = c.PaperMm > 0 ? c.PaperMm : 0, PaperTyped = c.PaperMm > 0 };
        }

        // The hatch row a pick leaves on the plant, or null where the plant
        // keeps the hatch its category packed it with.
        internal static AllocatedHatch RowFor(BlockDef def, Choice c)
        {
            if (def == null || c == null || c.Symbol == null) return null;
            AllocatedHatch owned = BaseHatchLook.Of(def.Id);
            return NeedsOwnRow(owned, c.Symbol, c.Scale, c.Angle, c.Transparency, c.PaperMm) ? LookOf(c, owned) : null;
        }

        // The worn-too question, held as a delegate so it can be swapped.
        internal static Func<Window, IList<string>, bool> AskWornToo = ShowWornAsk;

        // Sets the plant's symbol to the pick and writes its look.
        internal static AllocatedHatch Keep(BlockDef def, Choice c)
        {
            if (def == null || c == null || c.Symbol == null) return null;
            // The database is written before the in-memory definition, so a failed write leaves
            // def unchanged.
            Db.SetBlockSymbol(def.Id, c.Symbol.Id);
            def.SymbolId = c.Symbol.Id;
            return WriteLook(def, c);
        }

        // The pick's look alone: the booking, or the packed hatch above it.
        internal static AllocatedHatch WriteLook(BlockDef def, Choice c)
        {
            if (def == null || c == null || c.Symbol == null) return null;
            AllocatedHatch owned = RowFor(def, c);
            if (owned != null)
            {
                // The paper size is written after the look on the same row; a paper size of zero
                // is written too, clearing any earlier one.
                Db.SetBlockHatch(def.Id, "", 0, owned.Pattern, owned.Scale, owned.Angle, owned.Color, owned.Transparency);
                Db.SetBlockHatchPaper(def.Id, "", 0, owned.PaperMm);
                return owned;
            }
            // Without an own row, any hatch the plant still carries is brought
            // back to the symbol's.
            try
            {
                // A failed sync is only logged, and the pick itself still stands.
                HatchPlacer.SyncOwnedHatchToSymbol(def, c.Symbol);
            }
            catch (Exception ex) { Fault.Note("PlantHatchPick.Keep — the plant's own hatch row kept its look", ex); }
            return null;
        }

        // The scale a hatch row pins, for the card's own load: a row that
        // names a paper size is the scale that size comes to in the sheet's
        // own drawing.
        internal static double EffectiveScale(AllocatedHatch row, CategorySymbol sym)
        {
            // A paper size wins over the stored scale whenever the conversion gives a positive
            // value; a read that fails falls back to 1 for that factor.
            if (row.PaperMm > 0)
            {
                double den = 1, mmPerUnit = 1;
                try { den = HatchPickWindow.ReadDen == null ? 1 : HatchPickWindow.ReadDen(); } catch { den = 1; }
                try { mmPerUnit = ThumbnailService.MmPerDrawingUnit(); } catch { mmPerUnit = 1; }
                double fromPaper = HatchPaper.ModelScale(row.PaperMm, PatHatch.PeriodOf(row.Pattern), den, mmPerUnit);
                if (fromPaper > 0) return fromPaper;
            }
            // A stored scale of zero or less falls back to the symbol's own scale.
            return row.Scale > 0 ? row.Scale : sym.HatchScale;
        }

        // The hatch a booking names, set over the symbol: the symbol's id and
        // name with the row's pattern, scale, angle and colour.
        internal static CategorySymbol Effective(CategorySymbol sym, AllocatedHatch row)
        {
            if (sym == null || row == null) return sym;
            return new CategorySymbol { Id = sym.Id, CategoryId = sym.CategoryId, Name = sym.Name,
                Kind = "hatch", SourceRelPath = sym.SourceRelPath, ThumbPath = sym.ThumbPath,
                HatchPattern = row.Pattern, HatchScale = EffectiveScale(row, sym), HatchAngle = row.Angle,
                HatchColor = row.Color ?? sym.HatchColor };
        }

        // What a pick came to: the hatch symbol, with the scale, angle,
        // transparency and paper size as the picker set them.
        internal sealed class Choice
        {
            public CategorySymbol Symbol;
            public double Scale = 1;
            public double Angle;
            public int Transparency;
            public bool JoinedLibrary;
            public double PaperMm;
        }
    }
}
