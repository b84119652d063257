/*
 * Starts a separate program session, checks after launch that Rt.Status is Init and that PMA and
 * EFEM report a state, then expects quit to end the process within 20 seconds.
 */
using Xunit;

namespace VirgoRT.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartsEveryManagerAndStopsOnQuit()
        {
            using (var rt = new RtHostSession())
            {
                Assert.NotNull(rt.WaitFor("succeed to Launch", 120));
                Assert.Equal("Init", rt.Poll("Rt.Status"));
                Assert.False(string.IsNullOrEmpty(rt.Poll("PMA.FsmState")));
                Assert.False(string.IsNullOrEmpty(rt.Poll("EFEM.FsmState")));
                rt.Send("quit");
                Assert.True(rt.WaitExit(20), rt.Output);
            }
        }
    }
}
