using System.IO;

namespace LandscapeSuite.Core
{
    /// <summary>A file that could not be read as a drawing.</summary>
    public sealed class NotADrawingException : IOException
    {
        public string Path { get; private set; }

        public NotADrawingException(string path, string why)
            : base(System.IO.Path.GetFileName(path ?? "") + " was not read: " + (why ?? "not a drawing"))
        {
            // The full path is kept here even though the message shows only its file name.
            Path = path;
        }
    }
}
