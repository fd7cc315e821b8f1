using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The card sheet's kerb parts (a kerb variant's own numbers, staged until Save), the lighting
    // project card's body and the project card's variants.
    public partial class CardSheetWindow
    {
        /// <summary>
        /// A kerb variant's numbers as parts: a caption, one row per field its kind shows (the
        /// variant's own value, or where the one it draws with comes from) and a line on how they
        /// are kept. A run with parts has one row only: its parts are set per part.
        /// </summary>
        private void KerbRows(StackPanel list)
        {
            if (list == null) return;
            string kind = KerbKind();
            if (kind.Length == 0) return;
            if (Core.Types.KerbProps.Takes(kind) || Core.Types.CopingProps.Takes(kind)) return;
            if (Core.Kerbs.RunParts.HasParts(kind))
            {
                list.Children.Add(PartRow("Its Run", "set per part · " + kind, false, false, false, false, null,
                    "A run with parts sets its sizes on each part."));
                return;
            }
            var spec = KerbSpecNow();
            var vals = KerbValsNow();
            list.Children.Add(PartCap("ITS " + kind.ToUpperInvariant()));
            foreach (string f in KerbFields(kind, spec))
            {
                string field = f;
                string key = KerbPartPrefix + field;
                list.Children.Add(PartRow(KerbWord(field), KerbText(field, spec, vals), _part == key, _kerbDraft.ContainsKey(field), false, true,
                    () => { _part = _part == key ? null : key; BuildRefBody(); }, null));
            }
            list.Children.Add(Note("A number of the variant's own is kept on it; the others come from its size or start as the kerb's."));
        }

        // A kerb field's words: the variant's own value, else the number it draws with and whence.
        private string KerbText(string field, Core.Kerbs.KerbSpec s, Dictionary<string, string> vals)
        {
            string own;
            vals.TryGetValue(field, out own);
            switch (field)
            {
                case Core.Kerbs.KerbVals.Piece: return Core.Kerbs.KerbVals.PieceWord(s.Piece);
                case Core.Kerbs.KerbVals.Bend: return Core.Kerbs.KerbVals.BendWord(s.Bend);
                case Core.Kerbs.KerbVals.Matches: return string.IsNullOrEmpty(s.Matches) ? "—" : s.Matches;
            }
            Core.Kerbs.KerbNum n;
            switch (field)
            {
                case Core.Kerbs.KerbVals.Radius: n = s.Radius; break;
                case Core.Kerbs.KerbVals.SectionW: n = s.W; break;
                case Core.Kerbs.KerbVals.SectionH: n = s.H; break;
                case Core.Kerbs.KerbVals.Length: n = s.L; break;
                case Core.Kerbs.KerbVals.Joint: n = s.Joint; break;
                case Core.Kerbs.KerbVals.CurveJoint: n = s.CurveJoint; break;
                case Core.Kerbs.KerbVals.Upstand: n = s.Upstand; break;
                default: return string.IsNullOrEmpty(own) ? "—" : own;
            }
            return Core.Types.MadeUnits.Said(n.Value) + (n.Own ? "" : " · " + Whence(n));
        }

        /// <summary>The pane of the kerb field open, or null: its value, typed; empty gives it back
        /// to its size or its start.</summary>
        private UIElement KerbPane()
        {
            if (string.IsNullOrEmpty(_part) || !_part.StartsWith(KerbPartPrefix, StringComparison.Ordinal)) return null;
            string kind = KerbKind();
            string field = _part.Substring(KerbPartPrefix.Length);
            var spec = kind.Length == 0 ? null : KerbSpecNow();
            if (spec == null || !KerbFields(kind, spec).Contains(field)) return null;
            var inner = new StackPanel();
            string own;
            KerbValsNow().TryGetValue(field, out own);
            inner.Children.Add(Hn.Hint(this, KerbWord(field) + " now: " + KerbText(field, spec, KerbValsNow()) + ". Type the variant's own, or leave it empty for its size's or the one to start with."));
            var box = Hn.Box(this, own ?? "", t => StageKerb(field, t));
            box.Width = 160;
            box.HorizontalAlignment = HorizontalAlignment.Left;
            box.Margin = new Thickness(0, 6, 0, 0);
            box.LostFocus += (s, e) => BuildRefBody();
            inner.Children.Add(box);
            return Hn.Group(this, KerbWord(field), null, null, new Border { Height = PartPaneH, Child = inner });
        }

        // Stages a kerb value; one equal to the kept one leaves the draft.
        private void StageKerb(string field, string text)
        {
            if (_kerbVals == null) KerbValsNow();
            string was;
            _kerbVals.TryGetValue(field, out was);
            string now = (text ?? "").Trim();
            if (string.Equals(was ?? "", now, StringComparison.Ordinal)) _kerbDraft.Remove(field);
            else _kerbDraft[field] = now;
            PartsFoot();
        }

        /// <summary>The kerb values staged and not yet kept, in words.</summary>
        private List<string> KerbDraftWords()
        {
            var words = new List<string>();
            if (_kerbDraft.Count == 0) return words;
            if (_kerbVals == null) KerbValsNow();
            foreach (var kv in _kerbDraft.OrderBy(k => Array.IndexOf(Core.Kerbs.KerbVals.Fields, k.Key)))
            {
                string was;
                _kerbVals.TryGetValue(kv.Key, out was);
                words.Add(KerbWord(kv.Key) + ", " + (string.IsNullOrEmpty(was) ? "its size's" : was)
                    + " → " + (string.IsNullOrEmpty(kv.Value) ? "its size's" : kv.Value));
            }
            return words;
        }

        /// <summary>Writes the staged kerb values on the variant; returns how many were kept.</summary>
        private int CommitKerb()
        {
            if (_kerbDraft.Count == 0) return 0;
            if (string.IsNullOrEmpty(_kerbVid))
            {
                try { _kerbVid = Db.VariantIdFor(_def.Id, _variantKey ?? "") ?? ""; }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's id", ex); }
            }
            if (string.IsNullOrEmpty(_kerbVid))
                throw new InvalidOperationException("the variant has no id — its kerb numbers cannot be kept");
            int kept = 0;
            foreach (var kv in _kerbDraft.ToList())
            {
                if (!Db.SetVariantVal(_kerbVid, kv.Key, kv.Value))
                    throw new InvalidOperationException("no project is open — a variant's kerb numbers are the project's");
                _kerbDraft.Remove(kv.Key);
                kept++;
            }
            // Read again on next use, so the ones just written count as kept.
            _kerbVals = null;
            return kept;
        }

        /// <summary>The lighting project card: its picture column, what it is, its codes and the
        /// project's own columns.</summary>
        private void LightProjectBody()
        {
            var codes = new List<LightVariant>();
            try { codes = Db.GetLightVariants(_def.Id) ?? new List<LightVariant>(); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the fitting's codes were not read", ex); }
            CFrame.Clear();
            if (UsageHost != null) UsageHost.Children.Clear();
            LightProjectLeft(codes);
            RefBody.Children.Add(LpWhatItIs());
            RefBody.Children.Add(ItsCodesGroup(codes));
            RefBody.Children.Add(OwnGroup(null));
        }

        /// <summary>The project card's variants: a chip for each, one that opens its card, and the
        /// one that makes another.</summary>
        private void CardVariants()
        {
            int n = 0;
            try { n = (Db.GetDeclaredVariants(_def.Id) ?? new List<string>()).Count; }
            catch (Exception ex) { Fault.Note("CardSheetWindow — its variants were not counted", ex); }
            RefBody.Children.Add(Hn.Group(this, "Its Variants", n == 0 ? "none yet" : n.ToString(), null, HvVariantsStrip()));
        }
    }
}
