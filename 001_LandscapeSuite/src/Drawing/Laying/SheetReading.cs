/*
 * Holds what one reading of a sheet drawing gathers: the open document, the model read and its id,
 * symbol and xref records, paper-space ids, host tags, xref databases, carried primitives and
 * tags, the result and its timing. Dispose releases only the model read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Drawing.Laying
{
    internal sealed class SheetReading : IDisposable
    {
        public Document Doc;
        public LensPrintRead Model;
        public ObjectId ModelId;
        public string Path = "";
        /// <summary>
        /// Symbol, xref and xref-database keys ignore case, so names that differ only in case share
        /// one entry.
        /// </summary>
        public readonly Dictionary<string, SymbolRec> Symbols = new Dictionary<string, SymbolRec>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, XrefRec> Xrefs = new Dictionary<string, XrefRec>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<ObjectId> PaperIds = new HashSet<ObjectId>();
        public readonly List<TagSpacing.Tag> HostTags = new List<TagSpacing.Tag>();
        public readonly Dictionary<string, Database> XrefDbs = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        public readonly List<PaperPrim> Carried = new List<PaperPrim>();
        public readonly List<SymbolRec> CarriedSymbols = new List<SymbolRec>();
        public SheetRead CarriedTags = new SheetRead();
        public SheetRead Read;
        public long Ms;
        public DateTime At;

        public void Dispose()
        {
            // Any error from the model's Dispose is swallowed, so disposing a reading never
            // throws.
            try { if (Model != null) Model.Dispose(); }
            catch { }
            Model = null;          // dispose once: a later Dispose of this reading finds nothing left to release
        }
    }
}
