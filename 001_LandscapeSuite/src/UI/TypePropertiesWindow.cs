/*
 * Part of a WPF window class that edits a type's properties. This part handles the coping and kerb
 * side. It reads limits from the Code Profile and finds the types whose Wall or Planter Cards wear
 * this coping. It counts and lights the drawn runs in the active AutoCAD drawing, and routes
 * coping press actions. Several lookups are cached in fields on first use, so repeated calls skip
 * the reads: the groove, the wearers, the upstand limit, the wearer run count and the press users.
 * A press either types a new width into the draft, stages a press mark, or opens another wearer's
 * window and stages the press there through StagePress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Data;
using WpfMessageBox = System.Windows.MessageBox;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Type Properties — the item's own attributes.
    /// </summary>
    public partial class TypePropertiesWindow : Window
    {
        /// <summary>
        /// Null until ProfileGroove first runs; after that it holds two entries, index 0 the width
        /// and index 1 the depth.
        /// </summary>
        private double[] _groove;                       // the Code Profile's LED groove, width × depth
        /// <summary>
        /// Null until Wearing first runs; it is then filled once by TypesWearing and reused.
        /// </summary>
        private List<Wearer> _wearing;                  // the types wearing this coping

        /// <summary>
        /// These are static, so one assignment serves every instance of the window.
        /// </summary>
        public static Action<BlockDef, string> PieceLikeThis;
        public static Action<BlockDef, string> RenameItem;

        private const string CopingTitle = "Coping Properties";
        private LandscapeSuite.Core.Access.AccessNumbers _nums;
        private bool _lib;
        private Action<BlockDef> _libSaved;
        private Dictionary<string, string> _libRows;
        private string _sticky;                          // the row the last choice was made in
        private bool _openWorked = true;
        private CardPictureView _picView;
        private TextBlock _guideLine;
        private CardFrame _frame;
        private List<UIElement> _headTools;
        private RunPart _lastCoping;
        private SiteCard _lookCard;
        private string _projectWord;

        internal const double SitePicW = 322, SitePicH = 268;

        private List<StripType> _copings;
        private List<StripType> _claddings;
        private List<PlantInside> _pnInside;
        private ThisOneGroup _thisOne;
        private TextBox _nameBox;
        private bool _focusName;
        private List<StripType> _strip;
        private bool _newGate;
        private bool _savedOnce;
        private CopingRead _wallCoping;
        private SiteCard _footCard;
        private readonly BlockDef _def;
        private readonly string _vk;
        private readonly string _app;
        private Core.Types.TypeDraft _draft;
        private KerbFamily _family;
        private bool _plan;
        private Action _onSaved;

        /// <summary>
        /// Returns the footway kerb's maximum upstand from the Code Profile, reading it only once:
        /// _upMax stays NaN until the first read. A failed read stores 150 and notes the fault, so
        /// the read is not retried on later calls.
        /// </summary>
        private double UpMax()
        {
            if (!double.IsNaN(_upMax)) return _upMax;
            // The out flag from MaxUpstand is discarded; only the value is kept.
            try { bool m; _upMax = LandscapeSuite.Drawing.Kerbs.KerbCheckRows.MaxUpstand(out m); }
            catch (Exception ex) { Core.Fault.Note("TypePropertiesWindow — the Code Profile's footway kerb was not read", ex); _upMax = 150; }
            return _upMax;
        }
        /// <summary>
        /// Only a non-edging kerb's upstand field is checked against the profile; any other field,
        /// an edging spec or a null spec gives null, meaning there is nothing to flag.
        /// </summary>
        private string PastProfile(string field, KerbSpec s)
        {
            if (s == null || s.IsEdging || field != "kerb_upstand") return null;
            return LandscapeSuite.Core.Types.KerbProps.PastProfile(field, s.Upstand.Value, UpMax());
        }
        /// <summary>
        /// Gives an empty string rather than null when the upstand is within the profile, so the
        /// result is always a string.
        /// </summary>
        private string PastProfileFoot(KerbSpec s)
        {
            string msg = PastProfile("kerb_upstand", s);
            return msg == null ? "" : "Upstand to Start is " + msg + ": Save is allowed; Health names the runs drawn higher than the profile.";
        }
        /// <summary>
        /// Builds a warning chip that does not block saving. If setting the amber brush throws, the
        /// chip keeps its default colours instead of failing the build.
        /// </summary>
        private Border AmberChip(string text)
        {
            Border b = Hn.Chip(this, text, false);
            try { b.BorderBrush = B("HnAmber"); if (b.Child is TextBlock t) t.Foreground = B("HnAmber"); } catch { }
            b.ToolTip = "The Code Profile's limit (Code Profile ▸ Kerb Cuts ▸ Footway Kerb, at Most). Save is still allowed.";
            return b;
        }

        /// <summary>
        /// Lights every drawn piece of this item's runs, across all of its family keys, in the
        /// active drawing. Each piece's stored handle is resolved to an ObjectId. Null ids are
        /// dropped and duplicates skipped, so a piece reached through two keys is lit once. The
        /// status line reports the count that Lights.Show returns, with singular wording for 1.
        /// </summary>
        private void ShowRuns()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { Say("Open a drawing to show the runs in it.", true); return; }
                List<string> keys = FamilyKeys();
                List<ObjectId> ids = new List<ObjectId>();
                LandscapeSuite.Core.CommandBridge.ReadInDocument((d, tr) =>
                {
                    foreach (string k in keys)
                        foreach (RunRecord r in LandscapeSuite.Drawing.Kerbs.KerbRun.RunsOf(d.Database, tr, _def.Id, k))
                            foreach (RunRecordPiece pc in r.Pieces)
                            {
                                ObjectId id = LandscapeSuite.Drawing.RunRecords.ByHandle(d.Database, pc.Handle);
                                if (!id.IsNull && !ids.Contains(id)) ids.Add(id);
                            }
                });
                // The drawing is named by its file name without the extension; for example,
                // C:\Jobs\Site A.dwg gives Site A.
                if (ids.Count == 0) { Say("No run of it in " + System.IO.Path.GetFileNameWithoutExtension(doc.Name) + ".", false); return; }
                int lit = LandscapeSuite.Drawing.Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip(Title, ids.Count), null);
                Say(lit.ToString() + (lit == 1 ? " run lit" : " runs lit") + " in " + System.IO.Path.GetFileNameWithoutExtension(doc.Name) + " · Esc clears.", false);
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — Show did not light the runs", ex);
                Say("The runs were not shown: " + ex.Message, true);
            }
        }

        /// <summary>
        /// A kerb with other pieces asks which the change is for. `onlyThis` reads the answer.
        /// </summary>
        private bool AskFamily(out bool onlyThis)
        {
            // Returns false only when the question was shown and dismissed. When
            // KerbProps.AsksFamily says no question is needed, it returns true with onlyThis
            // false, so the change applies to all pieces.
            onlyThis = false;
            int n = Members().Count;
            if (!LandscapeSuite.Core.Types.KerbProps.AsksFamily(_draft, n)) return true;
            AskWindow ask = new AskWindow(this, "All " + n + " Pieces or Only This One?", null, LandscapeSuite.Core.Types.KerbProps.AllWord(n));
            ask.Para(LandscapeSuite.Core.Types.KerbProps.FamilyQuestion(_draft, n, Code(_vk)));
            ask.AddSecond("Only This One", false);
            // ShowDialog returns bool?, so closing the window (null) is treated the same as a
            // false answer: the change is cancelled.
            if (ask.ShowDialog() != true) return false;
            onlyThis = ask.Second;
            return true;
        }

        // ---- kind and family --------------------------------

        private bool IsCoping { get { return LandscapeSuite.Core.Types.CopingProps.Takes(_app); } }

        /// <summary>
        /// Gives the item's run sort for this variant. When none is set but the item is placed as
        /// something CopingProps accepts, it is treated as Coping. A null variant key is read as
        /// empty.
        /// </summary>
        private static string CopingOr(BlockDef def, string variantKey)
        {
            string rs = Core.HardKind.RunSort(def.Id, variantKey ?? "");
            if (rs.Length == 0 && Core.Types.CopingProps.Takes(Core.HardKind.PlacedAs(def.Id, variantKey ?? ""))) rs = "Coping";
            return rs;
        }

        /// <summary>
        /// Site and flight are checked first, so their labels win over the coping and kerb labels.
        /// </summary>
        private string LabelOf(string field)
        {
            if (IsSite) return SiteLabel(field);
            if (IsFlight) return Core.Types.FlightProps.Label(field);
            return IsCoping ? Core.Types.CopingProps.Label(field) : LandscapeSuite.Core.Types.KerbProps.Label(field);
        }

        private string PieceName(string piece)
        {
            return IsCoping ? Core.Kerbs.CopingVals.PieceWord(piece) : Core.Kerbs.KerbVals.PieceWord(piece);
        }

        /// <summary>
        /// Returns null for a non-coping item. For a coping, RunByKind is set on each member whose
        /// spec is a coping before the family is built from the members.
        /// </summary>
        private KerbFamily CopingFamily(List<KerbMember> members)
        {
            if (!IsCoping) return null;
            foreach (KerbMember m in members) if (m.Spec != null && m.Spec.IsCoping) m.Spec.RunByKind = true;
            return KerbFamily.Of(members, _vk);
        }

        /// <summary>
        /// The Code Profile's LED groove, width × depth — 20 × 15 when it cannot be read.
        /// </summary>
        private double[] ProfileGroove()
        {
            // The result is cached even when the profile read fails, so the defaults stand and the
            // fault is noted only once.
            if (_groove != null) return _groove;
            _groove = new double[] { 20, 15 };
            try
            {
                string path;
                AccessNumbers nums = AccessProfile.Resolve(out path);
                if (nums != null)
                {
                    // Only positive profile values replace the defaults; a zero or negative value
                    // leaves the default in place.
                    if (nums["groove_w"] > 0) _groove[0] = nums["groove_w"];
                    if (nums["groove_d"] > 0) _groove[1] = nums["groove_d"];
                }
            }
            catch (Exception ex) { Core.Fault.Note("TypePropertiesWindow — the Code Profile's LED groove was not read", ex); }
            return _groove;
        }

        /// <summary>
        /// The opening coping card, read from its values.
        /// </summary>
        private CopingCard CopingOver(IDictionary<string, string> vals)
        {
            // Builds the coping card. Its Read delegate turns values into a CopingSpec using the
            // groove captured here. Each wearing type is then given a CopingUse worked out against
            // the card's spec.
            double[] groove = ProfileGroove();
            CopingCard c = CopingCard.Of(_vk, vals);
            // The values are held in locals so that the Read lambda captures these locals rather
            // than the window's fields.
            string bid = _def.Id, vk = _vk;
            c.Read = v => CopingSpec.Of(KerbSpec.Of(bid, vk, v), v, groove[0], groove[1]);
            c.Name = _def.Name;
            c.Code = Code(_vk) ?? "";
            // This is at least 1, so an item with no family members still counts as one piece.
            c.Pieces = Math.Max(1, Members().Count);
            c.LibraryW = LibraryWidth(_vk);
            CopingSpec spec = c.Spec;
            foreach (Wearer t in Wearing()) c.Uses.Add(UseOf(t, spec, c.Code, _def.Name));
            // an opening width not yet typed keeps the pressed mark out of the drawing
            if (!_draft.IsTyped("kerb_w")) _pressedFrom = double.NaN;
            c.PressedFrom = _pressedFrom;
            return c;
        }

        /// <summary>The width the Library draws the coping at.</summary>
        private static double LibraryWidth(string variantKey)
        {
            CountEngine.SplitVariantKey(variantKey ?? "", out string cat, out string l, out string rc, out string dpc, out string tag);
            return LandscapeSuite.Core.Kerbs.KerbSpec.Of(
                CountEngine.VariantKeyOf(cat ?? "", "Coping", rc ?? "", dpc ?? "", tag ?? ""), null).W.Value;
        }

        /// <summary>
        /// Gives null for a null def and whenever VariantCode.Of throws; callers fall back with ??
        /// "".
        /// </summary>
        private static string Code(string vk, BlockDef d) { try { return d == null ? null : VariantCode.Of(d, vk); } catch { return null; } }

        /// <summary>The types wearing this coping: every variant of every block that pins it, on a Wall or Planter Card.</summary>
        private List<Wearer> Wearing()
        {
            // Built with no excepted type, since both the except id and the except key are null.
            return _wearing ?? (_wearing = TypesWearing(_def.Id, FamilyKeys(), null, null));
        }

        /// <summary>Every type wearing the coping <paramref name="copingId"/> on a Wall or Planter Card —
        /// except the one (<paramref name="exceptId"/>, <paramref name="exceptKey"/>) given.</summary>
        private static List<Wearer> TypesWearing(string copingId, IList<string> keys, string exceptId, string exceptKey)
        {
            // Walks the placing types and skips blank entries, the coping item itself, the
            // excepted item-key pair, and any item-key pair already kept. A type is added only
            // when its card is Wall or Planter and its values wear this coping under one of the
            // given keys. A type whose block def is not found is dropped. On an exception the
            // fault is noted and the list gathered so far is returned.
            List<Wearer> ws = new List<Wearer>();
            try
            {
                // A null Types provider, or a null result from it, is treated as no types.
                List<PlacingType> types = LandscapeSuite.Drawing.PlacingRun.Types != null ? LandscapeSuite.Drawing.PlacingRun.Types.Invoke() : null;
                if (types == null) types = new List<PlacingType>();
                foreach (PlacingType t in types)
                {
                    if (t == null || string.IsNullOrEmpty(t.ItemId) || string.IsNullOrEmpty(t.Pick)) continue;
                    if (t.ItemId == copingId) continue;
                    if (t.ItemId == exceptId && t.Pick == exceptKey) continue;
                    if (ws.Any(x => x.Def.Id == t.ItemId && x.Key == t.Pick)) continue;
                    string card = SiteRead.CardOf(t.ItemId, t.Pick);
                    if (card != "Wall" && card != "Planter") continue;
                    string reason;
                    Dictionary<string, string> vals = Db.VariantValsOf(t.ItemId, t.Pick, out reason);
                    if (!LandscapeSuite.Core.SiteElements.SiteCards.WearsPart(vals, "coping", copingId, keys)) continue;
                    BlockDef def = Db.BlockJobFirst(t.ItemId);
                    if (def != null) ws.Add(new Wearer { Def = def, Key = t.Pick, Card = card, Vals = vals, Code = Code(t.Pick, def) ?? "" });
                }
            }
            catch (Exception ex) { Core.Fault.Note("TypePropertiesWindow — the types wearing the coping were not read", ex); }
            return ws;
        }

        private List<Wearer> WallsWearing() { return Wearing().Where(t => t.Card == "Wall").ToList(); }

        /// <summary>One type's reading on this coping.</summary>
        private static CopingUse UseOf(Wearer t, CopingSpec spec, string code, string name)
        {
            // Every wearer gets a CopingUse, but only a Wall gets a Fit. Its wall card is read and
            // given a CopingRead built from the spec, and CopingFit then judges the wall with that
            // coping. A Planter use keeps Fit null, which CopingUsedRows shows as "its coping".
            CopingUse u = new CopingUse { ItemId = t.Def.Id, Key = t.Key, Code = t.Code ?? "", Name = t.Def.Name ?? "", Card = t.Card };
            if (t.Card == "Wall")
            {
                WallCard w = SiteRead.Wall(t.Key, t.Vals);
                w.Coping = new CopingRead { W = spec.W, T = spec.T, Overhang = spec.Overhang.Value, Code = code ?? "", Name = name ?? "", Spec = spec };
                u.Fit = CopingFit.Of(w);
            }
            return u;
        }

        /// <summary>Whether any wall wearing this coping shows its DPC — also true when no wall wears it or the walls cannot be read.</summary>
        private bool CopingWallDpc()
        {
            List<Wearer> walls = WallsWearing();
            if (walls.Count == 0) return true;
            try { return walls.Any(t => SiteRead.Wall(t.Key, t.Vals).Dpc); } catch { return true; }
        }

        /// <summary>
        /// Takes the first positive radius among the radius pieces that have a spec; FirstOrDefault
        /// gives 0 when there is none.
        /// </summary>
        private double PlanRadius() { return Members().Where(m => m.Piece == "radius" && m.Spec != null).Select(m => m.Spec.Radius.Value).FirstOrDefault(r => r > 0); }

        private List<StripType> FamilyTypes()
        {
            // Makes one strip entry per member, named by its piece word. With no members, a single
            // straight entry for this variant is added so the list is never empty.
            List<StripType> types = Members().Select(m => new StripType { Def = _def, Key = m.VariantKey, Code = m.Code ?? "", Name = PieceName(m.Piece) }).ToList();
            if (types.Count == 0) types.Add(new StripType { Def = _def, Key = _vk, Code = Code(_vk) ?? "", Name = PieceName("straight") });
            return types;
        }

        private void CopingUsedRows(System.Windows.Controls.Grid grid)
        {
            // Lists up to four wearing types. Each has a button that opens its Wall or Planter
            // Card and a line with its code, name and fit words; a fit marked Short turns the line
            // amber. More than four wearers adds one summary row: for example, 6 wearers gives 4
            // rows and then "and 2 more". Uses are matched to wearers by item id and key, and a
            // missing match shows "its coping".
            CopingCard cc = _lookCard as CopingCard;
            List<CopingUse> uses = cc == null ? new List<CopingUse>() : cc.Uses;
            List<Wearer> ws = Wearing();
            if (ws.Count == 0)
            {
                WorkedRow(grid, "Walls", Hn.Value(this, "no wall wears it (a Wall Card's Coping row picks it)"));
                return;
            }
            foreach (Wearer t in ws.Take(4))
            {
                CopingUse u = uses.FirstOrDefault(x => x.ItemId == t.Def.Id && x.Key == t.Key);
                DockPanel row = new DockPanel { LastChildFill = true };
                Button open = Hn.BtnSmall(this, t.Card == "Wall" ? "Wall Card…" : "Planter Card…", () =>
                {
                    // Errors from opening the card are noted, not thrown, so a failing card does
                    // not break the button's click.
                    try { Open(this, t.Def, t.Key, null); } catch (Exception ex) { Core.Fault.Note("TypePropertiesWindow — the wall's card did not open", ex); }
                });
                open.Height = 20;
                DockPanel.SetDock(open, System.Windows.Controls.Dock.Right);
                row.Children.Add(open);
                TextBlock who = Hn.Value(this, (t.Code.Length > 0 ? t.Code + " " : "") + t.Def.Name + " · " + (u != null && u.Fit != null ? u.Fit.EachWords() : "its coping"));
                if (u != null && u.Fit != null && u.Fit.Short) who.Foreground = B("HnAmber");
                row.Children.Add(who);
                WorkedRow(grid, t.Card == "Wall" ? "Wall" : "Planter", row);
            }
            if (ws.Count > 4) WorkedRow(grid, "", Hn.Value(this, "and " + (ws.Count - 4) + " more"));
        }

        private Dictionary<string, int> _closed;   // null = unread; ClosedDrawings fills it once

        /// <summary>The card's press acts.</summary>
        private void RowAct(CardRow r, string key)
        {
            // Decodes the pressed key into an act and a width, then branches. For a site item, the
            // press is staged as a draft mark and the card is rebuilt. For "make", the new width
            // is typed into this coping's draft. For any other act, the Wall Card of the first use
            // the coping is short on is opened, and a "new" press is staged there. That last path
            // is refused while the draft has unsaved changes.
            string act;
            double w;
            if (!CopingPress.Read(key, out act, out w)) return;
            // Set before Build, so the rebuild knows which row the choice came from.
            _sticky = r.Field;
            if (IsSite)
            {
                _draft.Stage("~coping_press", CopingPress.Mark(act, w));
                Build();
                return;
            }
            CopingCard cc = _lookCard as CopingCard;
            if (act == "make")
            {
                // Only the first make records the starting width; later makes keep it, so the mark
                // shows the width from before any press.
                if (cc != null && double.IsNaN(_pressedFrom)) _pressedFrom = cc.Spec.W;
                _draft.Type("kerb_w", w);                        // the card re-reads with the new width at once
                Build();
                return;
            }
            CopingUse worst = cc == null ? null : cc.ShortOn.FirstOrDefault();
            if (worst == null) return;
            if (_draft.Changed)
            {
                Say("Save or give back the changes first: then " + CopingFit.NewWordsOf(w) + " opens on " + worst.Who + "'s Wall Card.", true);
                return;
            }
            Wearer t = Wearing().FirstOrDefault(x => x.Def.Id == worst.ItemId && x.Key == worst.Key);
            if (t == null) return;
            TypePropertiesWindow win = Open(this, t.Def, t.Key, _onSaved);
            if (win != null) win.StagePress("new", w);
        }

        /// <summary>Stages a coping press from another window.</summary>
        internal void StagePress(string act, double w)
        {
            // Used by RowAct on a newly opened window. It pins the sticky row to part_coping, so
            // the rebuild treats the coping row as the last choice.
            _draft.Stage("~coping_press", CopingPress.Mark(act, w));
            _sticky = "part_coping";
            Build();
        }

        /// <summary>Runs the row act whose words match; false when none does.</summary>
        internal bool PressAct(string words)
        {
            // Scans every look row's act words for an exact match and runs the act key at the same
            // index. A word with no key at its index is skipped, and null ActWords is read as
            // empty.
            foreach (CardRow r in _lookRows.Values)
                for (int i = 0; i < (r.ActWords ?? new string[0]).Length; i++)
                    if (r.ActWords[i] == words && i < r.ActKeys.Length) { RowAct(r, r.ActKeys[i]); return true; }
            return false;
        }

        private List<string> CopingUsersOf(LandscapeSuite.Core.Kerbs.RunPart part)
        {
            // The cache key joins the item id and the variant with "|"; for example, item K12 with
            // variant X gives "K12|X".
            string fk = part.ItemId + "|" + part.VariantKey;
            List<string> cached;
            if (_pressUsers.TryGetValue(fk, out cached)) return cached;
            List<string> keys = LandscapeSuite.Core.SiteElements.CopingPressDo.Family(part.ItemId, part.VariantKey).Select(m => m.VariantKey).ToList();
            // Each user is named by its code, or by its type name when the code is empty, and this
            // window's own type is left out.
            List<string> users = TypesWearing(part.ItemId, keys, _def.Id, _vk).Select(t => t.Code.Length > 0 ? t.Code : t.Def.Name).ToList();
            _pressUsers[fk] = users;
            return users;
        }

        /// <summary>
        /// Only acts on a wall with a set coping part and a coping. It attaches the coping's other
        /// users and, when a press mark is staged in the draft, swaps in the coping read at the
        /// pressed width. PressWho (the code, or else the name), PressWas and PressLibrary come
        /// from the coping held before the swap. If the read gives null, the old coping stays but
        /// the press fields are still set.
        /// </summary>
        private void PressOnWall(WallCard w)
        {
            if (!w.CopingPart.Set || w.Coping == null) return;
            w.CopingUsers = CopingUsersOf(w.CopingPart);
            string act;
            double width;
            if (!CopingPress.Read(_draft.Draft("~coping_press"), out act, out width)) return;
            w.Press = act;
            w.PressWho = (w.Coping.Code ?? "").Length > 0 ? w.Coping.Code : (w.Coping.Name ?? "");
            w.PressWas = w.Coping.W;
            w.PressLibrary = LibraryWidth(w.CopingPart.VariantKey);
            CopingRead c = SiteRead.Coping(w.CopingPart, new Dictionary<string, string>
            {
                { "kerb_w", LandscapeSuite.Core.Kerbs.KerbVals.Text(width) },
            });
            if (c != null)
            {
                // A "new" press leaves the read coping without a code.
                if (act == "new") c.Code = "";
                w.Coping = c;
            }
        }

        /// <summary>
        /// Splits the types–variants a coping is worn at: runs (Wall) in one list, Planter in the other.
        /// A type appears once with its own variants.
        /// </summary>
        private static void Split(IEnumerable<Wearer> ws, out List<KeyValuePair<string, IList<string>>> runs,
                                  out List<KeyValuePair<string, IList<string>>> planters)
        {
            // Groups the wearers by item id. Each group's card is taken from its first entry, so a
            // type worn on both a Wall and a Planter goes into the list its first wearer names.
            // Keys are de-duplicated with an ordinal comparison.
            runs = new List<KeyValuePair<string, IList<string>>>();
            planters = new List<KeyValuePair<string, IList<string>>>();
            foreach (IGrouping<string, Wearer> g in (ws ?? new Wearer[0]).GroupBy(t => t.Def.Id))
            {
                IList<string> keys = g.Select(t => t.Key).Distinct(StringComparer.Ordinal).ToList();
                if (g.First().Card == "Planter") planters.Add(new KeyValuePair<string, IList<string>>(g.Key, keys));
                else runs.Add(new KeyValuePair<string, IList<string>>(g.Key, keys));
            }
        }

        /// <summary>
        /// The drawn runs built of the given types and variants.
        /// </summary>
        private static int RunsOfTypes(IList<KeyValuePair<string, IList<string>>> types)
        {
            // Sums the drawn runs of every item and key pair. It gives 0 with no active document
            // or no types. On a failure it notes the fault and returns the count reached so far,
            // because n is updated inside the lambda.
            int n = 0;
            try
            {
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null
                    || types == null || types.Count == 0) return 0;
                LandscapeSuite.Core.CommandBridge.ReadInDocument((d, tr) =>
                {
                    foreach (var kv in types)
                        foreach (string k in kv.Value)
                            n += LandscapeSuite.Drawing.Kerbs.KerbRun.RunsOf(d.Database, tr, kv.Key, k).Count;
                });
            }
            catch (Exception ex) { Core.Fault.Note("TypePropertiesWindow — the runs wearing the coping were not counted", ex); }
            return n;
        }

        private int WearerRunsDrawn()
        {
            // Counts only the runs of the Wall wearers, since Split puts planters in the discarded
            // list. A stored value of 0 or more is taken as already counted, so a drawing with no
            // runs caches 0.
            if (_wearRuns >= 0) return _wearRuns;
            Split(Wearing(), out List<KeyValuePair<string, IList<string>>> runs, out _);
            return _wearRuns = RunsOfTypes(runs);
        }
    }
}
