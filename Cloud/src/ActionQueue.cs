/*
 * Keeps a first-in first-out queue of deferred method calls and, when built with a persistence
 * manager, mirrors it as one JSON array under a user-setting key. Enqueue, Dequeue and Clear each
 * rewrite the whole array and flush, so the stored copy follows every change. Peek, ToArray,
 * TrimExcess and enumeration leave storage untouched. The parameterless constructor has no
 * manager, so loading is skipped and every save does nothing through the null-conditional calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Persistence;

namespace Cloud
{
    internal class ActionQueue : IEnumerable<ActionQueueItem>
    {
        public ActionQueue()
        {
            _innerQueue = new Queue<ActionQueueItem>();
        }

        public ActionQueue(IPersistenceManager persistenceManager, string key)
        {
            _persistenceManager = persistenceManager;
            _key = key;
            // Loading runs only after _persistenceManager and _key are set, since LoadData reads
            // both.
            _innerQueue = LoadData();
        }

        private const string DebugPrefix = "#### Cloud.ActionQueue: ";

        private readonly IPersistenceManager _persistenceManager;
        private readonly string _key;

        private readonly Queue<ActionQueueItem> _innerQueue;
        
        public int Count
        {
            get
            {
                return _innerQueue.Count;
            }
        }

        public IEnumerator<ActionQueueItem> GetEnumerator()
        {
            return _innerQueue.GetEnumerator();
        }

        public void Clear()
        {
            _innerQueue.Clear();
            SaveData();
        }

        public bool Contains(ActionQueueItem item)
        {
            return _innerQueue.Contains(item);
        }

        /// <summary>
        /// Throws InvalidOperationException on an empty queue, as Queue&lt;T&gt; does; the save is
        /// skipped only for a null entry, which Enqueue never adds.
        /// </summary>
        public ActionQueueItem Dequeue()
        {
            var item = _innerQueue.Dequeue();

            if (item != null) SaveData();

            return item;
        }

        public ActionQueueItem Enqueue(MethodInfo method, object[] parameters)
        {
            var item = new ActionQueueItem(method, parameters);
            _innerQueue.Enqueue(item);
            SaveData();
            return item;
        }

        public ActionQueueItem Enqueue(Delegate method, params object[] parameters)
        {
            var item = new ActionQueueItem(method, parameters);
            _innerQueue.Enqueue(item);
            SaveData();
            return item;
        }

        public ActionQueueItem Peek()
        {
            return _innerQueue.Peek();
        }

        public ActionQueueItem[] ToArray()
        {
            return _innerQueue.ToArray();
        }

        public void TrimExcess()
        {
            _innerQueue.TrimExcess();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private Queue<ActionQueueItem> LoadData()
        {
            // With no manager, or with a missing or empty setting, the queue starts empty.
            var queuedActionsString = _persistenceManager?.GetUserSettingAsString(_key);

            if (string.IsNullOrEmpty(queuedActionsString))
            {
                return new Queue<ActionQueueItem>();
            }

            var items = JsonConvert.DeserializeObject<ActionQueueItem[]>(queuedActionsString);

            return new Queue<ActionQueueItem>(items);
        }

        private void SaveData()
        {
            // The flush follows the set so each change reaches storage at once; Formatting.None
            // keeps the stored string compact.
            _persistenceManager?.SetUserSetting(_key, JsonConvert.SerializeObject(_innerQueue.ToArray(), Formatting.None));
            _persistenceManager?.FlushUserSettings();
        }
    }
}
