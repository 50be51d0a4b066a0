/*
 * Observable collection that can replace its whole content in one call, then signals bound views
 * to refresh.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Gandalf.Extensions
{
	public class ObservableCollectionExtensions<T> : ObservableCollection<T>
	{
        public ObservableCollectionExtensions(IEnumerable<T> elements) : base(elements) { }
        public ObservableCollectionExtensions(T element) { Add(element); }
        public ObservableCollectionExtensions() : base() { }

        public void SetNewContent(IEnumerable<T> newContent)
        {
            Clear(); //Will trigger a Reset
            // A null newContent throws here after the collection has already been cleared, which
            // leaves it empty.
            foreach (var item in newContent)
            {
                Add(item);
            }
            // Clear and each Add already raise their own events. These extra Count, indexer and
            // Reset notifications let bound views refresh once the new content is complete.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            var resetArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChanged(resetArgs);
        }
	}
}
