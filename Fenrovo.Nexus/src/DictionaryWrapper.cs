/*
 * Wraps a string-keyed dictionary in a Java.Lang.Object subclass, with lookup, insert-or-replace
 * and removal that never throw on a missing or duplicate key.
 */
using System.Collections.Generic;
using Android.Runtime;


namespace Fenrovo.Nexus
{
	public class DictionaryWrapper : Java.Lang.Object
	{
		private readonly Dictionary<string, object> _innerDictionary;

		public DictionaryWrapper(Dictionary<string, object> innerDictionary)
		{
			// Stores the caller's dictionary itself, so changes made through either reference show
			// up in both.
			_innerDictionary = innerDictionary;
		}

		public bool ContainsKey(string keyName)
		{
			return _innerDictionary.ContainsKey(keyName);
		}

		/// <summary>
		/// Gives null for an absent key, so a stored null value and a missing key look the same to
		/// callers.
		/// </summary>
		public object Get(string keyName)
		{
			object obj;
			if (ContainsKey(keyName) && _innerDictionary.TryGetValue(keyName, out obj))
			{
				return obj;
			}
			return null;
		}

		/// <summary>
		/// Replaces the value of an existing key where Dictionary.Add would throw on the duplicate.
		/// </summary>
		public void Add(string key, object value)
		{
			if (ContainsKey(key))
			{
				_innerDictionary[key] = value;
			}
			else
			{
				_innerDictionary.Add(key, value);
			}
		}

		/// <summary>
		/// Does nothing when the key is absent.
		/// </summary>
		public void Remove(string key)
		{
			if (ContainsKey(key))
			{
				_innerDictionary.Remove(key);
			}
		}
	}
}
