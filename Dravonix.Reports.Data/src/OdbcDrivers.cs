using System.Security;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Dravonix.Reports.Data;

/// <summary>
/// Descubre los controladores ODBC instalados.
/// </summary>
public static class OdbcDrivers
{
    /// <summary>Nombres registrados en el sistema (nunca lanza: lista vacía si falta acceso).</summary>
    public static IReadOnlyList<string> Installed()
    {
        // The ToList below forces the lazy INI reads to run inside this try, so their IO errors
        // are caught here.
        try
        {
            // A 64-bit process reads the 64-bit registry view, so drivers registered only in
            // 32-bit are not listed.
            if (OperatingSystem.IsWindows()) return ReadWindows(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");
            // unixODBC: los drivers aparecen como secciones con metadatos.
            return ReadIni("/etc/odbcinst.ini")
                .Concat(ReadIni("/usr/local/etc/odbcinst.ini"))
                .Concat(ReadIni(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".odbcinst.ini")))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return [];
        }
    }

    /// <summary>Conductores candidatos a IBM i (nombres que reparte IBM).</summary>
    public static IReadOnlyList<string> IbmINames { get; } =
    [
        "IBM i Access ODBC Driver",
        "IBM i Access ODBC Driver 64-bit",
        "iSeries Access ODBC Driver",
        "Client Access ODBC Driver (32-bit)"
    ];

    /// <summary>Nombre de un driver de IBM i presente, o <c>null</c>.</summary>
    public static string? FindIbmI()
    {
        var installed = Installed();
        // Exact known names win, in list order. Only then is any installed name matching the
        // keywords accepted.
        return IbmINames.FirstOrDefault(n => installed.Contains(n, StringComparer.OrdinalIgnoreCase))
            ?? installed.FirstOrDefault(IsIbmI);
    }

    public static bool IsIbmI(string name) =>
        name.Contains("IBM i", StringComparison.OrdinalIgnoreCase)
        || name.Contains("iSeries", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Client Access", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mensaje para cuando falta el controlador. Con proceso x64 y solo la vista
    /// WOW6432Node, el matiz de «32/64 bits» evita el clásico «lo tengo y no anda».
    /// </summary>
    public static string MissingIbmIMessage()
    {
        // This explicitly reads the 32-bit view, which Installed cannot see from a 64-bit process.
        var only32 = OperatingSystem.IsWindows() && Environment.Is64BitProcess
            && ReadWindows(@"SOFTWARE\WOW6432Node\ODBC\ODBCINST.INI\ODBC Drivers").Any(IsIbmI);
        var installed = Installed();
        var list = installed.Count == 0 ? "ninguno" : string.Join(", ", installed);
        var how = OperatingSystem.IsWindows()
            ? "Instala «IBM i Access Client Solutions – Application Package for Windows» (incluye el controlador ODBC de 64 bits)."
            : "Instala el paquete «ibm-iaccess» (IBM i Access Client Solutions – Application Package for Linux) y unixODBC.";
        return only32
            ? $"Solo está instalado el controlador ODBC de IBM i de 32 bits, y Dravonix Report Designer es de 64 bits. {how}"
            : $"No se encontró el controlador ODBC de IBM i (AS/400). {how} Controladores ODBC instalados: {list}.";
    }

    [SupportedOSPlatform("windows")]
    private static List<string> ReadWindows(string path)
    {
        var list = new List<string>();
        using var key = Registry.LocalMachine.OpenSubKey(path);
        if (key is null) return list;
        // Only values whose data is "Installed" count; other registry entries are skipped.
        foreach (var name in key.GetValueNames())
            if (string.Equals(key.GetValue(name) as string, "Installed", StringComparison.OrdinalIgnoreCase))
                list.Add(name);
        return list;
    }

    private static IEnumerable<string> ReadIni(string path)
    {
        if (!File.Exists(path)) yield break;
        foreach (var line in File.ReadLines(path))
        {
            var t = line.Trim();
            // Every section except [ODBC] and [ODBC Drivers] is taken as a driver name.
            if (t.StartsWith('[') && t.EndsWith(']')
                && !t.Equals("[ODBC]", StringComparison.OrdinalIgnoreCase)
                && !t.Equals("[ODBC Drivers]", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "[ FreeTDS ]" yields "FreeTDS".
                yield return t[1..^1].Trim();
            }
        }
    }
}
