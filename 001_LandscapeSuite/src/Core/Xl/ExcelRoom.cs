using System.Collections.Generic;
using System.Reflection;

namespace LandscapeSuite.Core.Xl
{
    // The room that writes Excel. The list of ops a workbook has gathered is
    // handed to the replay writer, which produces the .xlsx and answers with
    // the problems it met.
    public static class ExcelRoom
    {
        /// <summary>
        /// Internal contract number for the replay writer's op format.
        /// </summary>
        internal const int Contract = 1;
        public const string FolderName = "Excel";

        static MethodInfo _write;
        static string _probe;
        static readonly object Gate = new object();

        public static string Probe { get { return _probe; } }

        // The edge of it. Every verb the sheet calls comes through here, so
        // this is the only place that needs to know.
        internal static string[] Write(IList<object[]> ops, string path)
        {
            // The probe line is built and logged once, on the first write; a failure to log it
            // never stops the write.
            if (_probe == null)
            {
                _probe = LandscapeSuite.Excel.XlReplay.Probe() + " · net48, beside the suite";
                try { Fault.Act("Excel writer: " + _probe); }
                catch { }
            }
            // The issues array may be null; SaveAs treats null as no problems.
            return LandscapeSuite.Excel.XlReplay.Write(ops, path);
        }
    }
}
