using Xunit;

namespace Harmony.Share.Tests;

public sealed class UpdateServiceTests : IAsyncLifetime
{
    private readonly HarmonyServerFixture server = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => server.DisposeAsync().AsTask();

    private UpdateService Client(bool busy = false) => new(server.Uri, () => busy);

    [Fact]
    public async Task CheckFindsANewerSignedRelease()
    {
        server.Publish("stable", "9.0.0");
        var updates = Client();

        var manifest = await updates.CheckAsync("stable");

        Assert.Equal(UpdateCheckOutcome.Available, updates.LastOutcome);
        Assert.Equal("9.0.0", manifest?.Version);
        Assert.Same(manifest, updates.Available);
    }
}
