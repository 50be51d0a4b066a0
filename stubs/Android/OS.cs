// Stands in for Xamarin.Android's Android.OS, Android.Util and Android.Runtime: a main looper whose
// handler runs a posted action at once on the posting thread, the build facts of a phone on API 33,
// a log that writes to System.Diagnostics.Trace, and the resource id table hook.
using System;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        Looper() { }

        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper) { }

        public bool Post(Action action)
        {
            action();
            return true;
        }
    }

    public enum BuildVersionCodes { Lollipop = 21, M = 23, Tiramisu = 33 }

    public static class Build
    {
        public static string Model => "Stand-in";
        public static string Manufacturer => "Stand-in";
        public static string RadioVersion => "";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Sdk => ((int)SdkInt).ToString();
            public static string Release => "13";
            public static string Codename => "REL";
        }
    }

    public sealed class ParcelUuid : Java.Lang.Object
    {
        public Java.Util.UUID Uuid { get; }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, tag);
            return 0;
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
