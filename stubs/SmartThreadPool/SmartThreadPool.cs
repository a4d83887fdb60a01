// Stands in for Amib.Threading's SmartThreadPool (an outside thread pool library that NuGet does
// not serve), with only the members NetScan calls. Work items run on the pool's own background
// threads: MinWorkerThreads are started at once, more up to MaxWorkerThreads while items wait,
// and a thread above the minimum that stays idle for IdleTimeout ms ends.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Amib.Threading
{
	public delegate object WorkItemCallback(object state);

	public class STPStartInfo
	{
		public int IdleTimeout = 60000;
		public int MaxWorkerThreads = 25;
		public int MinWorkerThreads = 0;
	}

	public class SmartThreadPool
	{
		STPStartInfo _info;
		Queue<KeyValuePair<WorkItemCallback, object>> _queue = new Queue<KeyValuePair<WorkItemCallback, object>>();
		List<Thread> _threads = new List<Thread>();
		int _idle;
		bool _shutdown;

		public SmartThreadPool(STPStartInfo stpStartInfo)
		{
			_info = stpStartInfo;
			lock (_queue)
				for (int i = 0; i < _info.MinWorkerThreads; i++)
					startThread();
		}

		public void QueueWorkItem(WorkItemCallback callback, object state)
		{
			lock (_queue)
			{
				if (_shutdown)
					throw new InvalidOperationException("SmartThreadPool has been shut down");
				_queue.Enqueue(new KeyValuePair<WorkItemCallback, object>(callback, state));
				if (_queue.Count > _idle && _threads.Count < _info.MaxWorkerThreads)
					startThread();
				Monitor.Pulse(_queue);
			}
		}

		/// <summary>
		/// Drops the work items that have not started; running ones finish.
		/// </summary>
		public void Cancel()
		{
			lock (_queue)
				_queue.Clear();
		}

		/// <summary>
		/// Takes no more work and starts no waiting item; waits up to millisecondsTimeout for the
		/// running ones, and with forceAbort aborts the threads still running then.
		/// </summary>
		public void Shutdown(bool forceAbort, int millisecondsTimeout)
		{
			Thread[] threads;
			lock (_queue)
			{
				_shutdown = true;
				Monitor.PulseAll(_queue);
				threads = _threads.ToArray();
			}
			DateTime end = DateTime.Now.AddMilliseconds(millisecondsTimeout);
			foreach (Thread t in threads)
			{
				TimeSpan left = end - DateTime.Now;
				if (!t.Join(left > TimeSpan.Zero ? left : TimeSpan.Zero) && forceAbort)
					t.Abort();
			}
		}

		void startThread()
		{
			Thread t = new Thread(work);
			t.IsBackground = true;
			t.Name = "SmartThreadPool worker";
			_threads.Add(t);
			t.Start();
		}

		void work()
		{
			while (true)
			{
				KeyValuePair<WorkItemCallback, object> item;
				lock (_queue)
				{
					while (_queue.Count == 0 || _shutdown)
					{
						if (_shutdown)
						{
							_threads.Remove(Thread.CurrentThread);
							return;
						}
						_idle++;
						bool woken = Monitor.Wait(_queue, _info.IdleTimeout);
						_idle--;
						if (!woken && _queue.Count == 0 && _threads.Count > _info.MinWorkerThreads)
						{
							_threads.Remove(Thread.CurrentThread);
							return;
						}
					}
					item = _queue.Dequeue();
				}
				try
				{
					item.Key(item.Value);
				}
				catch
				{
				}
			}
		}
	}
}
