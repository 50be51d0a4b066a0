/*
 * Keeps an observable list of cache items and writes it to, or reads it from, a file as JSON
 * through one file system adapter that all caches share. Subclasses decide when two items are the
 * same entry through AreSameIdentity. Reload and Update use that check to match incoming items
 * against the current list. When a matched existing item implements IReplacementHandler, it builds
 * the replacement, and IsNew is set on incoming items that had no match. Load returns a
 * deserialized collection without assigning Items, so a subclass must store the result itself.
 */
using Cloud;
using Common;
using Gandalf.ROS.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MvvmCross.Platform;

namespace Gandalf.Classes
{
    public class ItemCacheBase
    {
        /// <summary>
        /// The adapter is resolved once, on first use, and shared by every cache. If the container
        /// lookup for an IFileSystemAdapter singleton throws, a DummyFileSystemAdapter is used
        /// instead, so building a cache does not fail on a missing registration.
        /// </summary>
        private static readonly Lazy<IFileSystemAdapter> fileAdapterLazy = new Lazy<IFileSystemAdapter>(() =>
        {
            IFileSystemAdapter fileSystemAdapter;
            try
            {
                fileSystemAdapter = Mvx.GetSingleton<IFileSystemAdapter>();
            }
            catch (Exception)
            {
                fileSystemAdapter = new DummyFileSystemAdapter();
            }
            return fileSystemAdapter;
        });

        protected static IFileSystemAdapter FileSystemAdapter
        {
            get
            {
                return fileAdapterLazy.Value;
            }
        }
    }

    public abstract class AbstractItemCache<T> : ItemCacheBase where T : class, ICacheItem
    {
        /// <summary>
        /// Reload and Update use this instead of reference equality, so freshly deserialized or
        /// fetched items can still match the instances already in Items.
        /// </summary>
        protected abstract bool AreSameIdentity(T a, T b);

        public ObservableCollection<T> Items { get; set; } = new ObservableCollection<T>();

        #region Construction

        public AbstractItemCache(string filename)
        {
            Filename = filename;
        }
        #endregion

        #region store/load items
        protected string Filename
        {
            get;
            set;
        }

        //Call to save
        public virtual void Save()
        {
            FileSystemAdapter.WriteText(Filename, JsonConvert.SerializeObject(Items));
        }

        //Reloads using replacementItems.
        public void Reload(IEnumerable<T> replacementItems)
        {
            T[] newItems = replacementItems.ToArray();

            //don't want to update collection while iterating
            for (int i = 0; i < newItems.Length; i++)
            {
                T newItem = newItems[i];

                //allow for replacements
                T existingItem = Items.FirstOrDefault(x => AreSameIdentity(newItem, x));
                if (existingItem is IReplacementHandler<T>)
                    newItem = (existingItem as IReplacementHandler<T>).Replace(newItem);

                //mark as new if an existing item is not found
                newItem.IsNew = existingItem == null || existingItem.IsNew;
                newItems[i] = newItem;
            }

            //update the items
            Items.Reload(newItems);
        }

        //Will either replace existing item with the updated version, or append a new item if item does not exist.
        public void Update(IEnumerable<T> updateItems)
        {
            foreach (var item in updateItems)
            {
                var existingItem = Items.FirstOrDefault(x => AreSameIdentity(item, x));
                if (existingItem != null)
                {
                    Replace(existingItem, item);
                }
                else
                {
                    // Unlike Reload, Update leaves IsNew as the replacement carries it for matched
                    // items and flags only the unmatched ones it appends.
                    item.IsNew = true;
                    Items.Add(item);
                }
            }
        }

        private void Replace(T existing, T item)
        {
            T replacement = item;

            //preserve any information (like IsLiked) apart from the results of a server load
            if (existing is IReplacementHandler<T>)
            {
                replacement = (existing as IReplacementHandler<T>).Replace(item);
            }

            // When the handler returns the existing instance itself, there is nothing to swap, so
            // the list and its change notifications are left untouched.
            if (replacement == existing)
                return;

            //replace the item
            var itemIndex = Items.IndexOf(existing);
            Items[itemIndex] = replacement;
        }

        //Load from the file
        protected virtual ObservableCollection<T> Load()
        {
            // Null or empty content yields an empty collection without calling the deserializer.
            string file_content = FileSystemAdapter.ReadText(Filename);

            ObservableCollection<T> items;
            if (!string.IsNullOrEmpty(file_content))
                items = JsonConvert.DeserializeObject<ObservableCollection<T>>(file_content);
            else
                items = new ObservableCollection<T>();

            return items;
        }
        #endregion
    }
}
