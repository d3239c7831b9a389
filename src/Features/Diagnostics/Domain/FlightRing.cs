using System;
using System.Collections.Generic;

namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>
    /// A fixed-size ring: the last N items, oldest first, no allocation after the
    /// constructor.
    /// </summary>
    internal sealed class FlightRing<T>
    {
        private readonly T[] _items;
        private int _next;
        private int _count;

        /// <summary>
        /// A capacity below 1 throws; FlightBook clamps before calling.
        /// </summary>
        internal FlightRing(int capacity)
        {
            if (capacity < 1) { throw new ArgumentOutOfRangeException("capacity", capacity, "a ring keeps at least one item"); }
            _items = new T[capacity];
        }

        internal int Capacity { get { return _items.Length; } }
        internal int Count { get { return _count; } }

        /// <summary>The last item added; default when empty.</summary>
        internal T Newest { get { return _count == 0 ? default(T) : _items[(_next - 1 + _items.Length) % _items.Length]; } }

        /// <summary>Add an item; when full the oldest is overwritten. Returns the count now kept.</summary>
        internal int Add(T item)
        {
            _items[_next] = item;
            _next = (_next + 1) % _items.Length;
            // Count stops at capacity; past that each Add overwrites the oldest slot.
            if (_count < _items.Length) { _count++; }
            return _count;
        }

        /// <summary>The kept items, oldest first, optionally only those the predicate keeps.</summary>
        internal List<T> Items(Func<T, bool> keep = null)
        {
            var list = new List<T>(_count);
            for (int i = 0; i < _count; i++)
            {
                // The oldest item is _count slots behind _next. With capacity 4, _next 1 and
                // _count 4, the order read is 1, 2, 3, 0.
                T t = _items[(_next - _count + i + _items.Length) % _items.Length];
                if (keep == null || keep(t)) { list.Add(t); }
            }
            return list;
        }
    }
}
