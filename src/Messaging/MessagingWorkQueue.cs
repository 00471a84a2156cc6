/*
 * Lock-protected FIFO queue. Enqueue pulses a waiting consumer, which either blocks until an item
 * arrives or waits for a bounded time.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Messaging
{
	internal class MessagingWorkQueue<T> {

		Queue<T> _q = new Queue<T>();

		public MessagingWorkQueue()
		{
		}

		public void Enqueue(T data)
		{
			lock(_q) {
				_q.Enqueue(data);
				Monitor.Pulse(_q);
			}
		}

		public int Count {
			get
			{
				lock (_q)
				{
					return _q.Count;
				}
			}
		}

		public void Dequeue(out T ret)
		{
			lock (_q) {
				if (_q.Count != 0) {
					ret = _q.Dequeue();
					return;
				}
				while (true) {
					// The count is rechecked after each wake, since another consumer may have
					// taken the item first.
					if (Monitor.Wait(_q))
					{
						// we got the lock
						if (_q.Count != 0)
							break;
					}
				}
				ret = _q.Dequeue();
			}
		}

		public bool Dequeue(out T ret, TimeSpan towait)
		{
			lock (_q) {
				if (_q.Count != 0) {
					ret = _q.Dequeue();
					return true;
				}

				// Waits at most once. A zero or negative timeout, or a wake that finds the queue
				// empty, returns false with a default item.
				if (towait > TimeSpan.Zero)
				{
					if (Monitor.Wait(_q, towait))
					{
						// we got the lock
						if (_q.Count != 0)
						{
							ret = _q.Dequeue();
							return true;
						}
					}
				}
			}
			ret = default(T);
			return false;
		}
	}
}
