/*
 * Keeps items in a singly linked list, newest first. Each item goes either to a caller through
 * TryTake or to the onExpiration callback once it has been listed longer than ExpirationTime.
 * Expiry is checked lazily: only TryTake and ExpireAll remove items, and no timer runs.
 * RootContainer owns the list and also acts as its head node, so every removal, including of the
 * first item, is the same step of releasing the node after a given one. Released nodes are cleared
 * and pushed onto a free list that GetContainer pops, so steady use reuses nodes instead of
 * allocating new ones.
 */
using System;

namespace Brimeto.Remoting.Collections
{
    internal sealed class ExpiringCollection<T>
    {
        public ExpiringCollection(TimeSpan expirationTime, Action<T> onExpiration)
        {
            Root = new RootContainer(expirationTime, onExpiration);
        }

        public TimeSpan ExpirationTime
        {
            get => Root.ExpirationTime;
            set => Root.ExpirationTime = value;
        }

        private RootContainer Root { get; }

        public void Add(T value)
        {
            Root.Add(value);
        }

        public void ExpireAll(bool expireNewItemsImmediately = false)
        {
            Root.ExpireAll(expireNewItemsImmediately);
        }

        public bool TryTake(out T value)
        {
            return Root.TryTake(out value);
        }

        public bool TryTake(Predicate<T> predicate, out T value)
        {
            return Root.TryTake(predicate, out value);
        }

        /// <summary>
        /// Node shape shared by the root and the real nodes; With refills a node, stamps it with
        /// the current UTC time and returns it.
        /// </summary>
        private interface IContainer
        {
            IContainer Next { get; set; }

            T Value { get; }

            DateTime Timestamp { get; }

            IContainer With(T value, IContainer next);
        }

        private sealed class RootContainer : IContainer
        {
            public RootContainer(TimeSpan expirationTime, Action<T> onExpiration)
            {
                ExpirationTime = expirationTime;
                OnExpiration = onExpiration;
            }

            public bool IsEmpty => FirstChild == null;

            public TimeSpan ExpirationTime { get; set; }

            private Action<T> OnExpiration { get; }

            private IContainer FirstFree { get; set; }

            private IContainer FirstChild { get; set; }

            public void Add(T value)
            {
                // A negative expiration, such as the one ExpireAll(true) sets, makes every new
                // item expire at once instead of being stored.
                if (ExpirationTime < TimeSpan.Zero)
                {
                    OnExpiration(value);
                    return;
                }

                // New nodes go to the front, which keeps the list ordered by timestamp, newest
                // first.
                FirstChild = GetContainer(value, FirstChild);
            }

            public void ExpireAll(bool expireNewItemsImmediately)
            {
                if (expireNewItemsImmediately)
                {
                    // TimeSpan.MinValue is negative, so every later Add hands its item straight to
                    // OnExpiration.
                    ExpirationTime = TimeSpan.MinValue;
                }

                // Each release, starting at the root, removes the current first item until the
                // list is empty.
                IContainer container = this;
                while (TryReleaseNext(container, out T value))
                {
                    OnExpiration(value);
                }
            }

            public bool TryTake(out T value)
            {
                // Takes the newest item, then sweeps out the expired ones.
                if (TryReleaseNext(this, out value))
                {
                    RemoveExpired();

                    return true;
                }

                return false;
            }

            public bool TryTake(Predicate<T> predicate, out T value)
            {
                if (IsEmpty)
                {
                    value = default;

                    return false;
                }

                // Walks with a trailing previous node because removal unlinks the node after
                // previous. If nothing matches, previous ends on the last node, whose Next is
                // null, so TryReleaseNext returns false.
                IContainer previous = this;
                IContainer current = previous.Next;
                while (current != null && !predicate(current.Value))
                {
                    previous = current;
                    current = current.Next;
                }

                bool result = TryReleaseNext(previous, out value);

                // The sweep runs even when no item matched.
                RemoveExpired();

                return result;
            }

            /// <summary>
            /// Unlinks and returns the node after container; both callers make sure container.Next
            /// is not null first.
            /// </summary>
            private static IContainer ExtractNext(IContainer container)
            {
                IContainer next = container.Next;
                container.Next = next?.Next;
                next.Next = null;

                return next;
            }

            private IContainer GetContainer(T value, IContainer next)
            {
                if (FirstFree == null)
                {
                    return new Container().With(value, next);
                }
                else
                {
                    // Try to pop a container from the reuse list.
                    var result = FirstFree;
                    FirstFree = FirstFree.Next;

                    return result.With(value, next);
                }
            }

            private bool TryReleaseNext(IContainer container, out T value)
            {
                if (container.Next == null)
                {
                    value = default;

                    return false;
                }

                IContainer extracted = ExtractNext(container);

                value = extracted.Value;
                // The emptied node is reset to a default value, so it no longer holds the item,
                // and is pushed onto the free list.
                FirstFree = extracted.With(default, FirstFree);

                return true;
            }

            private void RemoveExpired()
            {
                if (IsEmpty)
                {
                    return;
                }

                // Items stamped at or before this time have expired. Example: with a 5 s
                // expiration at 12:00:10 the threshold is 12:00:05, so an item added at 12:00:07
                // stays and one added at 12:00:04 goes.
                DateTime expirationThreshold = DateTime.UtcNow.Subtract(ExpirationTime);

                IContainer container = this;

                // Newer containers come first; skip those that have not expired yet.
                while (container.Next is IContainer next && next.Timestamp > expirationThreshold)
                {
                    container = next;
                }

                // The list is newest first, so every node after the first expired one is older and
                // also expired, and the whole tail is released in one pass.
                while (TryReleaseNext(container, out T value))
                {
                    OnExpiration(value);
                }
            }

            #region IContainer

            /// <summary>
            /// The root's Next is the head of the list, which lets the root act as the node before
            /// the first item.
            /// </summary>
            IContainer IContainer.Next
            {
                get => FirstChild;
                set => FirstChild = value;
            }

            T IContainer.Value => throw new NotSupportedException("Root container does not have a value.");

            DateTime IContainer.Timestamp => throw new NotSupportedException("Root container does not have a timestamp.");

            IContainer IContainer.With(T value, IContainer next)
                => throw new NotSupportedException("Root container cannot have a value");

            #endregion
        }

        private sealed class Container : IContainer
        {
            public IContainer Next { get; set; }

            public T Value { get; private set; }

            public DateTime Timestamp { get; private set; }

            /// <summary>
            /// The timestamp is refreshed on every With call, both when an item is stored and when
            /// a node goes back to the free list.
            /// </summary>
            public IContainer With(T value, IContainer next)
            {
                Next = next;
                Value = value;
                Timestamp = DateTime.UtcNow;

                return this;
            }
        }
    }
}
