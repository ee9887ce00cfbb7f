/*
 * Tests a queue that passes each enqueued item to a callback on its own consumer thread, covering
 * order, null items, Clear, Abort and Dispose. Each callback signals progress through
 * ManualResetEventSlim events, and the test thread waits on them with a time limit, so a stuck
 * consumer fails the test instead of hanging it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using ServiceUtilities;
using Xunit;

namespace ServiceUtilities.Tests
{
    public class SimpleProducerConsumerTests
    {
        /// <summary>
        /// This is the upper bound for every wait. The abort test also uses it as item 1's sleep.
        /// </summary>
        private static readonly int waitMilliseconds = 10000;

        [Fact]
        public void ConsumesItemsInOrderOnItsOwnThreadThenReportsAnEmptyQueue()
        {
            var consumed = new List<string>();
            var threads = new ConcurrentBag<int>();
            var empty = new ManualResetEventSlim();
            // The third argument can run at more than one empty moment, so it sets the event only
            // once all three non-null items are recorded.
            using (var queue = new SimpleProducerConsumer<string>(item =>
                {
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                    lock (consumed) consumed.Add(item);
                }, ThreadPriority.Normal, () => { lock (consumed) if (consumed.Count == 3) empty.Set(); }))
            {
                queue.Enqueue("a");
                // The null sits between real items but is absent from the expected list, so the
                // test requires nulls never to reach the callback.
                queue.Enqueue((string)null);
                queue.Enqueue("b");
                queue.Enqueue("c");
                Assert.True(empty.Wait(waitMilliseconds));
            }
            Assert.Equal(new[] { "a", "b", "c" }, consumed);
            // This checks that no callback ran on the test thread.
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
        }

        [Fact]
        public void ClearDropsWhatIsQueued()
        {
            var consumed = new List<int>();
            var release = new ManualResetEventSlim();
            var started = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            using (var queue = new SimpleProducerConsumer<int>(item =>
                {
                    // Item 1 blocks here after signalling. Items 2 and 3 are therefore still
                    // queued when Clear runs, and only they should be dropped.
                    started.Set();
                    release.Wait();
                    lock (consumed) consumed.Add(item);
                    if (item == 9) done.Set();
                }))
            {
                queue.Enqueue(1);
                Assert.True(started.Wait(waitMilliseconds));
                queue.Enqueue(2);
                queue.Enqueue(3);
                queue.Clear();
                // The depth must read zero while item 1 is still inside the callback.
                Assert.Equal(0, queue.QueueDepth);
                release.Set();
                // Item 9 shows the consumer keeps working after Clear.
                queue.Enqueue(9);
                Assert.True(done.Wait(waitMilliseconds));
            }
            Assert.Equal(new[] { 1, 9 }, consumed);
        }

        [Fact]
        public void AbortCancelsTheItemBeingConsumedAndTheThreadGoesOn()
        {
            var started = new ManualResetEventSlim();
            var next = new ManualResetEventSlim();
            var finished = new List<int>();
            // There is no using block, because Dispose is called from another thread at the end.
            var queue = new SimpleProducerConsumer<int>(item =>
            {
                if (item == 1)
                {
                    started.Set();
                    Thread.Sleep(waitMilliseconds);
                }
                finished.Add(item);
                if (item == 2) next.Set();
            });
            queue.Enqueue(1);
            Assert.True(started.Wait(waitMilliseconds));
            queue.Abort();
            queue.Enqueue(2);
            // Half the limit is shorter than item 1's sleep. Item 2 can only finish in time if
            // Abort cut item 1 short, and then item 1 never reaches the list.
            Assert.True(next.Wait(waitMilliseconds / 2));
            Assert.Equal(new[] { 2 }, finished);
            // Running Dispose on its own thread lets Join's timeout turn a hang into a failure.
            var disposing = new Thread(queue.Dispose);
            disposing.Start();
            Assert.True(disposing.Join(waitMilliseconds), "Dispose waits for the consumer thread to end");
        }

        [Fact]
        public void AbortBetweenItemsLeavesTheThreadRunning()
        {
            var last = new ManualResetEventSlim();
            using (var queue = new SimpleProducerConsumer<int>(item => { if (item < 0) last.Set(); }))
            {
                // Fifty rounds of Abort after bursts of 10000 items make it land at many points in
                // the stream. Item -1 then shows the thread survived.
                for (var round = 0; round < 50; round++)
                {
                    for (var item = 0; item < 10000; item++)
                        queue.Enqueue(item);
                    queue.Abort();
                }
                queue.Enqueue(-1);
                Assert.True(last.Wait(waitMilliseconds));
            }
        }

        [Fact]
        public void DisposeLetsTheConsumerFinishWhatIsQueued()
        {
            var consumed = 0;
            var started = new ManualResetEventSlim();
            using (var queue = new SimpleProducerConsumer<int>(item =>
                {
                    started.Set();
                    // The 20 ms per item keeps items queued when the using block ends, so the
                    // count of 5 requires Dispose to drain them.
                    Thread.Sleep(20);
                    Interlocked.Increment(ref consumed);
                }))
            {
                for (var item = 1; item <= 5; item++)
                    queue.Enqueue(item);
                Assert.True(started.Wait(waitMilliseconds));
            }
            Assert.Equal(5, consumed);
        }
    }
}
