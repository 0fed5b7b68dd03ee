/*
 * Streams an update package to disk while hashing it with SHA-256 and reporting progress as a
 * fraction from 0 to 1. After the download it compares the hex digest with the published one. On
 * any failure, including cancellation or a hash mismatch, the partial file is deleted and the
 * exception is rethrown.
 */
using System.Security.Cryptography;

namespace Dravonix.Reports.Updater;

public sealed class UpdateDownloader
{
    private readonly HttpClient _http;

    public UpdateDownloader(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    public async Task DownloadAsync(
        UpdatePackage package,
        string destinationPath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        using HttpResponseMessage response = await _http
            .GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Falls back to the manifest size when no Content-Length is sent; if both are zero, no
        // progress is reported inside the loop.
        long total = response.Content.Headers.ContentLength ?? package.SizeBytes;
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        try
        {
            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // File.Create overwrites any existing file at this path.
            await using FileStream target = File.Create(destinationPath);

            var buffer = new byte[80 * 1024];
            long read = 0;
            int n;
            while ((n = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
                hash.AppendData(buffer, 0, n);
                read += n;
                if (total > 0)
                {
                    // Clamped because the body can exceed the declared size: 120 KB read against
                    // 100 KB reports 1, not 1.2.
                    progress?.Report(Math.Min(1, read / (double)total));
                }
            }

            // The hex string is uppercase, and the comparison ignores case, so a lowercase
            // published hash still matches.
            string actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("El paquete descargado no coincide con el hash publicado.");
            }

            progress?.Report(1);
        }
        catch
        {
            // The streams are scoped to the try block, so they are closed before this delete runs.
            TryDelete(destinationPath);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        // Deletion errors are swallowed so the original exception is the one that propagates.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
