// Stand-in for the maker's licence client library Dravonix.Licencias.Cliente: only the members the
// SeldeRix designer uses. Its licence server always refuses, so no licence is ever granted.
namespace Dravonix.Licencias.Cliente;

/// <summary>Estado de la licencia de este equipo.</summary>
public enum LicenseStatus { None, NotActivated, Invalid, Trial, Valid, RevalidateNow, Overdue, Expired, Revoked }

/// <summary>Estado resuelto de la licencia, con el texto de la última respuesta del servidor.</summary>
public sealed record LicenseState
{
    public static LicenseState None { get; } = new();

    public LicenseStatus Status { get; init; }
    public string Holder { get; init; } = string.Empty;
    public DateTimeOffset? ExpiresUtc { get; init; }
    public object? Payload { get; init; }
    public int MaxActivations { get; init; }
    public int ActiveDevices { get; init; }
    public int? TotalDays { get; init; }
    public LicenseText? Text { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>Días enteros que quedan hasta la caducidad; null sin fecha de caducidad.</summary>
    public int? DaysLeft(DateTimeOffset now) =>
        ExpiresUtc is { } expires ? Math.Max(0, (int)Math.Ceiling((expires - now).TotalDays)) : null;
}

/// <summary>Mensaje traducible: una clave del diccionario de la aplicación y sus argumentos.</summary>
public sealed class LicenseText(string key, params object?[] arguments)
{
    public string Key { get; } = key;

    public string Fill(string template) =>
        arguments.Length > 0 ? string.Format(template, arguments) : template;
}

/// <summary>Opciones del producto ante el servidor de licencias.</summary>
public sealed class LicenseOptions
{
    public string SoftwareCode { get; init; } = string.Empty;
    public string Version { get; init; } = "1.0.0";
    public int VersionMajor { get; init; } = 1;
    /// <summary>Dirección del servidor de licencias; sin ella no hay con quién hablar.</summary>
    public Uri? ServerUrl { get; init; }
}
