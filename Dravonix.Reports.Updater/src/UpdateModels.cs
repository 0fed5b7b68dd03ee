/*
 * Records for the deserialized update manifest and for the resolved result that UpdateChecker
 * returns to callers.
 */
namespace Dravonix.Reports.Updater;

/// <summary>
/// Packages are keyed by platform strings such as "win-x64".
/// </summary>
public sealed record UpdateManifest(
    string Version,
    DateOnly? Date,
    string Notes,
    Dictionary<string, UpdatePackage> Packages);

public sealed record UpdatePackage(string Url, long SizeBytes, string Sha256);

/// <summary>A manifest resolved against the running version and platform.</summary>
public sealed record UpdateInfo(
    Version CurrentVersion,
    Version LatestVersion,
    DateOnly? Date,
    string Notes,
    UpdatePackage Package);
