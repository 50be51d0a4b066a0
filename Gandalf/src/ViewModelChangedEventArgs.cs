/*
 * Event data naming the type of the view model involved in a change.
 */
using System;

namespace Gandalf
{
    public class ViewModelChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Settable only within this assembly after construction.
        /// </summary>
        public Type ViewModelType { get; internal set; }

        public ViewModelChangedEventArgs(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }
    }
}
