using System;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>The seat's own lens: whether it is on, and the size the command
    /// line chose. Kept in the settings table under keys of this machine.</summary>
    internal static class LensSeat
    {
        static bool _sizeRead;

        static string Key(string what)
        {
            string machine;
            // A seat whose machine name cannot be read shares the keys under "seat" with every
            // other such seat.
            try { machine = Environment.MachineName ?? "seat"; }
            catch { machine = "seat"; }
            return "seat_lens." + machine + "." + what;
        }

        /// <summary>Showing; a seat that has never chosen shows. By default the
        /// lay's own setting, "lay".</summary>
        public static bool On(string what = "lay")
        {
            // Only a stored "0" hides the lens; a missing key or any other value shows it.
            try { return Db.GetSetting(Key(what)) != "0"; }
            catch (Exception e)
            {
                Fault.Note("LensSeat — the seat's lens was not read; it shows", e);
                return true;
            }
        }

        public static void Keep(bool on, string what = "lay")
        {
            try { Db.SetSettingIfChanged(Key(what), on ? "1" : "0"); }
            catch (Exception e) { Fault.Note("LensSeat — the seat's lens was not kept", e); }
        }

        /// <summary>How big it is drawn, read from the settings once; StepSize
        /// turns it to the next and keeps it.</summary>
        public static LandscapeSuite.Core.Laying.LensSize Size()
        {
            // The stored size is read only once per session; later changes in the table are not
            // seen until restart.
            if (!_sizeRead)
            {
                _sizeRead = true;
                string w = Get("size");
                LandscapeSuite.Core.Laying.LayLens.Size =
                    w == "S" ? LensSize.S : w == "L" ? LensSize.L : LensSize.M;
            }
            return LandscapeSuite.Core.Laying.LayLens.Size;
        }

        public static LandscapeSuite.Core.Laying.LensSize StepSize()
        {
            // Reading first makes sure the stored size is loaded before stepping, so a first step
            // does not start from the unread default.
            Size();
            LandscapeSuite.Core.Laying.LayLens.Size = LandscapeSuite.Core.Laying.LayLens.Next(LandscapeSuite.Core.Laying.LayLens.Size);
            Put("size", LandscapeSuite.Core.Laying.LayLens.SizeWord(LandscapeSuite.Core.Laying.LayLens.Size));
            return LandscapeSuite.Core.Laying.LayLens.Size;
        }

        public static string Get(string what)
        {
            // A missing setting comes back as an empty string, as does a failed read.
            try { return Db.GetSetting(Key(what)) ?? ""; }
            catch (Exception e)
            {
                Fault.Note("LensSeat — the seat's " + what + " was not read", e);
                return "";
            }
        }

        public static void Put(string what, string value)
        {
            // A null value is kept as an empty string.
            try { Db.SetSettingIfChanged(Key(what), value ?? ""); }
            catch (Exception e) { Fault.Note("LensSeat — the seat's " + what + " was not kept", e); }
        }
    }
}
