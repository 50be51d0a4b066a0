/*
 * Declares the analytics tracking contract and a do-nothing implementation of it. NullTracker has
 * a private constructor, so its static Tracker field holds its only instance, shared by every
 * caller that needs it.
 */
using System.Collections.Generic;

namespace Common.Tracking
{
    /// <summary>
    /// These values name the dimension passed to SetCustomDimension.
    /// </summary>
    public enum UserDimension
    {
        Source,
        Watch,
        SystemSize,
        TSGState,
        NudgingLevel,
        NudgingWick
    }

    /// <summary>
    /// An analytics service that TrackHelper reports to; the app registers one as ITracker in
    /// Singleton.
    /// </summary>
    public interface ITracker
    {
        void Initialize();
        string CreateAuthentication(string firstName, string lastName, string email, string phoneNumber);
        void Event(string category, string activityType, string attrib, Dictionary<string, string> eventData = null);
        void ForEveryEvent(string name, string value);
        void Page(string PageNameToTrack);
        void PushToken(object token);
        void Set(string name, string value);
        void SetCustomDimension(string val, UserDimension dimension);
        void SetUserProfile(string val, string attrib);
        void SetOptedIn(bool analyticsAvailable);
        bool TrackInDemoMode();
    }

    /// <summary>
    /// The tracker used while tracking is off or none is registered: it records nothing.
    /// </summary>
    public class NullTracker : ITracker
    {
        /// <summary>
        /// Typed as ITracker, so it can be used anywhere a tracker is expected.
        /// </summary>
        public static readonly ITracker Tracker = new NullTracker();

        private NullTracker()
        {
        }

        public void Initialize() { }
        public string CreateAuthentication(string firstName, string lastName, string email, string phoneNumber) { return ""; }
        /// <summary>
        /// eventData may be null and is ignored either way.
        /// </summary>
        public void Event(string category, string activityType, string attrib, Dictionary<string, string> eventData = null) { }
        public void ForEveryEvent(string name, string value) { }
        public void Page(string PageNameToTrack) { }
        public void PushToken(object token) { }
        public void Set(string name, string value) { }
        public void SetCustomDimension(string val, UserDimension dimension) { }
        public void SetUserProfile(string val, string attrib) { }
        public void SetOptedIn(bool analyticsAvailable) { }
        /// <summary>
        /// Answers false no matter what.
        /// </summary>
        public bool TrackInDemoMode() { return false; }
    }
}
