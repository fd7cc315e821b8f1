using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Types
{
    // ===============================================================================================================
    // LA TAILLE PAREILLE : les bouts pareils d'une prise — l'article posé dans la taille posée.
    // ===============================================================================================================
    internal static class SameSize
    {
        // la sélection d'une prise = les instances posées avec le même ITEMID et la même TAILLE. Retourne aussi les
        // mots de la taille. Bout sans taille ni variante d'éclairage : retourne la sélection vide.
        internal static List<ObjectId> As(Database db, Transaction tr, ObjectId first, out string words)
        {
            words = ""; List<ObjectId> outp = new List<ObjectId>();
            BlockReference brr = tr.GetObject(first, OpenMode.ForRead) as BlockReference;
            if (brr == null) return outp;
            // une pièce d'éclairage sans taille : la prise se fait par (ItemId, V:).
            var book = new SizePieces.SizeBook(); PlacedPiece fst = SizePieces.Read(tr, brr, book);
            if (fst == null) return outp;
            string codeVid = null;
            if (fst.Size != null) words = FurnitureSizes.LabelOf(fst.Size);
            else
            {
                // A piece without a size can only be matched by variant when its item is in the
                // "light" domain. Anything else gives an empty selection.
                if (book.DomainOf(fst.ItemId) != "light") return outp;
                codeVid = SizeStamp.TagOf(fst.Tags, "V:");
                if (string.IsNullOrEmpty(codeVid)) return outp;
                // The words are the variant's code. An id not found among the item's variants, or
                // a read failure, leaves the words empty and so gives an empty selection.
                try { LightVariant lv = (Db.GetLightVariants(fst.ItemId) ?? new List<LightVariant>()).FirstOrDefault(v => string.Equals(v.Id, codeVid, StringComparison.OrdinalIgnoreCase)); words = lv == null ? "" : (lv.Code ?? ""); } catch { words = ""; }
                if (string.IsNullOrEmpty(words)) return outp;
            }
            // Only the space holding the first piece is searched, so matching pieces on other
            // layouts are not selected.
            BlockTableRecord owner = (BlockTableRecord)tr.GetObject(brr.OwnerId, OpenMode.ForRead);
            foreach (ObjectId oid in owner)
            {
                if (oid.ObjectClass == null || !oid.ObjectClass.IsDerivedFrom(RXClassOf.BlockRef)) continue;
                try
                {
                    BlockReference o = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;
                    PlacedPiece p = SizePieces.Read(tr, o, book);
                    if (p == null || !string.Equals(p.ItemId, fst.ItemId, StringComparison.OrdinalIgnoreCase)) continue;
                    // In variant mode the V: tag is compared as text. In size mode fst.Size is
                    // non-null here, because codeVid stays null only when the first piece had a
                    // size.
                    bool same = codeVid != null
                        ? string.Equals(SizeStamp.TagOf(p.Tags, "V:"), codeVid, StringComparison.OrdinalIgnoreCase)
                        : (p.Size != null && string.Equals(p.Size.Id, fst.Size.Id, StringComparison.OrdinalIgnoreCase));
                    // The first piece matches itself, so it is always part of a non-empty
                    // selection.
                    if (same) outp.Add(oid);
                }
                catch { }
            }
            return outp;
        }
    }
}
