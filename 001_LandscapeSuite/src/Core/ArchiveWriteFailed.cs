using System;
using System.IO;

#nullable enable

namespace LandscapeSuite.Core
{
    /// <summary>The work was carried out but its result could not be saved: the record of where it had got to would not write.
    /// The inner exception's message is carried over, or a plain message when there is none.</summary>
    internal sealed class ArchiveWriteFailed : IOException
    {
        /// <summary>
        /// A null inner still gives a readable message, while the null is kept as the inner
        /// exception.
        /// </summary>
        public ArchiveWriteFailed(Exception inner) : base(inner == null ? "the archive could not be written" : inner.Message, inner) { }
    }
}
