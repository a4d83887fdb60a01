// Stand-in for the C5 collection library's SortedArray<T> (C5 is not served by NuGet):
// only the members the control panel's activity log calls, on a List<T> kept in comparer order.
using System.Collections;
using System.Collections.Generic;

namespace C5
{
	public class SortedArray<T> : IEnumerable<T>
	{
		List<T> _items = new List<T>();
		IComparer<T> _comparer;

		public SortedArray(IComparer<T> comparer)
		{
			_comparer = comparer;
		}

		public int Count { get { return _items.Count; } }

		public T this[int index] { get { return _items[index]; } }

		public bool Add(T item)
		{
			int i = _items.BinarySearch(item, _comparer);
			_items.Insert(i < 0 ? ~i : i, item);
			return true;
		}

		public void Clear()
		{
			_items.Clear();
		}

		/// <summary>
		/// Removes the items from 'from' (included) up to 'to' (not included).
		/// </summary>
		public void RemoveRangeFromTo(T from, T to)
		{
			int lo = lowerBound(from), hi = lowerBound(to);
			if (hi > lo)
				_items.RemoveRange(lo, hi - lo);
		}

		int lowerBound(T item)
		{
			int lo = 0, hi = _items.Count;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (_comparer.Compare(_items[mid], item) < 0) lo = mid + 1; else hi = mid;
			}
			return lo;
		}

		public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
	}
}
