// Stands in for MvvmCross 5's MvvmCross.Platform.WeakSubscription: subscriptions to an event that
// deliver it to a handler until they are disposed. Unlike the library's, they hold the handler
// strongly, so the subscriber stays alive while the source does, or until Dispose.
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;

namespace MvvmCross.Platform.WeakSubscription
{
    public class MvxWeakEventSubscription<TSource, TEventArgs> : IDisposable where TSource : class
    {
        private readonly EventInfo eventInfo;
        private readonly Delegate sourceHandler;
        /// <summary>
        /// The source is kept by a strong reference, where the library holds only a weak one to it.
        /// </summary>
        private object source;
        private EventHandler<TEventArgs> targetHandler;

        /// <summary>The event is looked up by name on TSource.</summary>
        public MvxWeakEventSubscription(TSource source, string sourceEventName, EventHandler<TEventArgs> targetEventHandler)
            : this(source, typeof(TSource).GetEvent(sourceEventName), targetEventHandler)
        {
        }

        protected MvxWeakEventSubscription(object source, EventInfo sourceEventInfo, EventHandler<TEventArgs> targetEventHandler)
        {
            if (sourceEventInfo == null)
                throw new ArgumentException("No such event on " + typeof(TSource).FullName);
            this.source = source;
            eventInfo = sourceEventInfo;
            targetHandler = targetEventHandler;
            var onSourceEvent = typeof(MvxWeakEventSubscription<TSource, TEventArgs>).GetMethod(nameof(OnSourceEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            sourceHandler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, onSourceEvent);
            eventInfo.AddEventHandler(source, sourceHandler);
        }

        /// <summary>
        /// Forwards every event until Dispose; the library's handler first checks that the
        /// subscriber is still alive, and detaches itself once that subscriber has been collected.
        /// </summary>
        private void OnSourceEvent(object sender, TEventArgs e) => targetHandler?.Invoke(sender, e);

        public void Dispose()
        {
            if (source == null)
                return;
            eventInfo.RemoveEventHandler(source, sourceHandler);
            source = null;
            targetHandler = null;
        }
    }

    public class MvxNotifyPropertyChangedEventSubscription : MvxWeakEventSubscription<INotifyPropertyChanged, PropertyChangedEventArgs>
    {
        public MvxNotifyPropertyChangedEventSubscription(INotifyPropertyChanged source, EventHandler<PropertyChangedEventArgs> targetEventHandler)
            : base(source, nameof(INotifyPropertyChanged.PropertyChanged), targetEventHandler)
        {
        }
    }

    public class MvxNotifyCollectionChangedEventSubscription : MvxWeakEventSubscription<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>
    {
        public MvxNotifyCollectionChangedEventSubscription(INotifyCollectionChanged source, EventHandler<NotifyCollectionChangedEventArgs> targetEventHandler)
            : base(source, nameof(INotifyCollectionChanged.CollectionChanged), targetEventHandler)
        {
        }
    }

    /// <summary>Any event whose handler takes (object, an EventArgs).</summary>
    public class MvxGeneralEventSubscription : MvxWeakEventSubscription<object, EventArgs>
    {
        public MvxGeneralEventSubscription(object source, EventInfo eventInfo, EventHandler<EventArgs> targetEventHandler)
            : base(source, eventInfo, targetEventHandler)
        {
        }
    }

    public static class MvxWeakSubscriptionExtensionMethods
    {
        public static MvxNotifyPropertyChangedEventSubscription WeakSubscribe(this INotifyPropertyChanged source, EventHandler<PropertyChangedEventArgs> eventHandler)
            => new MvxNotifyPropertyChangedEventSubscription(source, eventHandler);

        public static MvxNotifyCollectionChangedEventSubscription WeakSubscribe(this INotifyCollectionChanged source, EventHandler<NotifyCollectionChangedEventArgs> eventHandler)
            => new MvxNotifyCollectionChangedEventSubscription(source, eventHandler);

        public static MvxGeneralEventSubscription WeakSubscribe(this EventInfo eventInfo, object source, EventHandler<EventArgs> eventHandler)
            => new MvxGeneralEventSubscription(source, eventInfo, eventHandler);
    }
}
