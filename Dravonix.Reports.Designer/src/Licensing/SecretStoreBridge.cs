using Dravonix.Licencias.Cliente;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.Licensing;

/// <summary>
/// Adaptador: expone el almacén de credenciales del diseñador al cliente de
/// licencias.
/// </summary>
public sealed class SecretStoreBridge : ILicenseSecretStore
{
    /// <summary>
    /// Every name gets the "licencia:" prefix, so "clave" is stored as "licencia:clave".
    /// </summary>
    public string Read(string name) => CredentialStore.Get($"licencia:{name}");

    public void Write(string name, string value) => CredentialStore.Set($"licencia:{name}", value);
}
