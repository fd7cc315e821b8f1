/*
 * Builds a one-line build stamp from a fixed target label, the suite assembly's version and
 * AutoCAD's ACADVER system variable. Version and Acad each cache a lookup in a static field so
 * later reads skip reflection and the AutoCAD call, while Stamp joins the three parts afresh on
 * every read.
 */
using System;
using System.Reflection;

namespace LandscapeSuite
{
    internal static class BuildInfo
    {
        public const string Target = "net48 · AutoCAD 2020-2024";
        private static string _ver;
        private static string _acad;

        public static string Version
        {
            get
            {
                if (_ver != null) return _ver;
                try
                {
                    Assembly asm = typeof(BuildInfo).Assembly;
                    var attrs = (AssemblyInformationalVersionAttribute[])asm.GetCustomAttributes(
                        typeof(AssemblyInformationalVersionAttribute), false);
                    _ver = attrs != null && attrs.Length != 0 && !string.IsNullOrEmpty(attrs[0].InformationalVersion)
                        ? attrs[0].InformationalVersion
                        : asm.GetName().Version.ToString();
                }
                catch { _ver = "unknown"; }
                return _ver;
            }
        }

        public static string Acad
        {
            get
            {
                if (_acad != null) return _acad;
                try
                {
                    object v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER");
                    // Only a non-empty value is cached. On an exception or an empty value, _acad
                    // stays null, so this read returns "?" and the next read asks AutoCAD again.
                    if (v != null && v.ToString().Length > 0) _acad = v.ToString();
                }
                catch { }
                return _acad ?? "?";
            }
        }

        public static string Stamp
        {
            get { return Target + " · suite " + Version + " · ACADVER " + Acad; }
        }
    }
}
