using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

using Gandalf.Managers;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;

using Common;

namespace Gandalf.Managers
{
	/// <summary>
	/// Implements the logic that manages the multi selection capabilities of a set of <see cref="IPageElementOwner"/>.
	/// Notice: You *must* call Dispose when we're done with the <see cref="SelectionManager"/>
	/// </summary>
	public class SelectionManager : IDisposable
	{
		private bool isUpdatingSelections;
		private IPageElementOwner owner;
		/// <summary>
		/// Holds only tracked items whose IsSelected is true; as a set, tracking the same selected
		/// item twice keeps one entry.
		/// </summary>
		private readonly HashSet<ISelectableItemPageElement> selectedItems = new HashSet<ISelectableItemPageElement>();

		/// <summary>
		/// Initializes a new instance of the <see cref="SelectionManager"/> class.
		/// </summary>
		/// <param name="autoTrack">If automatically track selection events on new items that is added to the owner</param>
		public SelectionManager(IPageElementOwner owner, bool autoTrack = false)
		{
			this.owner = owner;

			// collect currently selected items
			foreach (ISelectableItemPageElement item in owner.Elements.OfType<ISelectableItemPageElement>())
			{
				// If the item is selected id it
				Track(item);
			}

			// Without autoTrack, items added to the owner later are ignored unless Track is called
			// for them.
			if (autoTrack)
			{
				// make sure we keep track on new items
				owner.Elements.CollectionChanged += Owner_Elements_CollectionChanged;
			}
		}

		void Owner_Elements_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				// Any action other than Add, Remove or Replace throws, so the owner collection
				// must never be cleared, reset or moved while auto tracking.
				case NotifyCollectionChangedAction.Add:
					// track the new items in case they are selectable
					foreach (object item in e.NewItems)
					{
						if (item is ISelectableItemPageElement selectableItem)
						{
							Track(selectableItem);
						}
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					// tracl the lost items in case they where selectable items
					foreach (object item in e.OldItems)
					{
						if (item is ISelectableItemPageElement selectableItem)
						{
							UnTrack(selectableItem);
						}
					}
					break;
				// Replace is ignored, so a replaced selectable item stays subscribed and the new
				// one is not tracked.
				case NotifyCollectionChangedAction.Replace:
					break;
				//  We don't use these, but just in case we will add them later
				case NotifyCollectionChangedAction.Move:
				case NotifyCollectionChangedAction.Reset:
				default:
					throw new NotSupportedException("Please use Add or Remove actions on items. Other operations a not currently supported");
			}
		}

		#region Events
		/// <summary>
		/// Occurs when selection changes.
		/// </summary>
		public event EventHandler SelectionChanged;

		void OnSelectionChanged()
		{
			SelectionChanged.Raise(this, EventArgs.Empty);
		}
		#endregion

		/// <summary>
		/// Gets or sets a value indicating whether muti selection is enabled.
		/// </summary>
		/// <value><c>true</c> if multi select is enabled; otherwise, <c>false</c>.</value>
		public bool AllowMultiSelect { get; set; }

		/// <summary>
		/// Gets the selected items.
		/// </summary>
		/// <value>The selected items.</value>
		public IEnumerable<ISelectableItemPageElement> SelectedItems => selectedItems.AsEnumerable();

		public int SelectedItemsCount => selectedItems.Count;

		/// <summary>
		/// Tracks the selectable item.
		/// </summary>
		/// <param name="choice">The selectable item.</param>
		public void Track(ISelectableItemPageElement choice)
		{
			// A null item is ignored rather than rejected.
			if (choice == null) return;

			// Tracking one item twice subscribes the handler twice, so each change is handled
			// twice.
			choice.SelectedChanged += Choice_SelectedChanged;
			if (choice.IsSelected)
				selectedItems.Add(choice);
		}

		/// <summary>
		/// Untracks the selectable item.
		/// </summary>
		/// <param name="choice">The selectable item.</param>
		public void UnTrack(ISelectableItemPageElement choice)
		{
			if (choice == null) return;

			choice.SelectedChanged -= Choice_SelectedChanged;
			// An item that is deselected before UnTrack stays in the set, because only selected
			// items are removed here.
			if (choice.IsSelected)
				selectedItems.Remove(choice);
		}

		/// <summary>
		/// Handles the SelectedChanged event of a tracked item.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		void Choice_SelectedChanged(object sender, EventArgs e)
		{
			//the guard makes it so manual updates of the selections on the models doesn't upset the worker.
			if (isUpdatingSelections) return;
			var isel = sender as ISelectableItemPageElement;
			if (isel == null) return;
			try
			{
				// The flag stops the IsSelected writes below from re-entering this handler through
				// the tracked items' own events.
				isUpdatingSelections = true;
				if (isel.IsSelected)
				{
					// A single-select manager, or an item that clears the selection, deselects
					// every other item first, so at most that one item stays selected.
					if (!AllowMultiSelect || isel.ClearsSelectionOnSelect)
					{
						//make sure we clear the current selection.
						foreach (var item in selectedItems)
						{
							item.IsSelected = false;
							foreach (PageElementViewModel child in item.ChildElements)
								owner.Elements.Remove(child);
						}
						selectedItems.Clear();
					}
					else if (!isel.ClearsSelectionOnSelect)
					{
						//remove the ones that needs to be cleared
						var toClear = selectedItems.Where(x => x.ClearsSelectionOnSelect).ToArray();
						// The items are copied to an array first, because removing from the set
						// while enumerating it would throw.
						foreach (var item in toClear)
						{
							selectedItems.Remove(item);
							item.IsSelected = false;
							foreach (PageElementViewModel child in item.ChildElements)
								owner.Elements.Remove(child);
						}
					}

					// Child elements are inserted right after the selected element in order; if it
					// is not in the owner, IndexOf gives -1 and they go at the top.
					selectedItems.Add(isel);

					// insert our hearing program elements just below our selected 
					int index = owner.Elements.IndexOf(isel.PageElement) + 1;
					foreach (PageElementViewModel item in  isel.ChildElements)
					{
						owner.Elements.Insert(index++, item);
					}

				}
				else
				{
					selectedItems.Remove(isel);

					foreach (PageElementViewModel item in isel.ChildElements)
					{
						// Child elements are removed on deselect, so each selection adds its
						// children once and each deselection takes them away.
						owner.Elements.Remove(item);
					}
				}
			}
			finally
			{
				// SelectionChanged is raised even if an update throws, so listeners still refresh.
				isUpdatingSelections = false;
				OnSelectionChanged();
			}
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// A page disposed before its manager has already torn down its elements, untracking
				// each, and released them: nothing is left to undo.
				if(owner != null && owner.Elements != null)
				{
					// Every tracked item is unsubscribed and the owner released, so a disposed
					// manager no longer reacts to owner or item events.
					owner.Elements.CollectionChanged -= Owner_Elements_CollectionChanged;

					// collect currently selected items
					foreach (ISelectableItemPageElement item in owner.Elements.OfType<ISelectableItemPageElement>())
					{
						// If the item is selected id it
						UnTrack(item);
					}

					// release our hard reference to the owner
					owner = null;
				}
			}
		}

		~SelectionManager()
		{
			// The finalizer touches nothing, because the owner and items may already be collected.
			Dispose(false);
		}
	}
}
