/*
 * Sleeps for a given duration but returns early as soon as the cancellation token is cancelled.
 */
using System;
using System.Threading;

namespace ServiceUtilities
{
    public class SleepUtilities
    {
        public static void InterruptibleSleep(TimeSpan sleepDuration, CancellationToken ct)
        {
            using (var waitHandle = new ManualResetEvent(false))
            {
                // If the token is already cancelled, the callback runs at once and the wait
                // returns immediately. Disposing the registration before the handle means no later
                // cancellation can set a disposed event.
                using (ct.Register(() => waitHandle.Set()))
                {
                    sleepFor(waitHandle, sleepDuration);
                }
            }
        }

        private static void sleepFor(EventWaitHandle waitHandle,TimeSpan ts)
        {
            // Convert.ToInt32 rounds to the nearest millisecond. Durations above Int32.MaxValue
            // milliseconds throw OverflowException, and exactly -1 ms waits until cancellation.
            waitHandle.WaitOne(Convert.ToInt32(ts.TotalMilliseconds));
        }
    }
}
