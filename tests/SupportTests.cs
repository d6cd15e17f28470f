/*
 * Tests the producer-consumer queue: its capacity limit, first-in-first-out handling on its own
 * thread, reporting of a handler's exception under the queue's name, and refusal of new items once
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class SupportTests
	{
		[Fact]
		public void PCQueueKeepsOrderAndCapacity()
		{
			List<int> seen = new List<int>();
			ManualResetEventSlim started = new ManualResetEventSlim(), gate = new ManualResetEventSlim();
			using (PCQueue<int> queue = new PCQueue<int>("q", ThreadPriority.Normal, 2))
			{
				// The handler blocks on the gate, holding item 1 inside it while the queue fills.
				queue.onDequeued = n => { started.Set(); gate.Wait(); lock (seen) seen.Add(n); };
				Assert.True(queue.TryEnqueue(1));
				Assert.True(started.Wait(5000));
				Assert.True(queue.TryEnqueue(2));
				Assert.True(queue.TryEnqueue(3));
				// With item 1 already taken, capacity 2 counts only waiting items: 2 and 3 fit and
				// 4 is refused.
				Assert.False(queue.TryEnqueue(4));
				gate.Set();
				SpinWait.SpinUntil(() => { lock (seen) return seen.Count == 3; }, 5000);
				Assert.Equal(new[] { 1, 2, 3 }, seen);
			}
		}

		[Fact]
		public void PCQueueReportsAHandlerExceptionAndGoesOn()
		{
			List<string> errors = new List<string>();
			CountdownEvent done = new CountdownEvent(1);
			PCQueue<int> queue = new PCQueue<int>("q", ThreadPriority.Normal, 10);
			queue.onException = (name, e) => { lock (errors) errors.Add(name + " " + e.Message); };
			// Only item 2 signals, so finishing proves the queue went on after item 1 threw.
			queue.onDequeued = n => { if (n == 1) throw new InvalidOperationException("bad"); done.Signal(); };
			queue.TryEnqueue(1);
			queue.TryEnqueue(2);
			Assert.True(done.Wait(5000));
			Assert.Equal(new[] { "q bad" }, errors);
			queue.Dispose();
			Assert.False(queue.TryEnqueue(3));
		}
	}
}
