/*
 * Accepts items from any thread and hands them, one at a time and in order, to a single consumer
 * action on a background thread that the constructor starts. Enqueue wraps each item in a
 * StrongBox and signals an auto-reset event. The thread then wakes, drains the queue, calls
 * queueEmpty and waits again. Clear and Abort discard pending items, and Abort also interrupts an
 * action in progress. Dispose stops the loop and joins the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ServiceUtilities
{
    public class SimpleProducerConsumer<T> : IDisposable
    {
        /// <summary>
        /// Volatile because other threads read it through Consuming while the consumer thread
        /// writes it.
        /// </summary>
        private volatile bool consuming = false;
        private Action<T> consumerAction;
        private Action queueEmpty;
        private Thread executionThread;
        private readonly ConcurrentQueue<StrongBox<T>> queue = new ConcurrentQueue<StrongBox<T>>();
        private readonly AutoResetEvent queueWaitHandle = new AutoResetEvent(false);
        private readonly object synclock = new object();
        private readonly ThreadPriority tp;
        private bool alive = true;
        private bool isclearing = false;

        public int QueueDepth { get { return queue.Count; } }
        public bool Consuming { get { return consuming; } }

        public SimpleProducerConsumer(Action<T> consumerAction)
            : this(consumerAction, ThreadPriority.Normal)
        {

        }

        public SimpleProducerConsumer(Action<T> consumerAction, ThreadPriority tp)
            : this(consumerAction, tp, () => { })
        {
        }

        /// <summary>
        /// Creates an instance of SimpleProducerConsumer
        /// </summary>
        /// <param name="consumerAction">Cannot be null</param>
        /// <param name="queueEmpty">Called any time the queue is empty, can be null</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="consumerAction"/> is null</exception>
        public SimpleProducerConsumer(Action<T> consumerAction, ThreadPriority tp, Action queueEmpty)
        {
            if (consumerAction == null)
                throw new ArgumentNullException("consumerAction");
            this.consumerAction = consumerAction;
            this.queueEmpty = queueEmpty ?? (() => { });
            this.tp = tp;
            init();
        }

        private void init()
        {
            // A background thread, so it does not keep the process alive at exit.
            executionThread = new Thread(ConsumeItems){IsBackground = true, Priority = tp};
            executionThread.Start();
        }

        public void Enqueue(T item)
        {
            Enqueue(new StrongBox<T>(item));
        }

        /// <summary>
        /// Setting the event after the enqueue means the consumer always finds the item when it
        /// wakes. An AutoResetEvent merges several Sets into one wake, which is why the consumer
        /// drains the whole queue each time.
        /// </summary>
        public void Enqueue(StrongBox<T> item)
        {
            lock (synclock)
            {
                if (isclearing) return;
            }
            queue.Enqueue(item);
            queueWaitHandle.Set();
        }

        public void Clear()
        {
            lock (synclock)
            {
                isclearing = true;
                try
                {
                    StrongBox<T> trash = null;
                    while (!queue.IsEmpty)
                        queue.TryDequeue(out trash);
                }
                finally
                {
                    isclearing = false;
                }
            }
        }

        /// <summary>
        /// Items that are null are dropped without calling the action. Only ThreadAbortException is
        /// caught, so any other exception from consumerAction ends the thread; this is why the
        /// callers' consumer actions catch their own errors.
        /// </summary>
        private void ConsumeItems()
        {
            consuming = false;
            while (alive)
            {
                queueWaitHandle.WaitOne();
                while (queue.Count > 0)
                {
                    StrongBox<T> wrapper = null;
                    while (queue.TryDequeue(out wrapper))
                    {
                        T item = wrapper.Value;
                        // Clears the box so the wrapper no longer holds a reference to the item.
                        wrapper.Value = default(T);
                        if (item != null)
                        {
                            try
                            {
                                consuming = true;
                                consumerAction(item);
                                lock (synclock)
                                    consuming = false;
                            }
                            catch (ThreadAbortException)
                            {
                                // Cancels the abort raised by Abort so the loop goes on with the
                                // next item instead of ending the thread.
                                Thread.ResetAbort();
                            }
                        }
                        item = default(T);
                    }
                    consuming = false;
                }
                // Runs after every drain, including the last wake caused by Dispose.
                queueEmpty();
            }
        }

        /// <summary>
        /// Drains the queue before interrupting, so once the abort is reset the loop finds nothing
        /// left to process.
        /// </summary>
        public void Abort()
        {
            StrongBox<T> trash;
            while (queue.TryDequeue(out trash)) ;
            // Under the lock, consuming is true only inside the consumer's try, so the abort
            // lands there and is reset.
            lock (synclock)
            {
                if (consuming)
                {
                    consuming = false;
                    executionThread.Abort();
                }
            }
        }

        private bool m_IsDisposed = false;
        ~SimpleProducerConsumer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Synchronized serialises concurrent Dispose calls on this instance, so only one of them
        /// runs the disposal.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clearing alive and then setting the event wakes a waiting consumer so it drains what is
        /// left and leaves its loop; on the finaliser path the thread is not joined.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            if (m_IsDisposed)
                return;

            alive = false;
            queueWaitHandle.Set();
            if (isDisposing)
            {
                FreeManagedResources();
            }
            FreeUnmanagedResources();
            m_IsDisposed = true;
        }

        protected virtual void FreeManagedResources()
        {
            // Blocks until the consumer has finished the current item and any still queued, and
            // then leaves its loop.
            executionThread.Join();
            consumerAction = null;
            queueWaitHandle.Dispose();
        }

        protected virtual void FreeUnmanagedResources()
        {
        }
    }
}
