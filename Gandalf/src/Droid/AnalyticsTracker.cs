using System.Collections.Generic;
using Analytics;
using Common;
using Common.Tracking;

namespace Gandalf.Droid
{
    /// <summary>
    /// The app's tracker, which TrackHelper reaches once the user has opted in: the opt-in, pages,
    /// events, user properties and custom dimensions go to the analytics service; it is sent nothing else.
    /// </summary>
    public class AnalyticsTracker : ITracker, IManager
    {
        private readonly AnalyticsClient client;

        public AnalyticsTracker(AnalyticsClient client)
        {
            this.client = client;
        }

        public void Initialize() { }
        public string CreateAuthentication(string firstName, string lastName, string email, string phoneNumber) => "";
        public void Event(string category, string activityType, string attrib, Dictionary<string, string> eventData = null) => client.Event(category, activityType, attrib, TrackHelper.GetLine(eventData));
        public void ForEveryEvent(string name, string value) { }
        public void Page(string PageNameToTrack) => client.Page(PageNameToTrack);
        public void PushToken(object token) { }
        public void Set(string name, string value) { }
        public void SetCustomDimension(string val, UserDimension dimension) => client.Dimension(dimension.ToString(), val);
        public void SetUserProfile(string val, string attrib) => client.Property(attrib, val);
        public void SetOptedIn(bool analyticsAvailable) => client.OptIn(analyticsAvailable);
        public bool TrackInDemoMode() => true;

        public void OnManagerSystemReady() { }
        public void OnManagerSystemShutdown() { }
    }
}
