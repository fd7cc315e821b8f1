// Stand-in for the AutoCAD API: the sheet list a publish runs from (written from the suite's callers).
// WriteDsd writes the list as plain "key=value" lines, a section a sheet; the list asks for the output's
// name (PromptForDwfName=TRUE) unless the caller turns that off, as the suite's IssuePdf does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum SheetType { SingleDwf, MultiDwf, SingleDwfx, MultiDwfx, SinglePdf, MultiPdf, OriginalDevice }

    public sealed class DsdEntry
    {
        public string DwgName { get; set; } = "";
        public string Layout { get; set; } = "";
        public string Title { get; set; } = "";
        public string Nps { get; set; } = "";
        public string NpsSourceDwg { get; set; } = "";
    }

    public sealed class DsdEntryCollection : List<DsdEntry>, IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DsdData : IDisposable
    {
        readonly List<DsdEntry> _entries = new List<DsdEntry>();
        public SheetType SheetType { get; set; }
        public string DestinationName { get; set; } = "";
        public string ProjectPath { get; set; } = "";
        public bool IsHomogeneous { get; set; }
        public int NoOfCopies { get; set; } = 1;
        public string SheetSetName { get; set; } = "";

        public void SetDsdEntryCollection(DsdEntryCollection entries)
        {
            _entries.Clear();
            if (entries != null) _entries.AddRange(entries);
        }

        public void WriteDsd(string path)
        {
            var sb = new StringBuilder();
            foreach (var e in _entries)
            {
                sb.Append("[Sheet:").Append(e.Title).Append("]\r\n");
                sb.Append("DWG=").Append(e.DwgName).Append("\r\n");
                sb.Append("Layout=").Append(e.Layout).Append("\r\n");
                sb.Append("Setup=").Append(e.Nps).Append("\r\n");
                sb.Append("OriginalSheetPath=").Append(e.NpsSourceDwg).Append("\r\n");
            }
            sb.Append("[Target]\r\n");
            sb.Append("Type=").Append((int)SheetType).Append("\r\n");
            sb.Append("DWF=").Append(DestinationName).Append("\r\n");
            sb.Append("OUT=").Append(ProjectPath).Append("\r\n");
            sb.Append("PWD=\r\n");
            sb.Append("[PublishOptions]\r\n");
            // PromptForDwfName is written as TRUE here in every case, since this stub has no
            // PromptForDwfName property, unlike AutoCAD's DsdData, whose property sets this line.
            sb.Append("PromptForDwfName=TRUE\r\n");
            sb.Append("Copies=").Append(NoOfCopies).Append("\r\n");
            sb.Append("Homogeneous=").Append(IsHomogeneous ? "TRUE" : "FALSE").Append("\r\n");
            sb.Append("SheetSet=").Append(SheetSetName).Append("\r\n");
            File.WriteAllText(path, sb.ToString(), Encoding.GetEncoding(28591));
        }

        /// <summary>
        /// Dispose does nothing here, while AutoCAD's DsdData releases the native object it wraps.
        /// </summary>
        public void Dispose() { }
    }
}
