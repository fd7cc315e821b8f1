using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The drawings-now read: what is open right now (the front drawing and the open set) over
    /// what the project lists (the registered set) and the lock verdicts. A drawing is the
    /// project's when it is listed and no lock stands in its way: the front drawing's own lock,
    /// or the verdict recorded when it was last locked out. The health gate asks it, path by
    /// path, whether the project's drawings speak for that path.
    /// </summary>
    public sealed class ProjectDrawings
    {
        /// <summary>The front drawing's path.</summary>
        public string Front;
        /// <summary>The front drawing is locked out of the project here.</summary>
        public bool FrontLocked;
        /// <summary>The paths of every open drawing.</summary>
        public IList<string> Open = new List<string>();
        /// <summary>Whether the project lists a path; null when the list was not read, and then
        /// every path counts as listed.</summary>
        public Func<string, bool> Registered;
        /// <summary>Whether a path was locked out of this project when it was last open.</summary>
        public Func<string, bool> LockedBefore;

        private bool IsFront(string path) { return !string.IsNullOrEmpty(Front) && DrawingPath.Same(Front, path); }

        /// <summary>Whether a drawing is open now.</summary>
        public bool IsOpen(string path) { return Open != null && Open.Any(o => DrawingPath.Same(o, path)); }

        private bool Locked(string path)
        {
            if (IsFront(path)) return FrontLocked;
            return LockedBefore != null && LockedBefore(path);
        }

        /// <summary>The drawing is the project's: listed, and no lock stands in the way.</summary>
        public bool IsProjectDrawing(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            bool listed = Registered == null || Registered(path);
            return HealthGate.IsProjects(true, Locked(path), listed);
        }

        /// <summary>Whether the project's drawings speak for a path. A row with no path is not
        /// about any one drawing, so they speak for it.</summary>
        public bool Speaks(string path)
        {
            return string.IsNullOrEmpty(path) || IsProjectDrawing(path);
        }

        /// <summary>The front drawing stands outside the project.</summary>
        public bool FrontIsOutside { get { return !string.IsNullOrEmpty(Front) && !IsProjectDrawing(Front); } }
    }
}
