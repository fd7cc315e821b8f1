// Stand-in for the AutoCAD API: the publisher's events. The stand-in does not plot or publish; whoever
// publishes calls the Raise methods in the order a publish job goes.
namespace Autodesk.AutoCAD.Publishing
{
    public partial class Publisher
    {
        public event AboutToBeginBackgroundPublishingEventHandler AboutToBeginBackgroundPublishing;
        public event AboutToBeginPublishingEventHandler AboutToBeginPublishing;
        public event EndPublishEventHandler EndPublish;
        public event CancelledOrFailedPublishingEventHandler CancelledOrFailedPublishing;

        public void RaiseAboutToBeginBackgroundPublishing() => AboutToBeginBackgroundPublishing?.Invoke(this, new AboutToBeginBackgroundPublishingEventArgs());
        public void RaiseAboutToBeginPublishing() => AboutToBeginPublishing?.Invoke(this, new AboutToBeginPublishingEventArgs());
        public void RaiseEndPublish() => EndPublish?.Invoke(this, new EndPublishEventArgs());
        public void RaiseCancelledOrFailedPublishing() => CancelledOrFailedPublishing?.Invoke(this, new CancelledOrFailedPublishingEventArgs());
    }
}
