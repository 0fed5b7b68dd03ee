/*
 * Serves a fixed update manifest and package over HTTP on the loopback interface for the length of
 * a test. The constructor picks a port, builds the URLs and starts a background loop. The loop
 * answers /manifest.json with JSON built from the same URL, size and hash that the properties
 * expose, and answers any other path with the package bytes. Dispose closes the listener, which
 * ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Tests.Updater;

/// <summary>Serves on 127.0.0.1 a manifest announcing <c>version</c> (at /manifest.json) and the package, for as long as a test runs.</summary>
public sealed class LocalUpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalUpdateServer(string version, byte[] package, string packageName)
    {
        // Port 0 lets the OS choose a free port. The probe is stopped at once so that HttpListener
        // can take the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Package = package;
        PackageUrl = Root + packageName;
        _listener.Prefixes.Add(Root);
        _listener.Start();
        // Runs in the background so the constructor returns while requests are being served.
        _ = Task.Run(() => Serve(version));
    }

    public string Root { get; }

    public string PackageUrl { get; }

    public byte[] Package { get; }

    public string Sha256 => Convert.ToHexString(SHA256.HashData(Package));

    private async Task Serve(string version)
    {
        // Serialised once with web defaults, so the property names come out camelCase.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(
            new UpdateManifest(version, new DateOnly(2024, 5, 1), "Correcciones",
                new() { [UpdateChecker.PlatformKey] = new(PackageUrl, Package.Length, Sha256) }),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, GetContextAsync throws, and the loop exits
            // quietly.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            await ctx.Response.OutputStream.WriteAsync(ctx.Request.Url!.AbsolutePath == "/manifest.json" ? manifest : Package);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Closing the listener stops Serve. Tests dispose the server in their own Dispose.
    /// </summary>
    public void Dispose() => _listener.Close();
}
