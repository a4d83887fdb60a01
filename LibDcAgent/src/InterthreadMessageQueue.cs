using System.Collections.Generic;
using System.Threading;

namespace LibDcAgent
{
	/// <summary>
	/// A queue that one thread posts to and another takes from, waiting for an item.
	/// </summary>
	public class InterthreadMessageQueue<T>
	{
		Queue<T> _items = new Queue<T>();

		public int Count { get { lock (_items) return _items.Count; } }

		public void PostItem(T item)
		{
			lock (_items)
			{
				_items.Enqueue(item);
				Monitor.Pulse(_items);
			}
		}

		/// <summary>
		/// Waits until an item is there.
		/// </summary>
		public T GetItem()
		{
			return GetItem(Timeout.Infinite);
		}

		/// <summary>
		/// Waits up to timeoutMs for an item; default(T) when none came.
		/// </summary>
		public T GetItem(int timeoutMs)
		{
			lock (_items)
			{
				if (_items.Count == 0 && !Monitor.Wait(_items, timeoutMs))
					return default(T);
				return _items.Count == 0 ? default(T) : _items.Dequeue();
			}
		}
	}
}
