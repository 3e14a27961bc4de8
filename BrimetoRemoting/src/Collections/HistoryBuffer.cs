/*
 * Fixed-size ring that overwrites its oldest slot on each Add; a compare-and-swap loop on the
 * shared index hands out the slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Brimeto.Remoting.Collections
{
    internal sealed class HistoryBuffer<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        private int _currentIndex;

        public HistoryBuffer(int capacity, IEqualityComparer<T> equalityComparer = null)
        {
            _items = new T[capacity];
            _currentIndex = 0;

            EqualityComparer = equalityComparer ?? EqualityComparer<T>.Default;
        }

        private IEqualityComparer<T> EqualityComparer { get; }

        public void Add(T item)
        {
            int index = GetNextIndex();

            _items[index] = item;
        }

        /// <summary>
        /// Scans every slot, including ones never written, which hold default(T).
        /// </summary>
        public bool Contains(T item)
        {
            for (int index = 0; index < _items.Length; index++)
            {
                if (EqualityComparer.Equals(item, _items[index]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields slots in array order, not insertion order: with capacity 3 and adds A, B, C, D,
        /// it yields D, B, C.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private int GetNextIndex()
        {
            int currentIndex = _currentIndex;
            int compareTo;
            int nextIndex;

            ////
            // Loop until the index was updated atomically.
            ////
            do
            {
                compareTo = currentIndex;
                nextIndex = (currentIndex + 1) % _items.Length;

                // Returns the index value it saw. When another thread moved the index first, the
                // loop retries from the new value, so each successful exchange claims the slot it
                // advanced past.
                currentIndex = Interlocked.CompareExchange(ref _currentIndex, nextIndex, compareTo);
            }
            while (currentIndex != compareTo);

            return currentIndex;
        }
    }
}
