using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    // One piece of furniture as the Placing panel sees it — a row whose type the user chooses,
    // then a way of placing, then how much to spread.
    //
    // Each row carries just what placing needs: the name and size a person recognises, the code,
    // the model that draws it, and what spreads it.
    //
    // A row is one list item — the kind of thing — and KEY is its identity. A name is not a kind:
    // two things can share one.
    /// <summary>
    /// Placing type.
    /// </summary>
    public sealed class PlacingType
    {
        /// <summary>
        /// Gets or sets the item identifier.
        /// </summary>
        public string ItemId { get; set; }          // the schedule row
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        public string Size { get; set; }
        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Gets or sets the placed count.
        /// </summary>
        public double Placed { get; set; }
        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string Domain { get; set; }
        /// <summary>
        /// Gets or sets the size said.
        /// </summary>
        public string SizeSaid { get; set; }        // the nursery's own words for the size — their containers and names, say
                                              // "PB7", never a number of litres. Shown; Size stays the
                                              // measure, and KEY stays on it.
        // The nursery's own code for THIS size of THIS plant, when the schedule row carries one
        // for the size as well as the plant. Null whenever the order has no code of its own.
        /// <summary>
        /// Gets or sets the order code.
        /// </summary>
        public string OrderCode { get; set; }
        /// <summary>
        /// Gets or sets the sym def.
        /// </summary>
        public LandscapeSuite.Data.BlockDef SymDef { get; set; }
        public string SymbolName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether needs symbol.
        /// </summary>
        public bool NeedsSymbol { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether is hatch.
        /// </summary>
        public bool IsHatch { get; set; }            // a hatch fill: LSPLACE can't draw it; LSFILL paints it
        /// <summary>
        /// Gets or sets the draw as.
        /// </summary>
        public string DrawAs { get; set; }           // a hatch's code: what it draws
        /// <summary>
        /// Gets or sets a value indicating whether generic.
        /// </summary>
        public bool Generic { get; set; }            // a hatch picked as itself, not as what it reads as

        /// <summary>
        /// Gets or sets the layer.
        /// </summary>
        public string Layer { get; set; }
        /// <summary>
        /// Gets or sets the spread m.
        /// </summary>
        public double SpreadM { get; set; }          // real metres at maturity
        /// <summary>
        /// Gets or sets the spread why.
        /// </summary>
        public string SpreadWhy { get; set; }        // the reckoning, shown
        /// <summary>
        /// Gets or sets the install spread m.
        /// </summary>
        public double InstallSpreadM { get; set; }
        /// <summary>
        /// Gets or sets the growth.
        /// </summary>
        public string Growth { get; set; }
        /// <summary>
        /// Gets or sets the density per m2.
        /// </summary>
        public double DensityPerM2 { get; set; }     // 0 = not a ground cover, kept single
        /// <summary>
        /// Gets or sets the density why.
        /// </summary>
        public string DensityWhy { get; set; }
        /// <summary>
        /// Gets or sets the opening mm.
        /// </summary>
        public double OpeningMm { get; set; }        // an opening's clear width in mm. 0 on anything that is not an opening.

        // Whether this piece is a set; PlacingSets decides.
        /// <summary>
        /// Gets a value indicating whether set.
        /// </summary>
        public bool IsSet { get { return PlacingSets.IsSet(this); } }

        // The plant's own book. Null where the schedule named no plant, or named one the
        // archive does not carry.
        /// <summary>
        /// Gets or sets the piece.
        /// </summary>
        public PieceFacts Piece { get; set; }

        // The schedule columns this row was chosen by.
        /// <summary>
        /// Gets or sets the road.
        /// </summary>
        public string Road { get; set; }            // "NATU" — the paving code
        /// <summary>
        /// Gets or sets the pick.
        /// </summary>
        public string Pick { get; set; }            // "Pavin" — the family
        /// <summary>
        /// Gets or sets the shelf.
        /// </summary>
        public string Shelf { get; set; }           // "Gar" — the part drawn them
        /// <summary>
        /// Gets or sets the picture.
        /// </summary>
        public string Picture { get; set; }         // "INSET BRUSH BOX GARDEN BED" — the drawing direction

        // The photo this row's block cut from the catalogue picture.
        /// <summary>
        /// Gets or sets the photo.
        /// </summary>
        public string Photo { get; set; }

        /// <summary>
        /// Gets or sets the no symbol yet.
        /// </summary>
        public bool NoSymbolYet { get; set; }

        // What the piece is called with the number of the way it goes in — "4 placed", or
        // "a set of 5 × 13.8 L".
        /// <summary>
        /// Gets or sets the placed words.
        /// </summary>
        public string PlacedWords { get; set; }

        // The piece's sort. It lives in one place, PlacingKinds, so every view says the same.
        /// <summary>
        /// Gets the kind.
        /// </summary>
        public string Kind { get { return PlacingKinds.Of(this); } }

        /// <summary>
        /// Forms or returns key.
        /// </summary>
        public string Key { get { return KeyOf(ItemId, Size); } }
        /// <summary>
        /// Forms or returns key of.
        /// </summary>
        /// <param name="itemId">The schedule row's id.</param>
        /// <param name="size">Size.</param>
        /// <returns>The result.</returns>
        public static string KeyOf(string itemId, string size)
        {
            // Trims the size but not the id, so "12| 450" and "12|450" are one key; a null size
            // keys as "12|". Two rows that share a name and size but not an id stay two kinds.
            return itemId + "|" + (size ?? "").Trim();
        }

        // What a person reads instead of the number. Without the nursery's own words the
        // displays fall back to converting the number.
        /// <summary>
        /// Gets the size shown.
        /// </summary>
        public string SizeShown
        {
            get
            {
                var said = (SizeSaid ?? "").Trim();
                // Falls back to the size worked out from Name and Size only when the nursery's
                // words are empty or only spaces; a SizeSaid of "  " counts as none.
                return said.Length > 0 ? said : FurnitureSizes.WithoutName(Name, Size);
            }
        }

        // The size and the nursery's order code written together — one place, so the words
        // are uttered once. The code is left out when it says the same as the size.
        /// <summary>
        /// Gets the size and order.
        /// </summary>
        public string SizeAndOrder
        {
            get
            {
                var size = SizeShown;
                var order = (OrderCode ?? "").Trim();
                // An order code that reads the same as the size, ignoring case, is dropped, so
                // "PB7" over "PB7" is said once.
                if (order.Length == 0 || string.Equals(order, size, StringComparison.OrdinalIgnoreCase))
                {
                    return size;
                }

                // With no size to show the code stands alone, rather than opening with a stray " ·
                // ".
                return size.Length > 0 ? size + " · " + order : order;
            }
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        public string Title
        {
            get
            {
                var name = (Name ?? "").Trim();
                var size = SizeShown;
                // An empty size leaves just the trimmed name, with no trailing space.
                return size.Length > 0 ? name + " " + size : name;
            }
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public string Label
        {
            get
            {
                var bits = new System.Collections.Generic.List<string> { Title };
                if (!string.IsNullOrWhiteSpace(Code))
                {
                    bits.Add(Code.Trim());
                }

                // A set shows the word "Set" in place of its count; any other piece shows Placed
                // with up to two decimals in invariant culture, so 4.5 reads "4.5" on every
                // machine and 4 reads "4".
                if (IsSet)
                {
                    bits.Add("Set");
                }
                else
                {
                    bits.Add(Placed.ToString("0.##", CultureInfo.InvariantCulture));
                }

                return string.Join(" · ", bits);
            }
        }

        public override string ToString()
        {
            // Lists and pickers that call ToString show the full label.
            return Label;
        }

        /// <summary>
        /// Gets or sets the water step; -1 when not set.
        /// </summary>
        public double WaterStep { get; set; } = -1;

        // TRUE when O is this same piece — same schedule row and same size.
        /// <summary>
        /// Returns the result.
        /// </summary>
        /// <param name="o">O.</param>
        /// <returns>The result.</returns>
        public bool SameAs(PlacingType o)
        {
            // Compares by Key alone, so the same id and size are the same piece whatever the name
            // or code says. Null is never the same.
            return o != null && string.Equals(Key, o.Key, StringComparison.Ordinal);
        }
    }

    // The candidate list, in the order it ought to be seen in.
    /// <summary>
    /// Placing types.
    /// </summary>
    public static class PlacingTypes
    {
        // The candidates in the order the panel shows them: recent first, then by name and size.
        /// <summary>
        /// Returns the candidates in order.
        /// </summary>
        /// <param name="all">All.</param>
        /// <param name="recentKeys">Recent keys.</param>
        /// <returns>The result.</returns>
        public static List<PlacingType> Order(IEnumerable<PlacingType> all, IList<string> recentKeys)
        {
            // Null entries are dropped first, so the sort below never reads a null row.
            var list = (all ?? Enumerable.Empty<PlacingType>()).Where(t => t != null).ToList();
            var rank = new Dictionary<string, int>(StringComparer.Ordinal);
            if (recentKeys != null)
            {
                for (int i = 0; i < recentKeys.Count; i++)
                {
                    // Only the first place a key appears in the recent list counts; a later repeat
                    // does not move it down. Empty keys are skipped.
                    if (!string.IsNullOrEmpty(recentKeys[i]) && !rank.ContainsKey(recentKeys[i]))
                    {
                        rank[recentKeys[i]] = i;
                    }
                }
            }

            // Recent rows come in recent order; everything else gets int.MaxValue and falls after
            // them, by name and then size, ignoring case. For example recent ["b|1","a|2"] puts
            // b|1 first, a|2 second, then the rest alphabetically. OrderBy is stable, so exact
            // ties keep their input order.
            return list
                .OrderBy(t => { int r; return rank.TryGetValue(t.Key, out r) ? r : int.MaxValue; })
                .ThenBy(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Size ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
