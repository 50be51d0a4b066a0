/*
 * A generic setter that stores a new value only when it differs from the current one, then
 * notifies in order: raises PropertyChanged when the owner is an MvxViewModel, runs the optional
 * callback with the new value, and fires the optional event.
 */
using System;
using System.Runtime.CompilerServices;
using MvvmCross.Core.ViewModels;

namespace Gandalf
{
    public static class ObjectExtensions
    {
        public static bool SetProperty<T>(this Object obj, ref T storage, T value, Action<T> executeMethod = null, [CallerMemberName] string propertyName = null, EventHandler eventHandler = null)
        {
            if (SetProperty(ref storage, value))
            {
                (obj as MvxViewModel)?.RaisePropertyChanged(propertyName);
                executeMethod?.Invoke(storage);
                eventHandler?.Invoke(obj, EventArgs.Empty);

                return true;
            }

            return false;
        }

        static bool SetProperty<T>(ref T storage, T value)
        {
            // Uses object.Equals, so two nulls count as equal and nothing is stored or raised.
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            return true;
        }
    }
}
