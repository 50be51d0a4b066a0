// Stands in for Xamarin.Android's Android.App notifications and Android.Provider's settings actions:
// a notification keeps its title and text, and the notification manager hands each one posted to
// the starter, which plays the phone's notification shade.
using System;
using Android.Content;

namespace Android.App
{
    public class Notification : Java.Lang.Object
    {
        Notification(string title, string text)
        {
            Title = title;
            Text = text;
        }

        /// <summary>What the shade shows of it.</summary>
        public string Title { get; }

        public string Text { get; }

        public class Builder
        {
            string title, text;

            public Builder(Context context) { }

            public Builder SetContentTitle(string title) { this.title = title; return this; }

            public Builder SetContentText(string text) { this.text = text; return this; }

            public Notification Build() => new Notification(title, text);
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager() { }

        /// <summary>The shade: the starter learns of each notification posted.</summary>
        public event Action<Notification> Posted;

        public void Notify(string tag, int id, Notification notification) => Posted?.Invoke(notification);
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";
    }
}
