/*
 * Fetches a page through YouTubeService.Create and checks the title, video formats and audio
 * formats it reads from it. Serve answers exactly one HTTP request from an HttpListener on a
 * loopback port, wraps the given fragment in html and head tags, and returns the service once that
 * request is done. The page fragments either carry a title meta tag, a player config script, both,
 * or only one of them, so each test checks how one missing part is handled.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LanmeVel.YouTube;
using Xunit;

namespace LanmeVel.YouTube.Tests
{
    /// <summary>
    /// Reading a watch page that the test serves on loopback.
    /// </summary>
    public class YouTubeServiceTests
    {
        /// <summary>
        /// Three URL-encoded stream entries with itags 22, 5 and 43, in that order; the first test
        /// expects the video formats in the same order and only itag 5 among the audio formats.
        /// </summary>
        private const string PlayerConfig =
            "<script>yt.playerConfig = {\"args\": {\"url_encoded_fmt_stream_map\": \"" +
            "url=http%3A%2F%2Fvideo.test%2Fplay%3Fitag%3D22%26id%3Da&quality=hd720&itag=22," +
            "url=http%3A%2F%2Fvideo.test%2Fplay%3Fitag%3D5%26id%3Da&quality=small&itag=5," +
            "url=http%3A%2F%2Fvideo.test%2Fplay%3Fitag%3D43%26id%3Da&quality=medium&itag=43\"}});</script>";

        [Fact]
        public void ReadsTitleFilesAndAudioFromAWatchPage()
        {
            YouTubeService service = Serve("<meta name=\"title\" content=\"Swing: \\the/ *best* \"<ace>\" | ever?\">\n" + PlayerConfig);

            // Traced from the meta content: the colon, asterisks, quotes, angle brackets, pipe and
            // question mark are dropped, and the backslash and slash each become a hyphen.
            // Removing the pipe leaves the two spaces around it, so "ace  ever" keeps a double
            // space.
            Assert.Equal("Swing -the- best ace  ever", service.VideoTitle);
            Assert.Equal(
                new[] { YouTubeVideoType.MP4, YouTubeVideoType.Flash, YouTubeVideoType.WebM },
                service.AvailableVideoFormat.Select(f => f.VideoFormat).ToArray());
            // The url field arrives percent-encoded and must come back decoded, with the query's
            // own ampersand restored.
            Assert.Equal("http://video.test/play?itag=22&id=a", service.AvailableVideoFormat[0].Url);
            Assert.Equal(new byte[] { 5 }, service.AvailableAudioFormat.Select(f => f.Itag).ToArray());
        }

        [Fact]
        public void PageWithoutPlayerConfigOffersNoFiles()
        {
            YouTubeService service = Serve("<meta name=\"title\" content=\"Plain page\">\n");

            Assert.Equal("Plain page", service.VideoTitle);
            Assert.Empty(service.AvailableVideoFormat);
        }

        [Fact]
        public void PageWithoutTitleMetaLeavesTitleNull()
        {
            // A page with no title meta tag gives a null title, not an empty string.
            Assert.Null(Serve(PlayerConfig).VideoTitle);
        }

        [Fact]
        public void HtmlEntityInTitleIsDecoded()
        {
            Assert.Equal("Tee & Green", Serve("<meta name=\"title\" content=\"Tee &amp; Green\">\n").VideoTitle);
        }

        /// <summary>
        /// Serves the page once on a free loopback port and reads it through the service.
        /// </summary>
        private static YouTubeService Serve(string page)
        {
            // Binding to port 0 makes the system pick a free port. The probe is stopped again so
            // that HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string prefix = "http://127.0.0.1:" + port + "/";
            // Disposing the listener when Serve returns stops it, so each test gets its own
            // listener.
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // GetContext blocks until a request arrives and only one request is answered, so
                // Create is expected to fetch the page once.
                Task serving = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("<html><head>\n" + page + "\n</head></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                YouTubeService service = YouTubeService.Create(prefix + "watch?v=test");
                // Wait throws if the serving task failed and returns false after 10 seconds, so a
                // response that never finished fails the test.
                Assert.True(serving.Wait(TimeSpan.FromSeconds(10)));
                return service;
            }
        }
    }
}
