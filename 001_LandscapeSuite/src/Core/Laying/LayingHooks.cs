/*
 * Process-wide hooks held as static delegate fields. Each is null until assigned, so invoking an
 * unset hook directly throws, and assigning one replaces the handler for every caller.
 */
using System;

namespace LandscapeSuite.Core.Laying
{
    public static class LayingHooks
    {
        public static Action<string, Action<string, string, string>> PickBand;
        public static Action<string, string, string, Action<string, string, string>> PickBandOn;
        public static Action<string, Action<string, string, string>> PickPlant;
        public static Action<string, string, string, Action<string, string, string>> PickItem;
        public static Action<string, string> ShowItem;
        public static Action<string> NewVariant;
        public static Action OpenLibrary;
        public static Action RunStarted;
        public static Action RunEnded;
    }
}
