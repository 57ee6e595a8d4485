using System;
using System.IO;
using Xunit;

public sealed class ClientUpdaterTests : IDisposable
{
    private readonly string client = Path.Combine(Path.GetTempPath(), "launcher-client-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(client)) Directory.Delete(client, true);
    }

    [Fact]
    public void UnreachableServiceGivesOfflineMode()
    {
        Environment.SetEnvironmentVariable("UPDATE_MANIFEST_URL", "https://localhost:1/manifest.json");

        Assert.Equal("Offline mode.", ClientUpdater.ApplyUpdates(client, (percent, status) => { }));
        Assert.False(Directory.Exists(client));
    }
}
