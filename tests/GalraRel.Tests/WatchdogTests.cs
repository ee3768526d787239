/*
 * Checks that Watchdog raises Disconnected and then Connected as the probed logo address moves
 * from a port with no listener to a live TestServer.
 */
using GalraRel.Screensaver.Model;
using Xunit;

namespace GalraRel.Tests
{
    public class WatchdogTests
    {
        [Fact]
        public void BeginCheckConnectionOnce_ReportsDisconnectedThenConnected()
        {
            // Another test may have left the watchdog disconnected; a change of state is tested.
            Watchdog.Instance.IsConnected = true;
            // The counters are read right after each call, so the assertions rely on the check
            // having raised its events before returning.
            int connected = 0;
            int disconnected = 0;
            Watchdog.Instance.Connected += (s, e) => connected++;
            Watchdog.Instance.Disconnected += (s, e) => disconnected++;
            try
            {
                Globals.LogoUrl = TestServer.DeadUrl() + "logo.gif";
                Watchdog.Instance.BeginCheckConnectionOnce();
                Assert.Equal(1, disconnected);
                Assert.Equal(0, connected);
                Assert.False(Watchdog.Instance.IsConnected);

                using (var server = new TestServer())
                {
                    Globals.LogoUrl = server.Url + "logo.gif";
                    // Any response from the server's logo address counts as connected, whatever
                    // the path.
                    Watchdog.Instance.BeginCheckConnectionOnce();
                    Assert.Equal(1, connected);
                    Assert.True(Watchdog.Instance.IsConnected);
                }
            }
            finally
            {
                // Stop runs even when an assertion fails, so the shared singleton is not left
                // running.
                Watchdog.Instance.Stop();
            }
        }
    }
}
