/*
 * Implements IDictionary as a singly linked list of Entry nodes starting at Head. Every lookup
 * goes through FindEntry, a linear scan that compares keys with Comparer and also reports the node
 * before the match so that Remove can unlink it. New entries are always inserted at Head, so
 * enumeration yields the most recently added keys first. Updates change a value in place without
 * moving its entry. InsertNewEntry, Remove and Clear keep Count in step, and the GetOrAdd and
 * AddOrUpdate overloads are built from the same two helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brimeto.Remoting.Collections
{
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    internal class SinglyLinkedDictionary<TKey, TValue> : IDictionary<TKey, TValue> where TKey : IEquatable<TKey>
    {
        public SinglyLinkedDictionary() : this(null) { }

        public SinglyLinkedDictionary(IEqualityComparer<TKey> comparer)
        {
            // Falls back to the default comparer, which, given the IEquatable constraint, calls
            // the key's Equals(TKey).
            this.Comparer = comparer ?? EqualityComparer<TKey>.Default;
        }

        /// <summary>
        /// The setter adds the key if it is absent and otherwise overwrites the value, so unlike
        /// Add it never throws on a duplicate.
        /// </summary>
        public TValue this[TKey key] { get => GetValue(key); set => AddOrUpdate(key, value, value); }

        /// <summary>
        /// Builds a new list on each access, a snapshot that later changes do not affect.
        /// </summary>
        public ICollection<TKey> Keys => this.Select(item => item.Key).ToList();

        public ICollection<TValue> Values => this.Select(item => item.Value).ToList();

        public int Count { get; private set; }

        public bool IsReadOnly => false;

        private IEqualityComparer<TKey> Comparer { get; }

        private Entry Head { get; set; }

        private string DebuggerDisplay => $"Count = {Count}";

        public void Add(TKey key, TValue value)
        {
            // Duplicate keys are rejected, as IDictionary.Add requires.
            if (FindEntry(key) != null)
            {
                throw new ArgumentException(
                    $"An element with the same key already exists (Key = {key}).", nameof(key));
            }

            InsertNewEntry(key, value);
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            this.Add(item.Key, item.Value);
        }

        /// <summary>
        /// Only one factory runs: updateValueFactory gets the current value when the key exists,
        /// and addValueFactory runs otherwise. If the chosen factory throws, the dictionary is left
        /// unchanged.
        /// </summary>
        public void AddOrUpdate(TKey key, Func<TKey, TValue> addValueFactory, Func<TKey, TValue, TValue> updateValueFactory)
        {
            Entry entry = FindEntry(key);
            if (entry != null)
            {
                entry.Value = updateValueFactory(key, entry.Value);
            }
            else
                InsertNewEntry(key, addValueFactory(key));
        }

        public void AddOrUpdate(TKey key, TValue addValue, TValue updateValue)
        {
            Entry entry = FindEntry(key);
            if (entry != null)
            {
                entry.Value = updateValue;
            }
            else
                InsertNewEntry(key, addValue);
        }

        public void AddOrUpdate(TKey key, TValue value, Func<TKey, TValue, TValue> updateValueFactory)
        {
            Entry entry = FindEntry(key);
            if (entry != null)
            {
                entry.Value = updateValueFactory(key, entry.Value);
            }
            else
                InsertNewEntry(key, value);
        }

        /// <summary>
        /// factoryArgument is passed to whichever factory runs, so the factories need no captured
        /// state.
        /// </summary>
        public void AddOrUpdate<TArg>(TKey key, Func<TKey, TArg, TValue> addValueFactory, Func<TKey, TArg, TValue, TValue> updateValueFactory, TArg factoryArgument)
        {
            Entry entry = FindEntry(key);
            if (entry != null)
            {
                entry.Value = updateValueFactory(key, factoryArgument, entry.Value);
            }
            else
                InsertNewEntry(key, addValueFactory(key, factoryArgument));
        }

        public void Clear()
        {
            // Dropping Head detaches the whole chain at once.
            Head = null;
            Count = 0;
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            Entry entry = FindEntry(item.Key);
            // Both the key and the value must match; values are compared with the default comparer
            // for TValue.
            return entry == null ? false : EqualityComparer<TValue>.Default.Equals(item.Value, entry.Value);
        }

        public bool ContainsKey(TKey key)
        {
            Entry found = FindEntry(key);
            return found != null;
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            if (arrayIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(arrayIndex));
            // Needs Count free slots from arrayIndex on: a 5-element array with arrayIndex 2 holds
            // up to 3 entries, so a Count of 4 throws.
            if (array.Length < arrayIndex + this.Count)
                throw new ArgumentException("The number of elements is greater than the available space in the array.", nameof(array));

            int index = arrayIndex;
            foreach (KeyValuePair<TKey, TValue> item in this)
            {
                array[index] = item;
                index++;
            }
        }

        public TValue GetOrAdd(TKey key, TValue value)
        {
            // The value argument is stored and returned only when the key is absent; otherwise the
            // existing value wins.
            if (!TryGetValue(key, out TValue result))
            {
                InsertNewEntry(key, value);
                return value;
            }
            return result;
        }

        public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory)
        {
            // The factory runs only on a miss, and its result is both inserted and returned.
            if (!TryGetValue(key, out TValue result))
            {
                result = valueFactory(key);
                InsertNewEntry(key, result);
            }
            return result;
        }

        public TValue GetOrAdd<TArg>(TKey key, Func<TKey, TArg, TValue> valueFactory, TArg factoryArgument)
        {
            if (!TryGetValue(key, out TValue result))
            {
                result = valueFactory(key, factoryArgument);
                InsertNewEntry(key, result);
            }
            return result;
        }

        public bool Remove(TKey key)
        {
            // previous is null when the match is Head, so the head pointer moves instead of a
            // predecessor's link.
            Entry entry = FindEntry(key, out Entry previous);
            if (entry != null)
            {
                if (previous == null)
                    Head = entry.Next;
                else
                    previous.Next = entry.Next;
                entry.Next = null;

                Count--;

                return true;
            }

            return false;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            Entry entry = FindEntry(item.Key);
            if (entry != null)
            {
                if (EqualityComparer<TValue>.Default.Equals(item.Value, entry.Value))
                {
                    // Once the value has matched, Remove(TKey) scans by key a second time to
                    // unlink the entry.
                    Remove(item.Key);
                    return true;
                }
            }
            return false;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            Entry result = FindEntry(key);
            if (result != null)
            {
                value = result.Value;
                return true;
            }
            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // The iterator walks the live links, newest first, and builds each pair at yield time
            // from the entry's current value.
            Entry current = Head;
            while (current != null)
            {
                yield return current.AsKeyValuePair();
                current = current.Next;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private TValue GetValue(TKey key)
        {
            if (!TryGetValue(key, out TValue result))
                throw new KeyNotFoundException(nameof(key));
            return result;
        }

        private Entry FindEntry(TKey key) => FindEntry(key, out Entry pre);

        private Entry FindEntry(TKey key, out Entry previous)
        {
            // Every lookup path, including Contains, both Remove overloads and the indexer, throws
            // ArgumentNullException for a null key.
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            previous = null;

            Entry current = Head;
            while (current != null)
            {
                if (Comparer.Equals(key, current.Key))
                    return current;
                previous = current;
                current = current.Next;
            }

            return null;
        }

        /// <summary>
        /// Every caller has already found no entry for this key, which keeps keys unique; the check
        /// here only guards against null keys.
        /// </summary>
        private void InsertNewEntry(TKey key, TValue value)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            // Prepends in constant time: the new entry's Next is the old Head.
            Head = new Entry(key, value, Head);
            Count++;
        }

        [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
        private sealed class Entry
        {
            public Entry(TKey key, TValue value, Entry next)
            {
                this.Key = key;
                this.Value = value;
                this.Next = next;
            }

            public Entry Next { get; set; }

            public TKey Key { get; set; }

            public TValue Value { get; set; }

            private string DebuggerDisplay => $"Key = {Key}, Value = {Value}, HasNext = {Next != null}";

            public KeyValuePair<TKey, TValue> AsKeyValuePair() => new KeyValuePair<TKey, TValue>(Key, Value);
        }
    }
}
