using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>
    /// One device with an Xtream playlist, a changed setting, a watch-progress entry and a movie removed from
    /// Continue watching, restarted once;
    /// other devices share its stand-ins (cloud found through the PTR bootstrap, IPTV provider).
    /// </summary>
    [TestFixture]
    public class CloudTests
    {
        private ProgramHost a;
        private string movieId, removedId;

        /// <summary>
        /// Casts a deserialized JSON array to a list of objects; an element that is not a JSON
        /// object throws InvalidCastException.
        /// </summary>
        private static List<Dictionary<string, object>> L(object o) => ((IEnumerable)o).Cast<Dictionary<string, object>>().ToList();

        /// <summary>
        /// Keeps the program's own ordering, so Is.EqualTo against this array checks order as well
        /// as membership.
        /// </summary>
        private static string[] Continue(ProgramHost h) => L(h.Get("/api/movies?catId=CONTINUE")["movies"]).Select(m => (string)m["streamId"]).ToArray();

        [OneTimeSetUp]
        public void Start()
        {
            // The host is shared by all tests, so every test that changes it has to leave it
            // usable for the others.
            a = new ProgramHost();
            // AddXtream returns only after sync, so the movie list read below is already filled;
            // it must hold at least two movies.
            a.AddXtream("Main");
            a.Post("/api/settings", new { aspectRatio = "FILL", defaultSubtitleLanguage = "de" });
            var movies = L(a.Get("/api/movies")["movies"]);
            (movieId, removedId) = ((string)movies[0]["streamId"], (string)movies[1]["streamId"]);
            foreach (var id in new[] { movieId, removedId })
                a.Post("/api/watch-progress", new { kind = "MOVIE", streamId = id, progressMs = 60000, durationMs = 600000 });
            // Only the second movie is removed, so after the restart Continue watching is expected
            // to hold exactly movieId.
            a.Post("/api/control", new { op = "remove_cw", targetType = "MOVIE", targetId = removedId });
            a.StopApp();
            // StartApp reuses the same Home, so the restart checks what the program saved to disk;
            // BaseUrl is re-read from the new process.
            a.StartApp();
        }

        [OneTimeTearDown] public void Stop() => a?.Dispose();

        [Test]
        public void ProfileSurvivesRestart()
        {
            var state = a.Get("/api/state");
            var settings = (Dictionary<string, object>)state["settings"];
            Assert.That(new[] { settings["aspectRatio"], settings["defaultSubtitleLanguage"] }, Is.EqualTo(new[] { "FILL", "de" }));
            var pl = L(state["playlists"]).Single();
            Assert.That(new[] { pl["name"], pl["serverUrl"], pl["username"] }, Is.EqualTo(new[] { "Main", a.IptvUrl, "demo" }));
            Assert.That(Continue(a), Is.EqualTo(new[] { movieId }));

            // The profile saved after the restart still lists the movie removed from Continue watching.
            a.Post("/api/settings", new { aspectRatio = "FILL" });
            // Single fails unless exactly one profile file exists anywhere under this device's
            // home.
            string profile = Directory.GetFiles(a.Home, "profile_v2.json", SearchOption.AllDirectories).Single();
            var overlays = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(profile))["overlays"];
            // SelectMany flattens the removed-movie lists of every overlay, so the movie may be
            // listed under any overlay key.
            Assert.That(overlays.Values.Cast<Dictionary<string, object>>().SelectMany(o => ((IEnumerable)o["removedMovieWatches"]).Cast<string>()), Does.Contain(removedId));
        }

        [Test]
        public void BootstrapRecordPointsTheProgramAtTheCloudStandIn()
        {
            string deviceId = (string)a.Get("/api/state")["deviceId"];
            var devices = L(ProgramHost.Json(a.Http.GetAsync(a.CloudUrl + "/api/v2/admin/devices").Result)["devices"]);
            Assert.That(devices.Select(d => d["deviceId"]), Does.Contain(deviceId));
        }

        [Test]
        public void DisabledAccountIsReportedByRecheckAndStateUntilEnabledAgain()
        {
            string deviceId = (string)a.Get("/api/state")["deviceId"], support = "https://help.example/disabled";
            a.PostCloud("/api/v2/admin/devices/" + deviceId, new { isDisabled = true, supportUrl = support });
            // The recheck response and the later state must both report the same flag and support
            // URL.
            foreach (var r in new[] { a.Post("/api/admin/recheck", new { }), a.Get("/api/state") })
                Assert.That(new[] { r["isAccountDisabled"], r["disabledSupportUrl"] }, Is.EqualTo(new object[] { true, support }));
            // Enabling the device again keeps the shared host usable for the fixture's other
            // tests.
            a.PostCloud("/api/v2/admin/devices/" + deviceId, new { isDisabled = false });
            Assert.That(a.Post("/api/admin/recheck", new { })["isAccountDisabled"], Is.EqualTo(false));
        }

        [Test]
        public void PushedProfileIsPulledOnAnotherDeviceWithTheSameAccount()
        {
            using (var c = new ProgramHost(a))
            {
                // Same server URL and demo credentials as device a; only a recorded watch
                // progress, so movieId can arrive here only by a cloud pull.
                c.AddXtream("Same account");
                ProgramHost.WaitFor(() => Continue(c).Contains(movieId), 30, "the pulled watch progress");
            }
        }

        [Test]
        public void LinkKeyLinksAnotherDeviceAfterTheSourcesCode()
        {
            string key = (string)a.Get("/api/state")["deviceLinkKey"];
            using (var b = new ProgramHost(a))
            {
                // This key must be rejected outright, while the unknown key below must come back
                // with its not-found message.
                Assert.That(b.Post("/api/link-key", new { key = "12345" })["ok"], Is.EqualTo(false));
                Assert.That(b.Post("/api/link-key", new { key = "1000-0000" })["message"], Is.EqualTo("Link Key not found."));

                // A request declined on the source device can no longer be verified.
                var declined = b.Post("/api/link-key", new { key });
                Assert.That(declined["pendingVerification"], Is.EqualTo(true));
                // The code is read on the source device before declining, so the verify attempt
                // below uses the right code and fails only because of the decline.
                string declinedCode = PendingCode((string)declined["requestId"]);
                a.Post("/api/link-decline", new { requestId = declined["requestId"] });
                Assert.That(L(a.Get("/api/link-pending")["pendingLinkRequests"]).Select(r => r["requestId"]), Does.Not.Contain(declined["requestId"]));
                Assert.That(b.Post("/api/link-verify", new { requestId = declined["requestId"], code = declinedCode })["ok"], Is.EqualTo(false));

                var req = b.Post("/api/link-key", new { key });
                string code = PendingCode((string)req["requestId"]);
                // Picks a code that always differs from the real one: with a real code of "0000"
                // it sends "1111", otherwise "0000".
                string wrong = code == "0000" ? "1111" : "0000";
                Assert.That(b.Post("/api/link-verify", new { requestId = req["requestId"], code = wrong })["ok"], Is.EqualTo(false));
                // A verified link copies the source's playlist, so exactly one playlist with a's
                // server and user must follow.
                Assert.That(b.Post("/api/link-verify", new { requestId = req["requestId"], code })["verified"], Is.EqualTo(true));
                var pl = L(b.Get("/api/state")["playlists"]).Single();
                Assert.That(new[] { pl["serverUrl"], pl["username"] }, Is.EqualTo(new[] { a.IptvUrl, "demo" }));
                ProgramHost.WaitFor(() => Continue(b).Contains(movieId), 60, "the linked device's pulled watch progress");
            }
        }

        /// <summary>The 4-digit code the source device shows for a pending request (polled from the cloud).</summary>
        private string PendingCode(string requestId)
        {
            Dictionary<string, object> r = null;
            // The lambda stores the match in r; WaitFor swallows exceptions and fails the test on
            // timeout, so r is non-null whenever the next line runs.
            ProgramHost.WaitFor(() => (r = L(a.Get("/api/link-pending")["pendingLinkRequests"]).FirstOrDefault(x => (string)x["requestId"] == requestId)) != null, 30, "the pending link request on the source");
            return (string)r["code"];
        }
    }
}
