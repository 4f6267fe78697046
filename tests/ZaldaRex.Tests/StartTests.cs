/*
 * Start-up checks on hosts created with stubs: false. The state route must return a device id and
 * a playlists key. The parental PIN starts at 0000, changes only when the old PIN matches, and
 * afterwards verifies only against the new PIN.
 */
using NUnit.Framework;

namespace SolneVo.Tests
{
    [TestFixture]
    public class StartTests
    {
        [Test]
        public void ProgramStartServesStateJson()
        {
            using (var host = new ProgramHost(stubs: false))
            {
                var state = host.Get("/api/state");
                Assert.That(state["deviceId"], Is.Not.Null.And.Not.Empty);
                Assert.That(state.ContainsKey("playlists"));
            }
        }

        [Test]
        public void ParentalPinChangesFromTheDefault()
        {
            using (var host = new ProgramHost(stubs: false))
            {
                Assert.That(host.Post("/api/pin", new { oldPin = "1111", newPin = "4821" })["ok"], Is.False);
                Assert.That(host.Post("/api/pin", new { oldPin = "0000", newPin = "4821" })["ok"], Is.True);
                Assert.That(host.Post("/api/pin", new { mode = "verify", pin = "4821" })["ok"], Is.True);
                Assert.That(host.Post("/api/pin", new { mode = "verify", pin = "0000" })["ok"], Is.False);
            }
        }
    }
}
