/*
 * Checks that an AsyncAutoResetEvent hands each Set to exactly one waiter, in the order they
 * waited, and keeps at most one pending signal.
 */
using System.Threading.Tasks;
using Communications.Client.ClientJob;
using Xunit;

namespace Tests.Library
{
    public class AsyncAutoResetEventTests
    {
        [Fact]
        public async Task EachSetReleasesOneWaiterInOrder()
        {
            // Started signalled, so the first wait completes at once and uses up the signal; the
            // two later waits stay pending.
            var ev = new AsyncAutoResetEvent(true);
            await ev.WaitOne();
            var first = ev.WaitOne();
            var second = ev.WaitOne();
            Assert.False(first.IsCompleted);
            ev.Set();
            await first;
            Assert.False(second.IsCompleted);
            ev.Set();
            await second;
        }

        [Fact]
        public void ASignalIsRememberedOnceOnly()
        {
            // Two Sets with no waiter leave one stored signal: the first wait completes and the
            // second does not.
            var ev = new AsyncAutoResetEvent(false);
            ev.Set();
            ev.Set();
            Assert.True(ev.WaitOne().IsCompleted);
            Assert.False(ev.WaitOne().IsCompleted);
        }
    }
}
