/*
 * Acts out what happens around the app on the phone. "open" finds a view model type by its simple
 * name in the app assembly and navigates to it. "assistant" asks the assistant manager for a
 * program or for a mute. "push" builds notification data from key=value words. Every other verb is
 * treated as the watch: it connects the session if the watch is inactive, may deliver one
 * partial-model change, and then prints and clears what the app sent to the watch.
 */
using System;
using System.Linq;
using Common;
using Gandalf.Droid;
using Gandalf.Managers.AIAssistantManager;
using Gandalf.ROS;
using Gandalf.ViewModels;
using Gandalf.Wearables;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Newtonsoft.Json;

namespace Host
{
    /// <summary>
    /// What the phone does around the app, as typed lines: its own views open a screen (the
    /// developer pages), its assistant is asked for a program or a mute, a push notification
    /// arrives, a watch comes in reach and sends a change.
    /// </summary>
    public partial class HostSession
    {
        void Platform(string verb, string rest)
        {
            var words = (rest ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (verb == "open")
            {
                // The name must match exactly, case included. If two view models share a name, the
                // first one GetTypes lists is used.
                var type = typeof(Gandalf.App).Assembly.GetTypes().FirstOrDefault(t => t.Name == rest && typeof(IMvxViewModel).IsAssignableFrom(t));
                if (type == null)
                    Say("no view model " + rest);
                else
                    NavigationHelper.ShowViewModel(type);
            }
            else if (verb == "assistant")
            {
                var assistant = (DroidAIAssistantManager)Mvx.GetSingleton<IAIAssistantManager>();
                if (words.FirstOrDefault() == "program" && words.Length > 1)
                {
                    // The name is cut from the whole text, so inner spaces survive: "program
                    // Restaurant Loud" gives "Restaurant Loud".
                    var name = rest.Substring("program".Length).Trim();
                    if (!assistant.AskProgram(name))
                        Say("the assistant knows no program " + name);
                }
                else if (rest == "mute on" || rest == "mute off")
                    assistant.AskMute(rest == "mute on");
                else
                    Say(Help);
            }
            else if (verb == "push")
            {
                // The key is the text before the first '=', and the value runs up to any second
                // '=': "a=b=c" maps a to b. A key typed twice makes ToDictionary throw.
                var data = words.Where(w => w.Contains('=')).ToDictionary(w => w.Split('=')[0], w => w.Split('=')[1]);
                // The first word is the notification type. It is written last, so it overrides a
                // typed key of the same name. With no words it is null.
                data[RosRemoteNotificationInfo.messageKeyType] = words.FirstOrDefault();
                PushNotifications.Receive(data, words.Contains("tapped"), data.TryGetValue("action", out var action) ? action : null);
            }
            else
            {
                // .Result waits synchronously for the singleton.
                var watch = (WatchManager)Singleton.Get<IDeviceManager>().Result;
                if (!watch.Active)
                    watch.Session.Connect();
                if (words.Length == 2)
                {
                    var protocol = Singleton.Get<IDeviceProtocol>().Result;
                    // "3" becomes the int 3, "true" becomes a bool, and anything else stays text.
                    // For example, "watch volume.left 3" sends the key path [volume, left] with
                    // the value 3.
                    object value = int.TryParse(words[1], out var number) ? number : bool.TryParse(words[1], out var flag) ? flag : (object)words[1];
                    watch.Receive(protocol.PackMessage(protocol.CreateMessage(words[0].Split('.'), value), MessageType.PartialModel));
                }
                // Printing and clearing happen under one lock, so no message can be added between
                // them and lost.
                lock (watch.Session.Sent)
                {
                    watch.Session.Sent.ForEach(m => Say("watch got " + JsonConvert.SerializeObject(m.Values)));
                    watch.Session.Sent.Clear();
                }
            }
        }
    }
}
