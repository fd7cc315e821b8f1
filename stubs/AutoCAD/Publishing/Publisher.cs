// Stand-in for the AutoCAD API: the publisher's events. The stand-in does not plot or publish, so they
// are never raised.
namespace Autodesk.AutoCAD.Publishing
{
    public partial class Publisher
    {
        public event AboutToBeginBackgroundPublishingEventHandler AboutToBeginBackgroundPublishing;
        public event AboutToBeginPublishingEventHandler AboutToBeginPublishing;
        public event EndPublishEventHandler EndPublish;
        public event CancelledOrFailedPublishingEventHandler CancelledOrFailedPublishing;
    }
}
