using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Dravonix.Licencias.Cliente;

namespace Dravonix.Reports.Designer.Licensing;

/// <summary>
/// Huella del equipo del diseñador de escritorio. Enlazar una licencia al
/// equipo exige una huella estable y suficientemente única; se construye con
/// partes de grano grueso del sistema, sin telemetría.
///
/// El identificador de sistema se lee de la forma que cada plataforma de
/// escritorio expone: el GUID de máquina del registro en Windows, el
/// /etc/machine-id en Linux y el UUID de plataforma de IOKit en macOS. Si no
/// se puede leer, el identificador queda vacío. No se
/// recurre a un MAC ni a un serial de disco porque cambian con facilidad.
/// </summary>
public sealed class DesktopMachineFingerprint : IMachineFingerprint
{
    /// <summary>
    /// Built at most once per instance, so the external commands run only on the first Compute.
    /// </summary>
    private readonly Lazy<string> _value = new(Build);

    public string Compute() => _value.Value;

    private static string Build() =>
        MachineFingerprint.FromParts(Environment.MachineName, SystemId());

    private static string SystemId()
    {
        if (OperatingSystem.IsWindows())
        {
            // The matching line looks like "MachineGuid REG_SZ <value>", and the value is what
            // follows the marker.
            return Parse(Run("reg", @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid"), "REG_SZ");
        }

        if (OperatingSystem.IsLinux())
        {
            // The first existing file wins. A read error moves on to the next path, and the result
            // is empty if none can be read.
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // Trim drops the trailing newline stored in the file.
                        return File.ReadAllText(path).Trim();
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return string.Empty;
        }

        if (OperatingSystem.IsMacOS())
        {
            // The matching line has the form "IOPlatformUUID" = "<value>", and Parse strips the
            // surrounding quotes.
            return Parse(Run("ioreg", "-rd1 -c IOPlatformExpertDevice"), "\"IOPlatformUUID\" =");
        }

        // On any other platform the identifier is empty.
        return string.Empty;
    }

    /// <summary>
    /// Recupera el valor que sigue a un marcador en la salida del comando,
    /// sin espacios ni comillas alrededor.
    /// </summary>
    private static string Parse(string output, string marker)
    {
        // Split on '\n' only. Trim on the match also removes the '\r' left by Windows line
        // endings. The first matching line wins.
        foreach (var line in output.Split('\n'))
        {
            var index = line.IndexOf(marker, StringComparison.Ordinal);
            if (index >= 0)
            {
                return line[(index + marker.Length)..].Trim().Trim('"');
            }
        }

        return string.Empty;
    }

    private static string Run(string file, string arguments)
    {
        try
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(start);
            if (process is null)
            {
                return string.Empty;
            }

            // Output is read to its end before waiting. The 5-second limit then applies to the
            // exit, and a process still running is killed with its output discarded.
            var output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(TimeSpan.FromSeconds(5)))
            {
                process.Kill(entireProcessTree: true);
                return string.Empty;
            }

            return output;
        }
        catch (Win32Exception)
        {
            return string.Empty;
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }
}
