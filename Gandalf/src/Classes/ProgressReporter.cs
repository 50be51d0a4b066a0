using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Specialized;
using Common;

namespace Gandalf.Classes
{
    /// <summary>
    /// A progress reporter that fires an event whenever the progress has been reported to.
    /// This can, for example, be used with composite progress reporter.
    /// The <see cref="Progress"/> value is used to keep track of the progress in <typeparamref name="T"/>.
    /// </summary>
    public sealed class ProgressReporter<T> : IProgress<T>
    {
        /// <summary>
        /// Occurs when the <see cref="Progress"/> has changed.
        /// </summary>
        public event EventHandler ProgressChanged;

        // Invokes the event
        private void OnProgressChanged()
        {
            ProgressChanged.Raise(this);
        }

        /// <summary>
        /// The current progress.
        /// </summary>
        public T Progress { get; private set; }

        /// <summary>
        /// Report <param name="value"/> to the <see cref="Progress"/> and invokes the <see cref="ProgressChanged"/>.
        /// </summary>
        public void Report(T value)
        {
            // Set before raising, so handlers such as the composite's MinValue already read the
            // new value.
            Progress = value; // set the progress
            OnProgressChanged(); // raise an event
        }
    }

    /// <summary>
    /// A composite progress reporter that checks if a certain progress has been reported by the <see cref="ProgressReporter<T>"/>.
    /// Contains more <see cref="ProgressReporter<T>"/>.
    /// The is used to check if the progress has been reported for each individual reporter, and then const the progress.
    ///
    /// The observable collection should only be set once, but could be implemented so all the evenhandlers would be reattached.
    /// </summary>
    public sealed class CompositeProgressReporter<T> : IDisposable
    {
        /// <summary>
        /// Assigned only through the ProgressReporters setter, which moves the event wiring along
        /// with it; Dispose sets it to null.
        /// </summary>
        private ObservableCollection<ProgressReporter<T>> progressReporters;

        private bool isDisposed;

        /// <summary>
        /// Occurs when the <see cref="ProgressReporters"/> has reported progress change.
        /// </summary>
        public event EventHandler ProgressChanged;

        /// <summary>
        /// Assigning through the property subscribes to the empty collection, so reporters added
        /// later get their handlers attached.
        /// </summary>
        public CompositeProgressReporter()
        {
            // initializes an observable collection
            ProgressReporters = new ObservableCollection<ProgressReporter<T>>();
        }

        // Invokes the event
        private void OnProgressChanged()
        {
            ProgressChanged.Raise(this);
        }

        /// <summary>
        /// Holder for the <see cref="ProgressReporter<T>"/> which the progress is reported for.
        /// </summary>
        public ObservableCollection<ProgressReporter<T>> ProgressReporters
        {
            get
            {
                // Throws after Dispose, which also makes MinValue and MaxValue throw
                // ObjectDisposedException.
                if (isDisposed) throw new ObjectDisposedException(GetType().Name);
                return progressReporters;
            }
            private set
            {
                if (isDisposed) throw new ObjectDisposedException(GetType().Name);
                // Old handlers are detached before the swap so the previous collection stops
                // forwarding events; a null collection is skipped.
                DetachEventHandlers(progressReporters); // remove old eventhandlers
                progressReporters = value; // set new
                AttachEventHandlers(progressReporters); // add new event handlers
            }
        }

        // Find the lowest value
        public T MinValue()
        {
            // Uses Comparer<T>.Default, so T must be comparable. On an empty collection this
            // throws InvalidOperationException for a non-nullable value type T and returns null
            // otherwise.
            return ProgressReporters.Min(x => x.Progress);
        }

        // Find the max value
        public T MaxValue()
        {
            // Same comparison and empty-collection behavior as MinValue.
            return ProgressReporters.Max(x => x.Progress);
        }

        // Unsubscribe to events
        private void DetachEventHandlers(ObservableCollection<ProgressReporter<T>> collection)
        {
            if (collection == null) return;
            // remove this event handler of the list
            collection.CollectionChanged -= Collection_CollectionChanged;
            foreach (ProgressReporter<T> item in collection)
            {
                // remove event handlers
                item.ProgressChanged -= Item_ProgressChanged;
            }
        }

        // Subscribe the events
        private void AttachEventHandlers(ObservableCollection<ProgressReporter<T>> collection)
        {
            if (collection == null) return;
            // handle new items being added into the list
            collection.CollectionChanged += Collection_CollectionChanged;
            foreach (ProgressReporter<T> item in collection)
            {
                // add event handlers
                item.ProgressChanged += Item_ProgressChanged;
            }
        }

        // Only allow add and remove to the list, adds or remoes the event handler reagerding the progress
        void Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Clear raises Reset, which carries no OldItems, so handlers on the cleared items
            // could not be detached. The throw happens after the collection has already changed.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    break;
                default:
                    throw new NotSupportedException("Only Add and Remove is supported for this collection");
            }


            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    (item as ProgressReporter<T>).ProgressChanged -= Item_ProgressChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    (item as ProgressReporter<T>).ProgressChanged += Item_ProgressChanged;
                }
            }
        }

        /// <summary>
        /// Any reporter's Report raises the composite event once, with the composite as sender, not
        /// the reporter.
        /// </summary>
        void Item_ProgressChanged(object sender, EventArgs e)
        {
            OnProgressChanged();
        }

        /// <summary>
        /// The finalizer path only marks the instance disposed; managed event links are left alone.
        /// </summary>
        ~CompositeProgressReporter()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // prevent double dispose
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // prevent double dispose
            if (isDisposed) return;

            // Managed objects are touched only on an explicit Dispose, not from the finalizer.
            if (disposing)
            {
                // Detaching removes the references the reporters hold to this instance through
                // their events.
                DetachEventHandlers(progressReporters); // remove old eventhandlers
                progressReporters = null;
                ProgressChanged = null;
            }

            // Set last on both paths, so a repeated Dispose returns early.
            isDisposed = true;
        }
    }
}
