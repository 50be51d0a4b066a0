// Stands in for Xamarin.Android's Android.Content, Android.Content.Res and Android.Preferences:
// a context kept in a data folder given by the starter (shared preferences are JSON files under
// <data folder>/shared_prefs, loaded on first use and written on Apply, so they survive a
// restart), a files folder beside them, broadcasts delivered to registered receivers, activities
// started handed to the starter (the phone's screen), and no bundled raw resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Bluetooth;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    public class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string NotificationService = "notification";

        readonly string dataFolder;
        readonly Dictionary<string, SharedPreferences> preferences = new Dictionary<string, SharedPreferences>();
        readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();
        BluetoothManager bluetoothManager;
        NotificationManager notificationManager;

        public Context(string dataFolder, string packageName)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            PackageName = packageName;
            Directory.CreateDirectory(this.dataFolder);
        }

        public string PackageName { get; }

        public Res.Resources Resources { get; } = new Res.Resources();

        /// <summary>The app's private files: &lt;data folder&gt;/files.</summary>
        public Java.IO.File FilesDir => new Java.IO.File(Path.Combine(dataFolder, "files"));

        public Java.Lang.Object GetSystemService(string name)
        {
            // Any name other than bluetooth or notification gives null here, whereas Android
            // returns a manager for each system service name it knows.
            lock (preferences)
                return name == BluetoothService ? bluetoothManager ??= new BluetoothManager(this)
                    : name == NotificationService ? notificationManager ??= new NotificationManager() : null;
        }

        /// <summary>The phone's screen: the starter learns of each activity started.</summary>
        public event Action<Intent> ActivityStarted;

        public void StartActivity(Intent intent) => ActivityStarted?.Invoke(intent);

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            lock (preferences)
            {
                if (!preferences.TryGetValue(name, out var prefs))
                    preferences.Add(name, prefs = new SharedPreferences(Path.Combine(dataFolder, "shared_prefs", name + ".json")));
                return prefs;
            }
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            // Always returns null, unlike Android, which returns the current sticky broadcast
            // matching the filter when there is one.
            return null;
        }

        /// <summary>Delivers the intent at once, on the calling thread, to every receiver whose filter has its action.</summary>
        public void SendBroadcast(Intent intent)
        {
            // Android queues a broadcast and runs the receivers later on the app's main thread,
            // unlike this direct call.
            List<BroadcastReceiver> targets;
            lock (receivers)
                targets = receivers.Where(r => r.Value.HasAction(intent.Action)).Select(r => r.Key).ToList();
            foreach (var receiver in targets)
                receiver.OnReceive(this, intent);
        }
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(string action) { Action = action; }

        public string Action { get; }

        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }

        /// <summary>
        /// PutExtra here takes only ints, which are not Java.Lang.Object, so this always gives
        /// null. Android instead returns the parcelable stored under the name.
        /// </summary>
        public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        public void AddAction(string action) => actions.Add(action);

        public bool HasAction(string action) => actions.Contains(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences
    {
        IDictionary<string, object> All { get; }
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        void Apply();
    }

    /// <summary>
    /// Reading a key as another type than it was stored with throws, as Android's ClassCastException.
    /// </summary>
    sealed class SharedPreferences : ISharedPreferences
    {
        readonly string path;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal SharedPreferences(string path)
        {
            this.path = path;
            if (File.Exists(path))
                foreach (var p in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateObject())
                    values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()
                        : p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32()
                        : (object)p.Value.GetBoolean();
        }

        public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }

        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }

        T Get<T>(string key, T defValue) { lock (values) return values.TryGetValue(key, out var v) ? (T)v : defValue; }

        public string GetString(string key, string defValue) => Get(key, defValue);

        public int GetInt(string key, int defValue) => Get(key, defValue);

        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);

        public ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences owner;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();

            internal Editor(SharedPreferences owner) { this.owner = owner; }

            // A null string removes the key, as on Android.
            ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);

            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);

            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);

            /// <summary>
            /// Writes the file at once on the calling thread, whereas Android's apply updates
            /// memory at once and writes to disk in the background.
            /// </summary>
            public void Apply()
            {
                lock (owner.values)
                {
                    foreach (var c in changes)
                        if (c.Value == null) owner.values.Remove(c.Key); else owner.values[c.Key] = c.Value;
                    Directory.CreateDirectory(Path.GetDirectoryName(owner.path));
                    File.WriteAllText(owner.path, JsonSerializer.Serialize(owner.values));
                }
                changes.Clear();
            }
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>No raw resources are bundled with the stand-in: opening one fails as for an unknown id.</summary>
    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }

        public Stream OpenRawResource(int id) => throw new NotFoundException($"Resource ID #0x{id:x}");
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static Content.ISharedPreferences GetDefaultSharedPreferences(Content.Context context) =>
            context.GetSharedPreferences(context.PackageName + "_preferences", Content.FileCreationMode.Private);
    }
}
