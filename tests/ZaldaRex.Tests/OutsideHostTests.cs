using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>Routes served from outside hosts, here the cloud stand-in that the ContentApiBase setting names.</summary>
    [TestFixture]
    public class OutsideHostTests
    {
        private ProgramHost host;

        /// <summary>
        /// Reads cleanTitle from each entry, keeping the response order.
        /// </summary>
        private static string[] Titles(object list) => ((IEnumerable)list).Cast<Dictionary<string, object>>().Select(x => (string)x["cleanTitle"]).ToArray();

        [OneTimeSetUp]
        public void Start()
        {
            host = new ProgramHost();
            host.AddXtream("Demo");
        }

        [OneTimeTearDown]
        public void Stop() => host?.Dispose();

        [Test]
        public void ImdbTop10ListsChartTitlesThePlaylistHolds()
        {
            var top = host.Get("/api/imdb-top10");
            // The arrays are compared in order, so both chart ranking and filtering are checked.
            Assert.That(Titles(top["movies"]), Is.EqualTo(new[] { "The Silent Harbor", "Night Courier", "Iron Convoy", "Skyline Sprint" }));
            Assert.That(Titles(top["series"]), Is.EqualTo(new[] { "Northern Lights", "Coastline Detectives", "Office Orbit" }));
        }

        [Test]
        public void NewsArticleGivesThePageParagraphs()
        {
            string url = "http://127.0.0.1:" + ProgramHost.FreePort() + "/news/1";
            using (var page = new HttpListener())
            {
                // HttpListener prefixes must end with a slash, and the request below asks for that
                // exact path.
                page.Prefixes.Add(url + "/");
                page.Start();
                // Serves exactly one request; GetContext blocks until the program fetches the
                // page.
                Task.Run(() =>
                {
                    var c = page.GetContext();
                    // The expected result keeps only the two p elements, with inner tags stripped
                    // and &amp; decoded; the h1 and div text is dropped.
                    var body = Encoding.UTF8.GetBytes("<html><h1>Head</h1><p>First <b>line</b>.</p><div>aside</div><p class=x>Second &amp; last.</p></html>");
                    c.Response.ContentType = "text/html";
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                });
                // The page URL is escaped so its colon and slashes stay inside the url query
                // value.
                var a = host.Get("/api/news-article?url=" + Uri.EscapeDataString(url + "/"));
                Assert.That(a["status"], Is.EqualTo("ok"));
                Assert.That(a["paragraphs"], Is.EqualTo(new[] { "First line.", "Second & last." }));
            }
        }

        [Test]
        public void IntroAudioIsAnMp3()
        {
            // Called through Http directly because Json would try to parse the MP3 body as JSON.
            var r = host.Http.GetAsync(host.BaseUrl + "/api/intro-audio").Result;
            Assert.That((int)r.StatusCode, Is.EqualTo(200));
            Assert.That(r.Content.Headers.ContentType.MediaType, Is.EqualTo("audio/mpeg"));
            // The body must be larger than 4096 bytes.
            Assert.That(r.Content.ReadAsByteArrayAsync().Result.Length, Is.GreaterThan(4096));
        }
    }
}
