using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A run type's parts: each role its application has (a wall's coping and claddings, a
    /// fence's posts, infill, rails and gates) with the item and variant it is built of. Change…
    /// picks the part in Project Items; Save writes the picks onto the variant. An application
    /// with no parts says so.
    /// </summary>
    public class PartsWindow : AskWindow
    {
        /// <summary>Asks the open Project Items window for a part: the role's word, who it is for,
        /// and what to do with the pick (item id, variant key, name). Null while Project Items is
        /// not there to ask.</summary>
        public static Action<string, string, Action<string, string, string>> PickInItems;

        private readonly BlockDef _def;
        private readonly string _vk;
        private readonly string _variantId;
        /// <summary>
        /// _picks holds the current choices and _was holds them as loaded. Only roles where the two
        /// differ are written.
        /// </summary>
        private readonly Dictionary<string, string> _picks = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _was = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _roles;
        private readonly StackPanel _rows = new StackPanel();
        private readonly TextBlock _said;

        private PartsWindow(Window owner, BlockDef def, string vk, string application, List<string> roles)
            : base(owner, "Parts · " + (def.Name ?? ""), "The parts are written onto this variant only; the item's other variants keep theirs.", "Save")
        {
            _def = def; _vk = vk ?? ""; _roles = roles;
            // _variantId comes back empty when the variant is not in the project. Paint then keeps
            // Save shut.
            var vals = Db.VariantValsOf(def.Id, _vk, out _variantId);
            foreach (string role in roles)
            {
                // A role with no stored value starts as "", meaning none picked.
                string v; vals.TryGetValue(RunParts.PartPrefix + role, out v);
                _picks[role] = v ?? ""; _was[role] = v ?? "";
            }
            Para((string.IsNullOrEmpty(application) ? "This run" : "This " + application.ToLowerInvariant() + " run")
                 + " is built of " + roles.Count + " part" + (roles.Count == 1 ? "" : "s") + ". Change… picks one in Project Items: an item and one of its variants.");
            Body.Children.Add(_rows);
            _said = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            Body.Children.Add(_said);
            // Save runs when the dialog's Save is pressed. A false return means nothing more was
            // written.
            BeforeGo = Save;
            Paint();
        }

        /// <summary>Open the parts of the item's variant.</summary>
        public static void Open(Window owner, BlockDef def, string variantKey, Action onSaved)
        {
            if (def == null) return;
            string size, application, pattern, finish;
            // Only the application part of the key decides the roles; size, pattern and finish are
            // not used here.
            CountEngine.SplitVariantKey(variantKey ?? "", out size, out application, out pattern, out finish);
            var roles = RunParts.RolesOf(application);
            if (roles.Count == 0)
            {
                LandscapeSuite.UI.Ask.Act(owner, "Parts", def.Name + " has no parts to pick.",
                    "Only a wall or a fence run is built of parts (a coping and claddings; posts, infill, rails and gates).",
                    "OK", null, null);
                return;
            }
            var w = new PartsWindow(owner, def, variantKey, application, roles);
            if (w.ShowDialog() == true && onSaved != null) onSaved();
        }

        private void Paint()
        {
            _rows.Children.Clear();
            foreach (string role in _roles)
            {
                string r = role;
                RunPart part = RunPart.Parse(r, _picks[r]);
                string words = "none picked";
                if (part.Set)
                {
                    BlockDef d = null;
                    // A lookup that throws is treated as a missing item, so the row still shows
                    // and reads "an item no longer in the project".
                    try { d = Db.BlockJobFirst(part.ItemId); } catch { d = null; }
                    string code = null;
                    try { code = d == null ? null : VariantCode.Of(d, part.VariantKey); } catch { code = null; }
                    words = (string.IsNullOrEmpty(code) ? "" : code + " · ") + (d != null ? d.Name : "an item no longer in the project")
                            + (string.IsNullOrEmpty(part.VariantKey) ? "" : " · " + ProjectItemsWindow.VariantWords(part.VariantKey));
                }
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3), LastChildFill = true };
                var acts = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(acts, Dock.Right);
                var change = Hn.BtnSmall(this, "Change…", () => PickPart(r));
                // Whether Project Items can be asked is read only when the rows are painted.
                change.IsEnabled = PickInItems != null;
                change.ToolTip = PickInItems != null ? "Pick it in Project Items." : "Open Project Items to pick a part.";
                acts.Children.Add(change);
                if (part.Set)
                {
                    // None stores an empty value and repaints, which also recounts the changes for
                    // the Save gate.
                    var clear = Hn.BtnSmall(this, "None", () => { _picks[r] = ""; Paint(); });
                    clear.Margin = new Thickness(4, 0, 0, 0);
                    acts.Children.Add(clear);
                }
                row.Children.Add(acts);
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = RunParts.RoleWord(r), FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk") });
                text.Children.Add(new TextBlock { Text = words, FontSize = 11, Foreground = part.Set ? Hn.Br(this, "HnInk2") : Hn.Br(this, "HnInk3"),
                    TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(text);
                _rows.Children.Add(row);
            }
            int changed = 0;
            // Example: three roles with one picked differently from the load gives changed = 1,
            // and Save opens.
            foreach (string role in _roles) if (_picks[role] != _was[role]) changed++;
            Gate(changed > 0 && !string.IsNullOrEmpty(_variantId),
                 string.IsNullOrEmpty(_variantId) ? "This variant is not in the project, so its parts cannot be written." : "Nothing changed yet.");
        }

        private void PickPart(string role)
        {
            // Read once into a local so the call below uses the same delegate that was checked.
            var pick = PickInItems;
            if (pick == null) { _said.Text = "Project Items is not open: open it to pick the part."; return; }
            string label = RunParts.RoleWord(role);
            pick(label, _def.Name + " · " + ProjectItemsWindow.VariantWords(_vk), (id, vk, name) =>
            {
                // The pick is handed back later from Project Items, so it is posted onto this
                // window's dispatcher. It is dropped if the window is no longer loaded.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsLoaded) return;
                    // A variant's own item cannot be one of its parts.
                    if (string.Equals(id, _def.Id, StringComparison.Ordinal)) { _said.Text = "A run cannot be its own part: pick another item for the " + label.ToLowerInvariant() + "."; return; }
                    // The pick is kept in RunPart's stored form, which is the string Save writes.
                    _picks[role] = new RunPart { Role = role, ItemId = id ?? "", VariantKey = vk ?? "" }.Value;
                    _said.Text = PartPick.Came(label, name ?? "");
                    Paint();
                    try { Activate(); } catch { }
                }));
            });
            // The reply is posted through BeginInvoke, so its own message replaces this prompt
            // rather than being overwritten by it.
            _said.Text = "Pick the " + label.ToLowerInvariant() + " in Project Items, then Use as the " + label + ".";
        }

        private bool Save()
        {
            try
            {
                foreach (string role in _roles)
                    if (_picks[role] != _was[role]) Db.SetVariantVal(_variantId, RunParts.PartPrefix + role, _picks[role]);
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("PartsWindow — the parts were not written", ex);
                _said.Text = "The parts were not written: " + ex.Message;
                return false;
            }
        }
    }
}
