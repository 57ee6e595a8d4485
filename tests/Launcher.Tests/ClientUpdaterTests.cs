/*
 * Drives ClientUpdater.ApplyUpdates end to end against the HTTP service shared through
 * UpdateServiceFixture. Each test instance gets its own folder under the service root, reached
 * through address, and its own temporary client folder, which Dispose removes. Helpers build file
 * entries from seeded random bytes, can publish them under boot/ or files/, and can place existing
 * client files. Run writes the manifest as manifest.json, points UPDATE_MANIFEST_URL at it and
 * applies updates. Assertions check the result message, the installed bytes, the version marker,
 * and that refused runs leave the client empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

public sealed class ClientUpdaterTests : IClassFixture<UpdateServiceFixture>, IDisposable
{
    /// <summary>
    /// Only Place or the updater creates this folder, so Dispose and ClientFiles check that it
    /// exists first.
    /// </summary>
    private readonly string client = Path.Combine(Path.GetTempPath(), "launcher-client-" + Guid.NewGuid().ToString("N"));
    private readonly string published;
    private readonly string address;

    public ClientUpdaterTests(UpdateServiceFixture service)
    {
        string name = Guid.NewGuid().ToString("N");
        published = Path.Combine(service.Root, name);
        // Host, port and folder with no scheme, so Manifest and the invalid-manifest cases can
        // prepend https or http.
        address = "localhost:" + UpdateServiceFixture.Port + "/" + name + "/";
        Directory.CreateDirectory(published);
    }

    public void Dispose()
    {
        if (Directory.Exists(client)) Directory.Delete(client, true);
    }

    [Fact]
    public void FreshInstallGetsBootstrapAndUpdateFiles()
    {
        var manifest = Manifest(
            new List<UpdateFile> { Publish("boot", "Wow.exe", Bytes(1, 100)), Publish("boot", "Data/common.bin", Bytes(2, 300)), Publish("boot", "Data/shared.bin", Bytes(3, 50)) },
            new List<UpdateFile> { Publish("files", "Data/shared.bin", Bytes(4, 60)), Publish("files", "Data/patch #1.bin", Bytes(5, 70)) });

        // Five entries share four paths: Data/shared.bin is in both lists, and the files copy
        // (seed 4, 60 bytes) is the one expected on disk, so the count is 4.
        Assert.Equal("4 update files installed.", Run(manifest));
        Assert.Equal(Bytes(1, 100), Installed("Wow.exe"));
        Assert.Equal(Bytes(2, 300), Installed("Data/common.bin"));
        Assert.Equal(Bytes(4, 60), Installed("Data/shared.bin"));
        Assert.Equal(Bytes(5, 70), Installed("Data/patch #1.bin"));
        // The version marker holds the manifest's clientVersion, "2.0".
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(client, ".dravolio-version")).Trim());
    }

    [Fact]
    public void InstalledClientGetsOnlyStaleFiles()
    {
        Place("Wow.exe", Bytes(1, 100));
        Place("Data/current.bin", Bytes(2, 100));
        Place("Data/stale.bin", Bytes(3, 100));
        // The current file is listed but not published, so fetching it would fail.
        var manifest = Manifest(
            new List<UpdateFile> { Publish("boot", "Data/bootstrap-only.bin", Bytes(4, 100)) },
            new List<UpdateFile> { Listed("Data/current.bin", Bytes(2, 100)), Publish("files", "Data/stale.bin", Bytes(5, 100)) });

        // Only Data/stale.bin differs from its entry, so one file is fetched. With Wow.exe already
        // in place, the bootstrap list is expected to stay unused.
        Assert.Equal("1 update file installed.", Run(manifest));
        Assert.Equal(Bytes(5, 100), Installed("Data/stale.bin"));
        Assert.False(File.Exists(Path.Combine(client, "Data/bootstrap-only.bin")));
    }

    [Fact]
    public void MatchingFilesWriteTheMarkerAndAMatchingMarkerSkipsTheScan()
    {
        Place("Wow.exe", Bytes(1, 100));
        Place("Data/a.bin", Bytes(2, 100));
        var manifest = Manifest(null, new List<UpdateFile> { Listed("Data/a.bin", Bytes(2, 100)) });

        // The first run finds the listed file matching and writes the marker. The second run adds
        // a published new entry, but with the marker already at 2.0 the scan is expected to be
        // skipped and the file not fetched.
        Assert.Equal("Client is up to date.", Run(manifest));
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(client, ".dravolio-version")).Trim());

        manifest.files.Add(Publish("files", "Data/new.bin", Bytes(3, 100)));
        Assert.Equal("Client is up to date.", Run(manifest));
        Assert.False(File.Exists(Path.Combine(client, "Data/new.bin")));
    }

    [Fact]
    public void UnreachableServiceGivesOfflineMode()
    {
        // Port 1 on localhost is expected to refuse connections, so the manifest fetch fails and
        // the offline message comes back without touching the client folder.
        Environment.SetEnvironmentVariable("UPDATE_MANIFEST_URL", "https://localhost:1/manifest.json");

        Assert.Equal("Offline mode.", ClientUpdater.ApplyUpdates(client, (percent, status) => { }));
        Assert.Empty(ClientFiles());
    }

    [Fact]
    public void StagedPartialDownloadIsResumed()
    {
        Place("Wow.exe", Bytes(1, 100));
        byte[] content = Bytes(2, 1000);
        UpdateFile file = Listed("Data/big.bin", content);
        // The published copy differs only in the staged part, so only a resumed download gives the
        // listed hash.
        byte[] served = (byte[])content.Clone();
        for (int i = 0; i < 400; i++) served[i] ^= 0xFF;
        Publish("files", "Data/big.bin", served);
        // The staged file sits in .dravolio-update, named by the listed hash plus .partial. Its
        // 400 original bytes followed by served bytes 400 to 999 reproduce content.
        Place(".dravolio-update/" + file.sha256 + ".partial", content.Take(400).ToArray());

        Assert.Equal("1 update file installed.", Run(Manifest(null, new List<UpdateFile> { file })));
        Assert.Equal(content, Installed("Data/big.bin"));
    }

    /// <summary>
    /// Each row changes one thing from a valid second entry: schema version 2, an http base URL, a
    /// path climbing out with .., a path under wtf, the launcher's own file name, a 3-character
    /// hash, a hash containing the non-hex g, or a path that differs from Data/a.bin only by case
    /// and backslash.
    /// </summary>
    [Theory]
    [InlineData(2, "https", "Data/b.bin", null)]
    [InlineData(1, "http", "Data/b.bin", null)]
    [InlineData(1, "https", "Data/../../b.bin", null)]
    [InlineData(1, "https", "wtf/Config.wtf", null)]
    [InlineData(1, "https", "Data/DravoLio-Launcher.exe", null)]
    [InlineData(1, "https", "Data/b.bin", "abc")]
    [InlineData(1, "https", "Data/b.bin", "g000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData(1, "https", "data\\A.BIN", null)]
    public void InvalidManifestIsRefusedBeforeAnyDownload(int schemaVersion, string scheme, string path, string sha256)
    {
        // The second entry starts valid and published. Only its path and, when one is given, its
        // hash are replaced.
        UpdateFile second = Publish("files", "Data/b.bin", Bytes(2, 100));
        second.path = path;
        second.sha256 = sha256 ?? second.sha256;
        var manifest = Manifest(null, new List<UpdateFile> { Publish("files", "Data/a.bin", Bytes(1, 100)), second });
        manifest.schemaVersion = schemaVersion;
        manifest.baseUrl = scheme + "://" + address + "files/";

        // The first entry is valid, so an empty client shows the whole manifest was refused before
        // any file was fetched.
        Assert.Throws<InvalidDataException>(() => Run(manifest));
        Assert.Empty(ClientFiles());
    }

    [Theory]
    [InlineData(1, false)]
    [InlineData(0, true)]
    public void MismatchedDownloadIsDeletedAndTheOldFileStays(int extraBytes, bool wrongHash)
    {
        Place("Wow.exe", Bytes(1, 100));
        Place("Data/a.bin", Bytes(2, 100));
        UpdateFile file = Publish("files", "Data/a.bin", Bytes(3, 100));
        file.size += extraBytes;
        if (wrongHash) file.sha256 = Listed("Data/a.bin", Bytes(4, 100)).sha256;

        Assert.Throws<InvalidDataException>(() => Run(Manifest(null, new List<UpdateFile> { file })));
        Assert.Empty(Directory.GetFiles(Path.Combine(client, ".dravolio-update")));
        Assert.Equal(Bytes(2, 100), Installed("Data/a.bin"));
    }

    [Fact]
    public void MissingClientWithNoListedFilesIsRefused()
    {
        // Neither list is given and no client files exist, so there is nothing to install from.
        Assert.Throws<InvalidDataException>(() => Run(Manifest(null, null)));
        Assert.Empty(ClientFiles());
    }

    [Fact]
    public void TooLittleDiskSpaceIsRefused()
    {
        UpdateFile file = Publish("boot", "Data/huge.bin", Bytes(1, 100));
        // 2^60 bytes, about 1 EiB, is more than any disk holds, so the space check throws
        // IOException before anything is written.
        file.size = 1L << 60;

        Assert.Throws<IOException>(() => Run(Manifest(new List<UpdateFile> { file }, null)));
        Assert.Empty(ClientFiles());
    }

    /// <summary>
    /// A fixed seed gives the same bytes on each call, so tests can regenerate expected content,
    /// and different seeds give differing files.
    /// </summary>
    private static byte[] Bytes(int seed, int length)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static UpdateFile Listed(string path, byte[] content)
    {
        // Builds the entry the updater compares against: the SHA-256 as lowercase hex without
        // dashes (64 characters) and the byte length.
        using (SHA256 sha = SHA256.Create())
            return new UpdateFile { path = path, sha256 = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant(), size = content.Length };
    }

    /// <summary>
    /// Serves content at folder/path below this test's published folder, which is where baseUrl and
    /// bootstrapBaseUrl point.
    /// </summary>
    private UpdateFile Publish(string folder, string path, byte[] content)
    {
        Write(Path.Combine(published, folder, path), content);
        return Listed(path, content);
    }

    private void Place(string path, byte[] content)
    {
        Write(Path.Combine(client, path), content);
    }

    private static void Write(string target, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllBytes(target, content);
    }

    private byte[] Installed(string path)
    {
        return File.ReadAllBytes(Path.Combine(client, path));
    }

    private string[] ClientFiles()
    {
        // A client folder that was never created counts as empty.
        return Directory.Exists(client) ? Directory.GetFiles(client, "*", SearchOption.AllDirectories) : new string[0];
    }

    private UpdateManifest Manifest(List<UpdateFile> bootstrapFiles, List<UpdateFile> files)
    {
        return new UpdateManifest
        {
            schemaVersion = 1,
            clientVersion = "2.0",
            bootstrapBaseUrl = "https://" + address + "boot/",
            bootstrapFiles = bootstrapFiles,
            baseUrl = "https://" + address + "files/",
            files = files
        };
    }

    private string Run(UpdateManifest manifest)
    {
        // JavaScriptSerializer writes the public fields under their own names, and null lists stay
        // null. The environment variable is process-wide, so it is set right before each call.
        File.WriteAllText(Path.Combine(published, "manifest.json"), new JavaScriptSerializer().Serialize(manifest));
        Environment.SetEnvironmentVariable("UPDATE_MANIFEST_URL", "https://" + address + "manifest.json");
        return ClientUpdater.ApplyUpdates(client, (percent, status) => { });
    }
}
