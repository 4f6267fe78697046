using System.IO;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>In-process, as Program.Main joins them: the core, the local server and a subscriber in place of the window.</summary>
    [TestFixture]
    public class NativePlayerTests
    {
        [Test]
        public void NativePlayerRouteRaisesPlayRequestBuiltFromTheBody()
        {
            var core = new CloudAndIptvManager();
            using (var server = new LocalApiAndProxyServer(core, Path.GetTempPath()))
            using (var http = new HttpClient())
            {
                NativePlaybackRequest got = null;
                bool stopped = false;
                server.NativePlayerPlayRequested += r => got = r;
                server.NativePlayerStopRequested += () => stopped = true;
                var body = new JavaScriptSerializer().Serialize(new
                {
                    url = "/proxy/hls?url=x", title = "News", subtitle = "Live", isLive = true, startMs = 1500, seasonNumber = "2",
                    aspectRatio = "FILL", externalSubs = new[] { "/subs/a.srt", "http://127.0.0.1:1/b.srt", " " },
                    sportChannels = new[] { new { index = 1, name = "Alt", isActive = true } },
                });
                var r1 = ProgramHost.Json(http.PostAsync(server.BaseUrl + "/api/native-player", new StringContent(body, Encoding.UTF8, "application/json")).Result);
                Assert.That(r1["nativeEngine"], Is.EqualTo(true));
                Assert.That(got, Is.Not.Null);
                Assert.That(got.Url, Is.EqualTo(server.BaseUrl + "/proxy/hls?url=x"));
                Assert.That(got.OriginalUrl, Is.EqualTo("/proxy/hls?url=x"));
                Assert.That(new object[] { got.Title, got.Subtitle, got.IsLive, got.IsSeries, got.StartMs, got.SeasonNumber },
                    Is.EqualTo(new object[] { "News", "Live", true, false, 1500L, 2 }));
                Assert.That(got.UserAgent, Is.EqualTo("ZaldaRex"));
                Assert.That(got.AspectRatio, Is.EqualTo("FILL"));
                Assert.That(got.ExternalSubs, Is.EqualTo(new[] { server.BaseUrl + "/subs/a.srt", "http://127.0.0.1:1/b.srt" }));
                Assert.That(got.SportChannels.Count, Is.EqualTo(1));
                Assert.That(got.SportChannels[0].Name, Is.EqualTo("Alt"));
                Assert.That(got.SportChannels[0].IsActive, Is.True);

                ProgramHost.Json(http.PostAsync(server.BaseUrl + "/api/native-player", new StringContent("{\"op\":\"stop\"}", Encoding.UTF8, "application/json")).Result);
                Assert.That(stopped, Is.True);
            }
        }
    }
}
