using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A producer-consumer queue: one worker thread hands each item to onDequeued, in order.
	/// </summary>
	public class PCQueue<T> : IDisposable
	{
		public Action<T> onDequeued;
		public Action<string, Exception> onException;
		
		readonly string strName;
		readonly BlockingCollection<T> items;
		readonly CancellationTokenSource stop = new CancellationTokenSource();
		readonly Thread worker;
		
		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			strName = name;
			items = new BlockingCollection<T>(capacity);
			worker = new Thread(work) { Name = name, Priority = priority, IsBackground = true };
			worker.Start();
		}
		
		/// <summary>
		/// False when capacity items already wait, or after Dispose.
		/// </summary>
		public bool TryEnqueue(T item)
		{
			lock (stop) { return !stop.IsCancellationRequested && items.TryAdd(item); }
		}
		
		void work()
		{
			try
			{
				foreach (T item in items.GetConsumingEnumerable(stop.Token))
				{
					// An exception from the handler is reported and the worker goes on.
					try { onDequeued?.Invoke(item); }
					catch (Exception e) { onException?.Invoke(strName, e); }
				}
			}
			catch (OperationCanceledException) { ; }
		}
		
		/// <summary>
		/// Ends the worker and drops what waits. Called on the worker itself, it does not wait.
		/// </summary>
		public void Dispose()
		{
			lock (stop) { if (stop.IsCancellationRequested) return; stop.Cancel(); }
			if (Thread.CurrentThread != worker) worker.Join();
		}
	}
}
