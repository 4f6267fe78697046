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
    }
}
