// Stands in for the analytics service's client that the platform's tracker hands the app's tracking
// to: no network; what the service receives (the user's opt-in, pages viewed, events, user properties,
// custom dimensions) is appended to a file the starter names, one line each.
using System;
using System.IO;

namespace Analytics
{
    public class AnalyticsClient
    {
        readonly string path;

        public AnalyticsClient(string path) { this.path = path; }

        public void OptIn(bool optedIn) => Append("opt-in " + optedIn);

        public void Page(string name) => Append("page " + name);

        /// <summary>An event: its category, action and label, then its data as "key:value" pairs.</summary>
        public void Event(string category, string action, string label, string data) => Append("event " + category + " " + action + " " + label + " " + data);

        /// <summary>A user property: its name and value.</summary>
        public void Property(string name, string value) => Append("property " + name + " " + value);

        /// <summary>A custom dimension: which one and its value.</summary>
        public void Dimension(string dimension, string value) => Append("dimension " + dimension + " " + value);

        void Append(string line)
        {
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
    }
}
