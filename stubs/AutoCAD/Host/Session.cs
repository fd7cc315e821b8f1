// Stand-in for the AutoCAD API, host side: the program's start and end, shared by AcadHost and the tests.
// Start makes the application with one drawing; Load finds the plug-in's IExtensionApplication, calls its
// Initialize and registers its commands; Quit goes the way the host's QUIT goes and ends with Terminate.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace StandIn.Host
{
    public static class Session
    {
        public static CommandDispatcher Dispatcher { get; } = new CommandDispatcher();
        public static CommandRegistry Registry => Dispatcher.Registry;
        public static IExtensionApplication Extension { get; private set; }

        /// <summary>The application with one new drawing (and the ribbon, where WPF can run).</summary>
        public static Document Start()
        {
            if (AcCore.DocumentManager.Count == 0) AcCore.DocumentManager.AddFrom(null);
            try { MakeRibbon(); }
            catch (System.Exception) { /* WPF is not here: the program runs without a ribbon */ }
            return AcCore.DocumentManager.MdiActiveDocument;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void MakeRibbon() => Autodesk.Windows.ComponentManager.CreateRibbon();

        /// <summary>Loads the plug-in: its IExtensionApplication is made and initialised, then its commands registered.</summary>
        public static IExtensionApplication Load(Assembly plugin)
        {
            Type[] types;
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            Type app = null;
            foreach (Type t in types)
            {
                try { if (!t.IsAbstract && !t.IsInterface && typeof(IExtensionApplication).IsAssignableFrom(t)) { app = t; break; } }
                catch (SystemException) { }   // a type that cannot load here is not the entry
            }
            if (app != null)
            {
                Extension = (IExtensionApplication)Activator.CreateInstance(app, true);
                // A failing Initialize is reported and the load goes on to the commands, as the host does.
                try { Extension.Initialize(); }
                catch (System.Exception ex) { HostIO.Out.WriteLine("\n" + app.FullName + ".Initialize failed: " + ex); }
            }
            Registry.Register(plugin);
            Dispatcher.Idle();
            return Extension;
        }

        /// <summary>
        /// QUIT: the active drawing is locked for QUIT (a veto keeps the program open), BeginQuit is raised, every
        /// drawing closes (one held open aborts the quit: QuitAborted), and the plug-in's Terminate runs.
        /// </summary>
        public static bool Quit()
        {
            Document doc = AcCore.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                try { doc.LockDocument(DocumentLockMode.Write, "QUIT", "QUIT", false).Dispose(); }
                catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.LockViolation) { return false; }
            }
            AcCore.RaiseBeginQuit();
            foreach (Document d in AcCore.DocumentManager.ToList())
                if (!AcCore.DocumentManager.Close(d)) { AcCore.RaiseQuitAborted(); return false; }
            Extension?.Terminate();
            return true;
        }
    }
}
