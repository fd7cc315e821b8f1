/*
 * Holds one assign or replace request as public fields and derives flags and a count of placed
 * copies from them through read-only properties. Count picks its source by Pick: 4 counts SizeIds,
 * 3 counts the kept items of a run, and any other value goes to AssignRules.Count with AllOfName
 * and Selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// What an assign or replace request asks for: the act, the item, how it
    /// draws and which placed copies it reaches.
    /// </summary>
    public sealed class AssignAsk
    {
        public const string Assign = "assign";
        public const string Replace = "replace";
        public const string Line = "line";

        /// <summary>
        /// Only the exact value "replace" makes IsReplace true; every other Act value reads as an
        /// assign.
        /// </summary>
        public string Act = "assign";
        public string What = "";
        public string WhatCode = "";
        public string DrawnAs = "block";
        public Func<BlockDef, string, string> Refuse;
        public int Selection = 1;
        public int AllOfName;
        public int Pick = 2;
        public string NameMeans;
        public string NameMeansId;
        public string TheirsWords = "";
        public string TheirsPicture;
        public bool OffMiddle;
        public bool DomainOpen;
        public List<string> Left = new List<string>();
        public Func<Window, bool> SelectMore;
        public bool Orphan;
        public List<bool> RunOfItem = new List<bool>();
        public int EveryN = 3;
        public string SizeWords = "";
        public List<ObjectId> SizeIds = new List<ObjectId>();

        public bool IsLine
        {
            get { return DrawnAs == Line; }
        }

        public bool IsReplace
        {
            get { return Act == Replace; }
        }

        public bool SaysChange
        {
            get { return IsReplace || Orphan; }
        }

        public bool IsHatch
        {
            get { return DrawnAs == "hatch"; }
        }

        public bool InRun
        {
            // A run needs two or more items, so a null or one-item list is no run and NthCount
            // returns 0.
            get { return RunOfItem != null && RunOfItem.Count > 1; }
        }

        public int NthCount
        {
            get
            {
                if (!InRun) return 0;
                // Passes the run length, the step EveryN (3 unless changed) and a lookup of each
                // item's flag, then counts the entries that come back.
                return RunPicks.EveryNthKept(RunOfItem.Count, EveryN, i => RunOfItem[i]).Count;
            }
        }

        public bool HasSize
        {
            // Size ids matter only on a replace; on an assign this stays false even when ids are
            // listed.
            get { return IsReplace && SizeIds != null && SizeIds.Count > 0; }
        }

        public int Count
        {
            get
            {
                if (Pick == 4) return SizeIds != null ? SizeIds.Count : 0;
                if (Pick == 3) return NthCount;
                return AssignRules.Count(Pick, AllOfName, Selection);
            }
        }
    }
}
