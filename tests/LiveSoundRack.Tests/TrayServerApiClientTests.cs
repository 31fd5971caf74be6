using System;
using LiveSoundRack.Tray.Services;
using Xunit;

namespace LiveSoundRack.Tests
{
    [Collection("Engine")]
    public sealed class TrayServerApiClientTests
    {
        private readonly EngineFixture engine;

        public TrayServerApiClientTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        [Fact]
        public void StartAndStopAudioReachTheNewStateThroughTheStream()
        {
            using (var client = new TrayServerApiClient())
            {
                TrayCoreStateDto state = client.GetServerState(5000);
                Assert.Equal(engine.Identity.ProcessId, state.ProcessId);
                Assert.False(state.License.Licensed);
                Assert.True(state.License.DemoEndsAtUtcMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                Assert.False(state.AudioStatus.Running);

                Assert.True(client.StartAudio().Running);
                Assert.True(client.GetServerState(5000).AudioStatus.Running);
                Assert.Throws<InvalidOperationException>(() => client.StartAudio());
                Assert.False(client.StopAudio().Running);
            }
        }
    }
}
