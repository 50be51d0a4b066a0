using System;
using System.Collections.Generic;
using System.Linq;

namespace Gandalf.Wearables
{
	/// <summary>
	/// A message of the model shared with the watch: values under raw keys, where a value can be a
	/// nested model (a dictionary of the same kind; arrays use the positions "0", "1", … as keys).
	/// </summary>
	public class Message
	{
		public Dictionary<string, object> Values { get; private set; }

		public Message(Dictionary<string, object> values = null)
		{
			Values = values ?? new Dictionary<string, object>();
		}

		public IEnumerable<string> RawKeys => Values.Keys.ToList();

		/// <summary>
		/// The keys of this message that name a model key; others are skipped.
		/// </summary>
		public IEnumerable<ModelKey> Keys => RawKeys.Select(ModelKey.FromRawValue).Where(key => key != null).ToList();

		public void AddInt(ModelKey key, int value) => Values[key.RawValue] = value;

		public void AddBool(ModelKey key, bool value) => Values[key.RawValue] = value;

		public void AddModel(ModelKey key, Dictionary<string, object> model) => Values[key.RawValue] = model;

		public int GetInt(ModelKey key) => Convert.ToInt32(Values[key.RawValue]);

		public bool GetBool(ModelKey key) => Convert.ToBoolean(Values[key.RawValue]);

		public Message GetMessage(ModelKey key) => GetMessage(key.RawValue);

		public Message GetMessage(string rawKey) => new Message((Dictionary<string, object>)Values[rawKey]);

		/// <summary>
		/// Merges the other message into this one: nested models are merged key by key, any other
		/// value replaces the one here.
		/// </summary>
		public void Append(Message message) => Merge(Values, message.Values);

		private static void Merge(Dictionary<string, object> target, Dictionary<string, object> source)
		{
			foreach (var pair in source)
			{
				object existing;
				if (target.TryGetValue(pair.Key, out existing) && existing is Dictionary<string, object> && pair.Value is Dictionary<string, object>)
					Merge((Dictionary<string, object>)existing, (Dictionary<string, object>)pair.Value);
				else
					target[pair.Key] = pair.Value;
			}
		}
	}
}
