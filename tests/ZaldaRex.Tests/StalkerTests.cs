using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>A Stalker portal playlist, sent to the program through pairing as the web portal does, against the portal stand-in.</summary>
    [TestFixture]
    public class StalkerTests
    {
        private ProgramHost host;

        [OneTimeSetUp] public void Start() => host = new ProgramHost();
        [OneTimeTearDown] public void Stop() => host?.Dispose();

        private Dictionary<string, object> AddPortal(string name, string mac)
        {
            string code = (string)host.Post("/api/pair/refresh", new { })["code"];
            string body = new JavaScriptSerializer().Serialize(new { type = "STALKER", name, serverUrl = host.StalkerUrl + "/c/", macAddress = mac });
            host.Http.PostAsync(host.CloudUrl + "/api/v2/pair/submit/" + code, new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            Dictionary<string, object> p = null;
            ProgramHost.WaitFor(() => (p = Playlists().FirstOrDefault(x => (string)x["name"] == name && Convert.ToInt64(x["lastSyncedAt"]) > 0)) != null, 90, "Stalker sync of " + name);
            return p;
        }

        private IEnumerable<Dictionary<string, object>> Playlists() => Rows(host.Get("/api/state")["playlists"]);

        private static IEnumerable<Dictionary<string, object>> Rows(object o) => ((System.Collections.IEnumerable)o).Cast<Dictionary<string, object>>();

        [Test]
        public void PortalPlaylistSyncsListsAndResolvesStreams()
        {
            var p = AddPortal("Portal", "00-1a-79-00-00-01");
            Assert.That(p["type"], Is.EqualTo("STALKER"));
            Assert.That(p["macAddress"], Is.EqualTo("00:1A:79:00:00:01"));
            Assert.That(new[] { p["channelCount"], p["vodCount"], p["seriesCount"] }, Is.EqualTo(new[] { 3, 5, 3 }));
            var channels = Rows(host.Get("/api/live")["channels"]).ToList();
            Assert.That(channels.Select(c => c["name"]), Is.EquivalentTo(new[] { "Stand-in News", "Stand-in Sport", "Stand-in Kids" }));
            Assert.That(Rows(host.Get("/api/movies")["movies"]).Count(), Is.GreaterThan(0));
            Assert.That(Rows(host.Get("/api/series")["series"]).Select(s => s["name"]), Is.EquivalentTo(new[] { "Harbour Lights", "Wild Coasts", "The Quiet Office" }));

            string news = (string)channels.First(c => (string)c["name"] == "Stand-in News")["streamUrl"];
            StringAssert.StartsWith("stalker://", news);
            var r = host.Get("/api/stalker/resolve?url=" + Uri.EscapeDataString(news));
            Assert.That(r["ok"], Is.EqualTo(true));
            StringAssert.StartsWith(host.IptvUrl + "/live/stalker/stalker/101.ts?play_token=", (string)r["url"]);
        }

        [Test]
        public void PortalRefusingTheMacGivesAnEmptyCatalogueAndNoStreamLink()
        {
            var p = AddPortal("Unknown MAC", "00:1A:79:00:00:09");
            Assert.That(new[] { p["channelCount"], p["vodCount"], p["seriesCount"], p["expDateEpochSec"] }, Is.EqualTo(new object[] { 0, 0, 0, null }));
            Assert.That(Rows(host.Get("/api/live")["channels"]), Is.Empty);
            var r = host.Get("/api/stalker/resolve?url=" + Uri.EscapeDataString("stalker://itv|" + p["id"] + "||ffrt http://localhost/ch/101"));
            Assert.That(r["ok"], Is.EqualTo(false));
        }
    }
}
