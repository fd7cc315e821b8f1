/*
 * One compared field, with its project value beside its library value.
 */
namespace LandscapeSuite.Data
{
    public sealed class LibraryDiffRow
    {
        public string What, InProject, InLibrary;
    }
}
