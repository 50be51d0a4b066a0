/*
 * Keeps one navigation state object per key, each created through its parameterless constructor
 * and stamped with its key.
 */
using System.Collections.Generic;

namespace Gandalf.Classes
{
    public class NavigationStateManager<TKey, TValue>
        where TValue : INavigationStateManagerItem<TKey>, new()
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        protected Dictionary<TKey, TValue> Items
        {
            get { return this.items; }
        }

        public NavigationStateManager()
        {}
        
        /// <summary>
        /// Start navigation state
        /// </summary>
        public TValue StartNew(TKey id)
        {
            // StartNew uses Dictionary.Add, so starting an id that already exists throws
            // ArgumentException, while the protected Add, AddRange and indexer setter overwrite
            // silently.
            var item = new TValue();
            item.Id = id;
            items.Add(id, item);

            return item;
        }

        public bool TryGetItem(TKey id, out TValue result)
        {
            return items.TryGetValue(id, out result);
        }

        public TValue this[TKey id]
        {
            // Throws KeyNotFoundException for an unknown id; TryGetItem is the lookup that
            // tolerates a missing id.
            get { return items[id]; }
            protected set { items[id] = value; }
        }

        protected void Add(TKey key, TValue value)
        {
            this.items[key] = value;
        }

        protected void AddRange(IEnumerable<KeyValuePair<TKey, TValue>> keyValuePairs)
        {
            foreach (var keyValuePair in keyValuePairs)
            {
                this.items[keyValuePair.Key] = keyValuePair.Value;
            }
        }
        
        public bool Remove(TKey id)
        {
            return items.Remove(id);
        }

        public bool Remove(TValue item)
        {
            // Removes whatever entry is stored under the item's Id, even when it is a different
            // instance.
            return this.Remove(item.Id);
        }
    }
}
