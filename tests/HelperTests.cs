/*
 * Small checks of shared helpers: cancellable sleep, exception rendering, the emptiness and join
 * extensions, NameValue lookups, the ReInitialise event and the repeatable per-server sequence
 * from GetServerHashCode.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Common;
using ServiceUtilities;
using Xunit;

namespace ServiceUtilities.Tests
{
    public class HelperTests
    {
        [Fact]
        public void InterruptibleSleepReturnsWhenCancelled()
        {
            var watch = Stopwatch.StartNew();
            using (var cts = new CancellationTokenSource(200))
            {
                SleepUtilities.InterruptibleSleep(TimeSpan.FromSeconds(30), cts.Token);
            }
            // The token cancels after 200 ms. The lower bound of 150 allows for timer slack, and
            // the upper bound stays far below the 30 s sleep.
            Assert.InRange(watch.ElapsedMilliseconds, 150, 10000);

            watch.Restart();
            // A token that is already cancelled has to return without waiting at all.
            SleepUtilities.InterruptibleSleep(TimeSpan.FromSeconds(30), new CancellationToken(true));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
        }

        [Fact]
        public void ExtensionsRenderJoinAndTestEmptiness()
        {
            var e = new InvalidOperationException("Outer, top", new ArgumentException("Inner"));
            // Each message is put in brackets, outer first and then inner, and the comma becomes a
            // space, so "Outer, top" renders as "Outer  top".
            Assert.Equal("[Outer  top][Inner]", e.RenderException());
            Assert.True(((int[])null).IsNullOrEmpty());
            Assert.True(new int[0].IsNullOrEmpty());
            Assert.False(new[] { 1 }.IsNullOrEmpty());
            // The null element adds nothing but still has a separator before it, so three elements
            // give "a-b-".
            Assert.Equal("a-b-", new[] { "a", "b", null }.Join("-"));
            Assert.Throws<ArgumentNullException>(() => ((string[])null).Join("-"));
        }

        [Fact]
        public void NameValueLookup()
        {
            var values = new[] { new NameValue { Name = "a", Value = "1" }, new NameValue { Name = "b", Value = "2" } };
            Assert.True(values.ContainsKey("b"));
            Assert.False(values.ContainsKey("c"));
            Assert.Equal("2", values.GetValue("b"));
            // A missing name throws on an array, yet a null array gives null and false instead of
            // throwing.
            Assert.Throws<InvalidOperationException>(() => values.GetValue("c"));
            Assert.False(((NameValue[])null).ContainsKey("a"));
            Assert.Null(((NameValue[])null).GetValue("a"));
        }

        [Fact]
        public void ReInitialiseReachesOnlyCurrentSubscribers()
        {
            int kept = 0, removed = 0;
            EventHandler keep = (s, a) => kept++;
            EventHandler remove = (s, a) => removed++;
            Globals.ReInitialise += keep;
            Globals.ReInitialise += remove;
            Globals.ReInitialise -= remove;
            // Only keep is subscribed at this first call. After keep is removed, the second call
            // reaches no handler, so kept stays at 1.
            Globals.NotifyReInitialise();
            Globals.ReInitialise -= keep;
            Globals.NotifyReInitialise();
            Assert.Equal(1, kept);
            Assert.Equal(0, removed);
        }

        [Fact]
        public void ServerHashCodeRepeatsItsSequenceForOneServerName()
        {
            Globals.ServerName = "load-agent-1";
            // Two sequences made for the same server name must give equal Next values, checked
            // five in a row.
            var first = Globals.GetServerHashCode();
            var second = Globals.GetServerHashCode();
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(first.Next(), second.Next());
            }
        }
    }
}
