/*
 * Tests the update check and the download against a LocalUpdateServer that announces 2.1.0 and
 * serves a short fixed package. xUnit creates a new instance for each test, so every case gets its
 * own server, port and HttpClient, all released in Dispose. The check tests vary the current and
 * skipped versions. The download test writes to a unique temp file and checks the hash.
 */
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Tests.Updater;

/// <summary>UpdateChecker and UpdateDownloader against a manifest and a package served on 127.0.0.1.</summary>
public sealed class UpdaterTests : IDisposable
{
    private static readonly byte[] Package = "paquete de prueba"u8.ToArray();
    /// <summary>
    /// Announces version 2.1.0 and serves the package at /pkg.bin.
    /// </summary>
    private readonly LocalUpdateServer _server = new("2.1.0", Package, "pkg.bin");
    private readonly HttpClient _http = new();
    private UpdatePackage Pkg(string sha) => new(_server.PackageUrl, Package.Length, sha);

    private Task<UpdateInfo?> Check(string current, string? skipped) =>
        new UpdateChecker(_http, new Uri(_server.Root + "manifest.json")).CheckAsync(Version.Parse(current), skipped);

    [Fact]
    public async Task NewerVersionIsOffered()
    {
        var info = await Check("2.0.5", null);
        Assert.NotNull(info);
        Assert.Equal(new Version(2, 1, 0), info.LatestVersion);
        Assert.Equal(_server.PackageUrl, info.Package.Url);
    }

    [Theory]
    [InlineData("2.1", null)]
    [InlineData("3.0.0", null)]
    [InlineData("2.0.0", "2.1")]
    public async Task SameOlderOrSkippedGiveNull(string current, string? skipped) =>
        Assert.Null(await Check(current, skipped));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DownloadChecksSha256(bool matching)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        // Server's Sha256 is uppercase hex. Passing it in lowercase shows that the comparison
        // ignores case, and the other case uses a hash that cannot match.
        var sha = matching ? _server.Sha256.ToLowerInvariant() : new string('0', 64);
        // The task is started here and awaited later in whichever branch runs.
        var download = new UpdateDownloader(_http).DownloadAsync(Pkg(sha), path, null, CancellationToken.None);
        if (matching)
        {
            await download;
            Assert.Equal(Package, await File.ReadAllBytesAsync(path));
            File.Delete(path);
        }
        else
        {
            // On a mismatch the downloader must throw and must leave no file at the target path.
            await Assert.ThrowsAsync<InvalidDataException>(() => download);
            Assert.False(File.Exists(path));
        }
    }

    public void Dispose()
    {
        _server.Dispose();
        _http.Dispose();
    }
}
