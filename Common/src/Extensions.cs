/*
 * Three independent helpers: raising events when there may be no subscribers, replacing the whole
 * content of an observable collection, and a queue built on a list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Common
{
    public static class EventExtensions
    {
        public static void Raise(this EventHandler handler, object sender, EventArgs args = null)
        {
            // A null args is replaced by EventArgs.Empty, so handlers never receive null from this
            // overload.
            handler?.Invoke(sender, args ?? EventArgs.Empty);
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }

        public static void Raise(this PropertyChangedEventHandler handler, object sender, string propertyName)
        {
            handler?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Replaces the whole content of the collection with the given items.
        /// </summary>
        public static void Reload<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            // Clear raises one Reset notification and each Add raises its own notification, so
            // observers see 1 + n changes; an empty items leaves the collection empty.
            collection.Clear();
            foreach (T item in items)
                collection.Add(item);
        }

        public static void Reload<T>(this ObservableCollection<T> collection, params T[] items)
        {
            // The cast makes the call resolve to the IEnumerable overload instead of calling this
            // params overload again.
            Reload(collection, (IEnumerable<T>)items);
        }
    }

    /// <summary>
    /// A first-in first-out queue that can also be searched and changed as a list.
    /// </summary>
    public class ListQueue<T> : List<T>
    {
        public void Enqueue(T item)
        {
            Add(item);
        }

        public T Dequeue()
        {
            T item = Peek();
            // RemoveAt(0) shifts every remaining item forward, so each Dequeue costs time
            // proportional to Count.
            RemoveAt(0);
            return item;
        }

        public T Peek()
        {
            // Dequeue goes through Peek, so both throw on an empty queue.
            if (Count == 0)
                throw new InvalidOperationException("The queue is empty");
            return this[0];
        }
    }
}
