// Stand-in for the maker's licence client library Dravonix.Licencias.Cliente: only the members the
// SeldeRix designer uses. Its licence server always refuses, so no licence is ever granted.
using System.Security.Cryptography;
using System.Text;

namespace Dravonix.Licencias.Cliente;

/// <summary>Identidad estable del equipo.</summary>
public interface IMachineFingerprint
{
    string Compute();
}

/// <summary>Almacén cifrado de secretos que el cliente usa para la clave y el recibo.</summary>
public interface ILicenseSecretStore
{
    string? Read(string name);
    void Write(string name, string value);
}

public static class MachineFingerprint
{
    /// <summary>Huella: SHA-256 en hexadecimal de las partes unidas con '|'.</summary>
    public static string FromParts(params string[] parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', parts))));
}
