using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using Gandalf.Wearables;
using Model;
using MvvmCross.Platform;

namespace Gandalf.Droid
{
    /// <summary>
    /// The phone's link to a watch: none is in reach until Connect (a paired watch running the
    /// app); then the owner that activated the session starts up with it. What the app sends is
    /// kept in Sent, as the watch got it.
    /// </summary>
    public class WatchSession : DeviceSession
    {
        private DeviceManager owner;
        private bool reachable;

        public List<Message> Sent { get; } = new List<Message>();

        public override bool IsSupported() => true;
        public override bool HasPairedDevice() => reachable;
        public override bool HasAppInstalled() => reachable;
        public override bool IsAvailable() => reachable;
        public override bool IsReady() => reachable;

        public override void Activate(object owner)
        {
            this.owner = owner as DeviceManager;
            if (reachable)
                this.owner?.StartupWithSession(this);
        }

        public void Connect()
        {
            reachable = true;
            owner?.StartupWithSession(this);
        }

        public override void SendMessage(Message message)
        {
            lock (Sent)
                Sent.Add(message);
        }
    }

    /// <summary>The watch's manager: its session, and what arrives from the watch applied to the model.</summary>
    public class WatchManager : DeviceManager
    {
        public WatchSession Session { get; } = new WatchSession();

        public override bool Start()
        {
            Session.Activate(this);
            return Session.IsSupported();
        }

        public override bool DeviceHasPairedDevice() => Session.HasPairedDevice();
        public override bool DeviceHasAppInstalled() => Session.HasAppInstalled();
        public override ConnectionManager CreateConnectionManager() => new ConnectionManager(Session, Singleton.Get<IDeviceProtocol>().Result);
        public override ModelObserver CreateModelObserver() => new ModelObserver();

        /// <summary>A message from the watch (as the protocol packs it) changes the model.</summary>
        public void Receive(Message message)
        {
            var protocol = Singleton.Get<IDeviceProtocol>().Result;
            if (Active && protocol.TypeFromMessage(message) != MessageType.Unknown)
                new ModelMapper(Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem).UpdateModelFromMessage(protocol.ContentFromMessage(message));
        }
    }

    public class WatchManagerFactory : DeviceManagerFactory
    {
        public override Task<IManager> CreateInstance() => Task.FromResult<IManager>(new WatchManager());
    }

    /// <summary>Messages as dictionaries: a packed one holds its type, its time and its content.</summary>
    public class WatchProtocol : IDeviceProtocol
    {
        private const string TypeKey = "type", TimeKey = "time", ContentKey = "content";

        public Message CreateMessage() => new Message();

        public Message CreateMessage(string[] keys, object value)
        {
            for (var i = keys.Length - 1; i >= 0; i--)
                value = new Dictionary<string, object> { [keys[i]] = value };
            return new Message((Dictionary<string, object>)value);
        }

        public Message PackMessage(Message message, MessageType type) => new Message(new Dictionary<string, object>
        {
            [TypeKey] = type.ToString(),
            [TimeKey] = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds,
            [ContentKey] = message.Values
        });

        public MessageType TypeFromMessage(Message message)
        {
            MessageType type;
            return message.Values.TryGetValue(TypeKey, out var value) && Enum.TryParse(value as string, out type) ? type : MessageType.Unknown;
        }

        public double TimeStampFromMessage(Message message) => Convert.ToDouble(message.Values[TimeKey]);

        public Message ContentFromMessage(Message message) => message.GetMessage(ContentKey);

        public void OnManagerSystemReady() { }
        public void OnManagerSystemShutdown() { }
    }
}
