using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Tests.Updater;

/// <summary>Serves a manifest and a package on 127.0.0.1 for as long as the test runs.</summary>
public sealed class UpdaterTests : IDisposable
{
    private static readonly byte[] Package = "paquete de prueba"u8.ToArray();
    private readonly HttpListener _listener = new();
    private readonly HttpClient _http = new();
    private readonly string _root;

    public UpdaterTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_root);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private UpdatePackage Pkg(string sha) => new(_root + "pkg.bin", Package.Length, sha);

    private async Task Serve()
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(
            new UpdateManifest("2.1.0", new DateOnly(2024, 5, 1), "Correcciones",
                new() { [UpdateChecker.PlatformKey] = Pkg(Convert.ToHexString(SHA256.HashData(Package))) }),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var body = ctx.Request.Url!.AbsolutePath == "/manifest.json" ? manifest : Package;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    private Task<UpdateInfo?> Check(string current, string? skipped) =>
        new UpdateChecker(_http, new Uri(_root + "manifest.json")).CheckAsync(Version.Parse(current), skipped);

    [Fact]
    public async Task NewerVersionIsOffered()
    {
        var info = await Check("2.0.5", null);
        Assert.NotNull(info);
        Assert.Equal(new Version(2, 1, 0), info.LatestVersion);
        Assert.Equal(_root + "pkg.bin", info.Package.Url);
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
        var sha = matching ? Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant() : new string('0', 64);
        var download = new UpdateDownloader(_http).DownloadAsync(Pkg(sha), path, null, CancellationToken.None);
        if (matching)
        {
            await download;
            Assert.Equal(Package, await File.ReadAllBytesAsync(path));
            File.Delete(path);
        }
        else
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => download);
            Assert.False(File.Exists(path));
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _http.Dispose();
    }
}
