namespace LandscapeSuite.Core.Codes
{
    /// <summary>
    /// One block's row as the register's editor holds it: its keys, its code,
    /// the revision it was issued in, and the editor's flags.
    /// </summary>
    public sealed class CodeRow
    {
        public string Key = "", BlockId = "", VariantKey = "", ItemName = "", Code = "", IssuedRev = "";
        public bool Erased, LetGo, Typed;
        /// <summary>
        /// Any revision that is not blank marks the row as issued.
        /// </summary>
        public bool Issued => !string.IsNullOrWhiteSpace(IssuedRev);
        /// <summary>
        /// A shallow copy; every field is a string or a bool, so the copy shares no state that can
        /// change.
        /// </summary>
        public CodeRow Clone() => (CodeRow)MemberwiseClone();
    }

    /// <summary>
    /// One issued code a reassignment dropped: the memory the register carries
    /// of the old code, the item it belonged to, and when it was dropped.
    /// </summary>
    public sealed class Remembered
    {
        /// <summary>
        /// AtUtc is kept as text, as read and written.
        /// </summary>
        public string Key = "", ItemName = "", OldCode = "", AtUtc = "";
    }
}
