using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The kind a pattern's name reads as when it makes no size set of its own: the size-set
    /// pills leave such a name out, as the variant list does (a set is offered only when its
    /// kind is one).
    /// </summary>
    internal static class FunctionKind
    {
        public const SetKind Sizeset = SetKind.None;
    }
}
