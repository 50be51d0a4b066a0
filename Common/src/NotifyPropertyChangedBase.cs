/*
 * Defers PropertyChanged events across every instance at once, because the counter, the lock and
 * the pending list are static. BeginUpdating and EndUpdating nest, and only the EndUpdating that
 * brings the counter back to zero raises the held changes. Each object and property name pair is
 * held once, at the position of its first raise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Common
{
    /// <summary>
    /// Base of the model objects that report property changes. Between BeginUpdating and the
    /// matching EndUpdating the changes are held back and then raised once each, in order.
    /// </summary>
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        private static readonly object sync = new object();
        private static int updating;
        private static readonly List<KeyValuePair<NotifyPropertyChangedBase, string>> pending = new List<KeyValuePair<NotifyPropertyChangedBase, string>>();

        public event PropertyChangedEventHandler PropertyChanged;

        public static void BeginUpdating()
        {
            lock (sync)
                updating++;
        }

        public static void EndUpdating()
        {
            List<KeyValuePair<NotifyPropertyChangedBase, string>> held;
            lock (sync)
            {
                // An EndUpdating without a matching BeginUpdating does nothing, so the counter
                // never goes negative. For example, Begin, Begin, End leaves the counter at 1 and
                // returns; the second End flushes.
                if (updating == 0 || --updating > 0)
                    return;
                // Handlers run after the lock is released and the pending list is emptied. A
                // change raised from inside a handler therefore fires at once, and other threads
                // do not wait on handlers.
                held = new List<KeyValuePair<NotifyPropertyChangedBase, string>>(pending);
                pending.Clear();
            }
            foreach (var change in held)
                change.Key.PropertyChanged?.Invoke(change.Key, new PropertyChangedEventArgs(change.Value));
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            lock (sync)
            {
                if (updating > 0)
                {
                    var change = new KeyValuePair<NotifyPropertyChangedBase, string>(this, propertyName);
                    // KeyValuePair equality compares the key by its Equals and the name, so
                    // raising the same property twice in one batch queues it only once.
                    if (!pending.Contains(change))
                        pending.Add(change);
                    return;
                }
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            // Only the name is taken from the expression. A lambda that does not read a member
            // throws ArgumentException from GetPropertyName.
            RaisePropertyChanged(PropertyUtility.GetPropertyName(property));
        }
    }
}
