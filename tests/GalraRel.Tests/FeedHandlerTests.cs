/*
 * Drives FeedHandler against a local TestServer. Each request's channel and start time are sent as
 * query strings. The serverTimestamp of a good response becomes the startTime of the next request.
 * Responses arrive on another thread through FeedResponseArrived, so the tests wait on
 * AutoResetEvents with a ten-second limit. The second test also checks that a failed response
 * raises nothing, trips the shared Watchdog and leaves the start time unchanged.
 */
using System;
using System.Threading;
using GalraRel.Screensaver.Model;
using Xunit;

namespace GalraRel.Tests
{
    public class FeedHandlerTests
    {
        /// <summary>
        /// Minimal feed with two ordered articles. Its serverTimestamp is the value later echoed
        /// back as startTime.
        /// </summary>
        private const string Feed =
            "<screensaver><meta><serverTimestamp>1700000000</serverTimestamp></meta>" +
            "<channelContent>" +
            "<article id=\"a1\" order=\"1\"><headline>First story</headline><url>http://127.0.0.1/1</url></article>" +
            "<article id=\"a2\" order=\"2\"><headline>Second story</headline><url>http://127.0.0.1/2</url></article>" +
            "</channelContent></screensaver>";

        [Fact]
        public void BeginGetFeed_RaisesTheServedArticles_AndAsksForNewerOnesNext()
        {
            using (var server = new TestServer { Body = Feed })
            {
                Globals.BaseUrl = server.Url + "feed";
                var handler = new FeedHandler("sport");
                FeedResponseArrivedEventArgs arrived = null;
                // The event fires off the test thread, so the test blocks on this signal before
                // reading arrived.
                var signal = new AutoResetEvent(false);
                handler.FeedResponseArrived += (s, e) => { arrived = e; signal.Set(); };

                handler.BeginGetFeed();
                Assert.True(signal.WaitOne(10000));
                Assert.Equal(new[] { "a1", "a2" }, Array.ConvertAll(arrived.Feed.channelContent, a => a.id));
                Assert.Equal("Second story", arrived.Feed.channelContent[1].headline);

                handler.BeginGetFeed();
                Assert.True(signal.WaitOne(10000));

                // The first request carries only the channel. The second adds the timestamp from
                // the first response.
                Assert.Equal("?channelId=sport", server.Queries[0]);
                Assert.Equal("?channelId=sport&startTime=1700000000", server.Queries[1]);
            }
        }

        [Fact]
        public void FailedResponse_RaisesNothing_MarksTheConnectionLost_AndKeepsTheStartTime()
        {
            using (var server = new TestServer { Body = Feed })
            {
                Globals.BaseUrl = server.Url + "feed";
                // LogoUrl is the address the watchdog probes (see WatchdogTests). A port with no
                // listener keeps that probe failing.
                Globals.LogoUrl = TestServer.DeadUrl() + "logo.gif";
                var handler = new FeedHandler("sport");
                int arrivals = 0;
                var arrived = new AutoResetEvent(false);
                handler.FeedResponseArrived += (s, e) => { arrivals++; arrived.Set(); };
                var lost = new AutoResetEvent(false);
                EventHandler onLost = (s, e) => lost.Set();
                // Watchdog.Instance is shared by every test, so this handler is removed in the
                // finally block.
                Watchdog.Instance.Disconnected += onLost;
                try
                {
                    handler.BeginGetFeed();
                    Assert.True(arrived.WaitOne(10000));

                    // A server error, whose body names another timestamp, is not read.
                    Watchdog.Instance.IsConnected = true;
                    server.Status = 500;
                    server.Body = Feed.Replace("1700000000", "1800000000");
                    handler.BeginGetFeed();
                    Assert.True(lost.WaitOne(10000));
                    Assert.False(Watchdog.Instance.IsConnected);

                    server.Status = 200;
                    handler.BeginGetFeed();
                    Assert.True(arrived.WaitOne(10000));
                    Assert.Equal(2, arrivals);
                    // Queries[1] is the failed request and Queries[2] the retry. Both still send
                    // 1700000000, so the 1800000000 in the error body was never adopted.
                    Assert.Equal("?channelId=sport&startTime=1700000000", server.Queries[1]);
                    Assert.Equal("?channelId=sport&startTime=1700000000", server.Queries[2]);
                }
                finally
                {
                    Watchdog.Instance.Disconnected -= onLost;
                    // Leaves the watchdog stopped for the next test.
                    Watchdog.Instance.Stop();
                }
            }
        }
    }
}
