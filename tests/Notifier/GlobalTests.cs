/*
 * Checks that Global.LoadFromArgs sets CanShowWhiteboard from an "enableWhiteboard=" argument and
 * leaves other arguments alone.
 */
using JalveraAccessNotifier;
using Xunit;

namespace Tests.Notifier
{
    public class GlobalTests
    {
        [Fact]
        public void TheWhiteboardFlagIsReadAndABadValueLeavesIt()
        {
            Global.CanShowWhiteboard = false;
            Global.LoadFromArgs(new[] { "session", "enableWhiteboard=True" });
            Assert.True(Global.CanShowWhiteboard);
            // "maybe" is not a boolean, so the flag keeps its earlier value of true instead of
            // being reset.
            Global.LoadFromArgs(new[] { "enableWhiteboard=maybe" });
            Assert.True(Global.CanShowWhiteboard);
            Global.LoadFromArgs(new[] { "enableWhiteboard=false" });
            Assert.False(Global.CanShowWhiteboard);
        }
    }
}
