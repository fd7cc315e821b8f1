using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The plant's card: its name, register fields, sizes and photographs,
    // saved either to the project's copy or to the library.
    public partial class PlantEditWindow : Window
    {
        static readonly string[] MonthNames = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;

        // The save itself. The name and the fields are checked first, and a
        // mistake opens the page it is on. A project's copy is written through
        // the project's rows; a library plant through the library's, and a new
        // one as a data card.
        bool DoSave()
        {
            // The composed name is what gets checked and what gets saved, so the check and the
            // stored botanical name always agree.
            string name = ComposedName();
            bool moves = NameMoves();
            bool taken = false;
            if (moves && name.Length > 0)
            {
                // A failed lookup leaves taken false, so the save goes on as though the name were
                // free.
                try { taken = Exists(ShelfId(), name); }
                catch (Exception ex) { Fault.Note("PlantEditWindow — the name check before saving", ex); }
            }

            string badRow;
            string problem = PlantEditLayout.SaveProblem(P("genus"), P("species"), _props, RangeBoxText("root"), moves, taken, ShelfName(), _unit, out badRow);
            if (problem != null)
            {
                // A name mistake opens the essentials page on a new card and the identity page on
                // an existing one, because the rename row sits on different pages.
                if (badRow == RenameRow) _sec = _isNew ? "ess" : "identity";
                else if (badRow == "size") _sec = "size";
                // The picker is closed so the message and the page that holds the mistake are what
                // the render shows.
                _picker = null;
                _msg = problem;
                _msgBad = true;
                Render(true);
                return false;
            }

            string shelf = ShelfId();
            if (string.IsNullOrEmpty(shelf))
            {
                Say("Pick a shelf.", true);
                return false;
            }

            Dictionary<string, string> props = SaveProps(name);

            // The first photograph is the plant's own; without one, the first
            // filled slot stands in.
            string photo;
            // Slot 0 is the plant's own photograph; the other slots are only a fallback when it is
            // empty.
            _photos.TryGetValue(0, out photo);
            if (string.IsNullOrEmpty(photo))
            {
                // Slots are walked in key order, so with slot 0 empty and slots 2 and 5 filled,
                // slot 2's file becomes the photograph.
                foreach (KeyValuePair<int, string> slot in _photos.OrderBy(k => k.Key))
                {
                    if (!string.IsNullOrEmpty(slot.Value)) { photo = slot.Value; break; }
                }
            }
            DropUnusedCopies();

            if (_job)
            {
                try
                {
                    Db.SetJobItemProps(_def.Id, props);
                    Db.UpdateJobBlock(_def.Id, name, shelf, null, null);
                    SaveSizes(_def.Id);
                    Db.SetJobBlockPhoto(_def.Id, photo ?? "");
                    // The chosen photograph is taken off the new-file list before that list is
                    // cleared, so it is no longer counted as a copy waiting to be carried in.
                    if (photo != null) _newFiles.Remove(photo);
                    Db.SetJobBlockPhotoSlots(_def.Id, _photos);
                    _newFiles.Clear();
                    OwnSave();
                    Result = _def;
                }
                catch (Exception ex)
                {
                    Fault.Note("PlantEditWindow — the project's copy", ex);
                    Say("Not saved: " + ex.Message, true);
                    return false;
                }
                // The window closes only after the try has finished, so a failed write leaves it
                // open with the message shown.
                CloseSaved();
                return true;
            }

            try
            {
                string id;
                if (_isNew)
                {
                    // A new library plant is written as a data card tagged "plant", with the
                    // photograph doubling as its thumbnail in the result below.
                    id = Db.CreateDataCard(shelf, name, "", "plant", photo, props);
                }
                else
                {
                    id = _def.Id;
                    // An existing plant keeps its source path, description, units and dynamic
                    // flag; only the shelf and name come from the card.
                    Db.UpdateBlock(id, shelf, name, _def.SourceRelPath, _def.Description, _def.Units, _def.IsDynamic);
                    Db.SetBlockProps(id, props);
                    Db.SetBlockPhoto(id, photo ?? "");
                }
                SaveSizes(id);
                if (photo != null) _newFiles.Remove(photo);
                Db.SetBlockPhotoSlots(id, _photos);
                _newFiles.Clear();
                Result = new BlockDef
                {
                    Id = id, CategoryId = shelf, Name = name,
                    SourceRelPath = _def.SourceRelPath, Description = _def.Description,
                    Tags = _isNew ? "plant" : _def.Tags,
                    Units = _def.Units, IsDynamic = _def.IsDynamic,
                    PhotoPath = photo, ThumbPath = _isNew ? photo : _def.ThumbPath,
                    SymbolId = _def.SymbolId
                };
            }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — save", ex);
                Say("Not saved: " + ex.Message, true);
                return false;
            }
            CloseSaved();
            return true;
        }

        // A save that went through lets the close go unguarded.
        void CloseSaved()
        {
            // The guard is released first, otherwise ending the dialog would offer the waiting
            // pages a second time.
            if (_guard != null) _guard.Release();
            Hn.EndDialog(this, true);
        }

        // SaveProps reads every editable field back into a map: the sizes go
        // through Tidy, the bare numbers through NumText, and the botanical
        // name is the one the card composed.
        internal Dictionary<string, string> SaveProps(string name)
        {
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every editable key is read before tidying, so a field left empty is still saved, as
            // an empty value.
            foreach (string key in PlantEditLayout.EditableKeys()) m[key] = P(key);

            foreach (string key in PlantEditLayout.EditableKeys())
            {
                PlantFields.Field f = PlantEditLayout.FieldOf(key);
                // Size fields take priority over the numeric rule; empty values are left as they
                // are.
                if (PlantUnits.IsSize(key) && m[key].Length > 0) m[key] = PlantUnits.Tidy(m[key], key);
                else if (f != null && f.Kind == PlantFields.Kind.Num && m[key].Length > 0) m[key] = PlantFields.NumText(m[key]);
            }

            // Set last, so the composed name always wins over whatever the field itself held.
            m["botanical_name"] = name;
            return m;
        }

        // The close is guarded: pages still waiting are offered to DoSave
        // before the window goes.
        void GuardTheClose()
        {
            string title = string.IsNullOrWhiteSpace(_def.Name) ? "The Plant Editor" : _def.Name.Trim();
            _guard = Hn.GuardClose(this, title, Waiting, DoSave, null);
        }

        // The pages still to be saved, named the way the user reads them;
        // photographs still to be carried into place count as one more.
        List<string> Waiting()
        {
            var names = new List<string>();
            foreach (string c in _changed)
            {
                // Shelf, photographs and sizes have fixed names; any other key takes its field
                // label, or the key itself when it has no label.
                string n = c == "shelf" ? "Shelf" : c == "photos" ? "Photographs" : c == "sizes" ? "Sizes"
                    : PlantEditLayout.LabelOf(c);
                if (string.IsNullOrEmpty(n)) n = c;
                if (!names.Contains(n)) names.Add(n);
            }
            // Copied photographs count as a waiting page even when no photo edit was recorded, and
            // are never listed twice.
            if (_newFiles.Count > 0 && !names.Contains("Photographs")) names.Add("Photographs");
            return names;
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes the way the X does, through the guard.
            Hn.CloseQuietly(this);
        }

        // A photograph the window copied in and never saved is taken back off.
        void DropCopiedPhotos()
        {
            foreach (string path in _newFiles)
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception ex) { Fault.Note("PlantEditWindow — a copied photograph stays behind", ex); }
            }
            _newFiles.Clear();
        }

        sealed class CustState
        {
            public string Key;
            public string Msg;
            public double H = 90;
            public double S = 60;
            public double L = 50;
            public string Name = "";
        }
    }
}
