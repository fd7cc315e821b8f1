using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The one door every UNDO / U the suite sends goes through: awaited inside a command,
    /// run at once, or queued for when the command line is next idle.
    /// </summary>
    public static class SuiteUndo
    {
        /// <summary>Runs the command words inside the running command and waits for them.</summary>
        public static async Task Async(Editor ed, params object[] words)
        {
            await ed.CommandAsync(words);
        }

        /// <summary>Runs the command words at once, inside the running command.</summary>
        public static void Sync(Editor ed, params object[] words)
        {
            ed.Command(words);
        }

        /// <summary>
        /// Queues a command line for when the drawing is next idle (after the running command
        /// ends), e.g. "_.UNDO 3 ". Nothing is echoed.
        /// </summary>
        public static void Queue(Document doc, string command)
        {
            if (doc == null || string.IsNullOrEmpty(command)) return;
            doc.SendStringToExecute(command, true, false, false);
        }
    }
}
