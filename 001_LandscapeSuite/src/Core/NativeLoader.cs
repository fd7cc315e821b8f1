using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

// Loads the native SQLite library by full path from beside this assembly, once, before any
// SQLite call, so the later open binds to the module already in the process.
namespace LandscapeSuite.Core
{
    /// <summary>
    /// Loads it by full path so the module is already in the process before any SQLite call. Any
    /// failure is swallowed, and SQLite then finds its library by its own search.
    /// </summary>
    public static class NativeLoader
    {
        static bool _done;

        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        public static void PreloadSqlite()
        {
            // Set before the attempt, so a failed or missing load is never retried in this
            // process.
            if (_done) return;
            _done = true;
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (dir == null) return;
                string path = Path.Combine(dir, "e_sqlite3.dll");          // copied beside our DLL
                // Falls back to the runtimes folder layout for the win-x64 package; other
                // architectures are not looked for.
                if (!File.Exists(path))
                    path = Path.Combine(
                        dir, "runtimes", "win-x64", "native", "e_sqlite3.dll");
                if (!File.Exists(path))
                    return;
                LoadLibrary(path);
            }
            catch
            {
            }
        }
    }
}
