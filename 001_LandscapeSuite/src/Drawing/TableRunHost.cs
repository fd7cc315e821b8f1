/*
 * Holds the callbacks the table commands share as delegate fields that the creator fills in;
 * nothing here calls them or checks them for null.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;

namespace LandscapeSuite.Drawing
{
    // B.1 — the callbacks the table commands share.
    public sealed class TableRunHost
    {
        public Func<TablesDraft>                                                              NewDraft;
        public Func<TableSpec, TableSheet>                                                    Sheet;
        public Func<ScheduleBuilder.ScheduleType, TableScope, List<KeyValuePair<string,string>>> Sections;
        public Action<ScheduleBuilder.ScheduleType, List<string>>                             SetSectionOrder;
        public Action<ScheduleBuilder.ScheduleType>                                           OpenCodes;

        // the write, named — what moved, where
        public Action<TablePlacer.Outcome>                                                    Placed;

        public Action<TablesDraft>                                                            FillProject;
    }
}
