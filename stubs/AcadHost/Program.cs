// AcadHost: a short console program in the CAD host's place, for the stand-in of the AutoCAD API. It does the
// host's part only: it makes the application with one drawing, loads LandscapeSuite.dll (the path given as the
// first argument, or the one beside this program), calls the plug-in's Initialize and registers its commands,
// then reads standard input:
//   a command name runs that command (through the drawing's lock and its events); the lines after it answer
//   its prompts (x,y[,z] a point, a keyword, a number, text, a handle, handles for a selection, an empty line
//   for Enter, *Cancel* for Esc);
//   LIST prints the drawing's entities; QUIT closes the drawings, calls the plug-in's Terminate and ends.
using System;
using System.IO;
using System.Reflection;
using StandIn.Host;

namespace AcadHost
{
    internal static class Program
    {
        // The host's command thread is a single-threaded apartment, as AutoCAD's is; the suite reads the drawing's
        // unit only there (BillUnits).
        [STAThread]
        static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LandscapeSuite.dll");
            HostIO.Input.Reader = Console.In;
            HostIO.Input.EchoReader = Console.IsInputRedirected;

            Session.Start();
            Assembly plugin;
            try { plugin = Assembly.LoadFrom(Path.GetFullPath(path)); }
            catch (Exception ex) { Console.Error.WriteLine("Cannot load " + path + ": " + ex.Message); return 2; }
            Session.Load(plugin);
            Console.WriteLine();
            Console.WriteLine(Session.Registry.Count + " commands registered from " + Path.GetFileName(path) + ".");
            foreach (var r in Session.Registry.Refused)
                Console.WriteLine("  " + r.Key.GlobalName + " is defined again by " + r.Key.Method.DeclaringType.FullName + "." + r.Key.Method.Name
                    + "; not registered: " + r.Value + " keeps the name.");

            for (;;)
            {
                Console.Write("\nCommand: ");
                string line = HostIO.Input.Next(out bool echo);
                if (line == null)
                {
                    // The input is over: the program ends as QUIT ends it, and ends even when the quit is held.
                    Console.WriteLine();
                    if (!Session.Quit()) Session.Extension?.Terminate();
                    return 0;
                }
                if (echo) Console.WriteLine(line);
                string word = line.Trim();
                if (word.Length == 0) continue;
                if (string.Equals(word, "QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    if (Session.Quit()) return 0;
                    Console.WriteLine("The quit was stopped.");
                    continue;
                }
                if (string.Equals(word, "LIST", StringComparison.OrdinalIgnoreCase))
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) DrawingList.Write(doc.Database, Console.Out);
                    continue;
                }
                // An exception no handler caught is reported and the program goes on, as the host does.
                try { Session.Dispatcher.Run(word); }
                catch (Exception ex) { Console.WriteLine("\nUnhandled exception: " + ex); }
            }
        }
    }
}
