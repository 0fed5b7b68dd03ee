/*
 * Fetches a JSON update manifest and decides whether the running app should be offered an update,
 * returning the package for the current OS and architecture or null. CheckAsync bounds the request
 * with Timeout, normalizes both versions to three parts, and drops a release that is not newer or
 * that the user skipped. It then picks the package whose key equals PlatformKey. Expected network,
 * parse and cancellation failures are traced and turned into null instead of being thrown.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Dravonix.Reports.Updater;

public sealed class UpdateChecker
{
    private readonly HttpClient _http;
    private readonly Uri _manifestUri;

    /// <summary>
    /// Applied separately to each CheckAsync call; the caller's token can still cancel sooner.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(3);

    public UpdateChecker(HttpClient http, Uri manifestUri)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _manifestUri = manifestUri ?? throw new ArgumentNullException(nameof(manifestUri));
    }

    public static string PlatformKey
    {
        get
        {
            string os = OperatingSystem.IsWindows() ? "win" :
                        OperatingSystem.IsLinux() ? "linux" :
                        OperatingSystem.IsMacOS() ? "osx" : "other";
            // On 64-bit Linux this gives "linux-x64"; the result must match a manifest package key
            // exactly.
            string arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            return $"{os}-{arch}";
        }
    }

    public async Task<UpdateInfo?> CheckAsync(
        Version currentVersion,
        string? skippedVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(currentVersion);

        try
        {
            // Cancelling from either side raises OperationCanceledException, which is caught
            // below, so even caller cancellation returns null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);

            UpdateManifest? manifest = await _http
                .GetFromJsonAsync<UpdateManifest>(_manifestUri, JsonOptions, cts.Token)
                .ConfigureAwait(false);

            // Version.TryParse needs at least two parts, so a manifest version such as "3" yields
            // null.
            if (manifest is null || !Version.TryParse(manifest.Version, out Version? latest))
            {
                return null;
            }

            // Without this, new Version(1, 2) has Build -1 and would compare lower than 1.2.0.
            Version current = Normalize(currentVersion);
            latest = Normalize(latest);

            if (latest <= current)
            {
                return null;
            }

            // Only the exact skipped release is hidden; any later release is offered again.
            if (skippedVersion is not null
                && Version.TryParse(skippedVersion, out Version? skipped)
                && Normalize(skipped) == latest)
            {
                return null;
            }

            if (manifest.Packages is null || !manifest.Packages.TryGetValue(PlatformKey, out UpdatePackage? package))
            {
                // A newer version exists, but nothing installable for this platform.
                return null;
            }

            return new UpdateInfo(current, latest, manifest.Date, manifest.Notes, package);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       or OperationCanceledException
                                       or JsonException
                                       or NotSupportedException
                                       or InvalidOperationException)
        {
            Trace.WriteLine($"[Updater] Revisión omitida: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    public static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// Web defaults map camelCase JSON names and match property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
