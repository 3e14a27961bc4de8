/*
 * Counts references per item under one lock. The creation callback runs when an item's count goes
 * from zero to one, and the destruction callback runs when it falls back to zero. Entries reaching
 * zero are removed, so the dictionary only holds items with positive counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brimeto.Remoting
{
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	internal sealed class RefCount<TItem, TContext>
	{
		private Dictionary<TItem, int> RefCounts { get; } = new Dictionary<TItem, int>();

		private readonly object _syncRoot = new object();

		public RefCount(
			Action<TItem, TContext> onCreation,
			Action<TItem, TContext> onDestruction)
		{
			OnCreation = onCreation;
			OnDestruction = onDestruction;
		}

		private Action<TItem, TContext> OnCreation { get; }
		private Action<TItem, TContext> OnDestruction { get; }

		private string DebuggerDisplay => $"Count = {RefCounts.Count}";

		private KeyValuePair<TItem, int>[] DebuggerItems => RefCounts.ToArray();

		/// <summary>
		/// A missing item starts at zero, so two calls on a new item store 1 and then 2, and
		/// OnCreation runs only on the first.
		/// </summary>
		public void Increment(TItem item, TContext context = default)
		{
			int count;

			lock (_syncRoot)
			{
				if (!RefCounts.TryGetValue(item, out count))
				{
					count = 0;
				}

				count++;

				RefCounts[item] = count;

				// Inside the lock, so a creation and a destruction of one item run in the order of their counts.
				if (count == 1)
				{
					OnCreation?.Invoke(item, context);
				}
			}
		}

		/// <summary>
		/// Unlike Increment, an unknown item throws here. After one Increment, a single Decrement
		/// drops the count to 0, removes the entry and runs OnDestruction.
		/// </summary>
		public void Decrement(TItem item, TContext context = default)
		{
			int count;

			lock (_syncRoot)
			{
				if (!RefCounts.TryGetValue(item, out count))
				{
					throw new InvalidOperationException(
						$"Cannot decrement reference count for object: {item}");
				}

				count--;

				if (count > 0)
				{
					RefCounts[item] = count;
				}
				else
				{
					RefCounts.Remove(item);
				}

				if (count == 0)
				{
					OnDestruction?.Invoke(item, context);
				}
			}
		}
	}
}
