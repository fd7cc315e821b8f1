// Stand-in for the AutoCAD API: the exception the host throws, carrying an ErrorStatus.
namespace Autodesk.AutoCAD.Runtime
{
    public partial class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotApplicable) { }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }

        public ErrorStatus ErrorStatus { get; }
    }
}
