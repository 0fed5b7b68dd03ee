// Stand-in for the maker's licence client library Dravonix.Licencias.Cliente: only the members the
// SeldeRix designer uses. Its licence server always refuses, so no licence is ever granted.
namespace Dravonix.Licencias.Cliente;

/// <summary>Dónde guarda el cliente la clave de la licencia de este equipo.</summary>
public sealed class LicenseStore(string path, ILicenseSecretStore secrets)
{
    public string Path { get; } = path;

    public static string DefaultPathFor(string appName) => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), appName, "license.json");

    /// <summary>Clave activada; vacía si no hay ninguna.</summary>
    public string Key => secrets.Read("clave") ?? string.Empty;
}

/// <summary>
/// Cliente del servidor de licencias. En este sustituto el servidor rechaza siempre: cada
/// llamada contesta con un texto de «no hay contacto».
/// </summary>
public sealed class LicenseClient(LicenseOptions options)
{
    public Task<LicenseText> SendAsync(string operation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(options.ServerUrl is null
            ? new LicenseText("LicNoServer")
            : new LicenseText("LicNoContact", "connection refused"));
    }
}

/// <summary>Resuelve el estado de la licencia y habla con el servidor.</summary>
public sealed class LicenseManager(LicenseOptions options, LicenseStore store, LicenseClient client, IMachineFingerprint machine)
{
    public LicenseOptions Options { get; } = options;
    public string Key => store.Key;
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
    public string Fingerprint => machine.Compute();

    /// <summary>
    /// Sin un recibo firmado por el servidor no hay licencia válida; este sustituto no recibe
    /// ninguno, así que el equipo queda sin activar.
    /// </summary>
    public LicenseState Resolve() => new() { Status = LicenseStatus.NotActivated };

    public bool ShouldRevalidate(LicenseState state) =>
        state.Status is LicenseStatus.Valid or LicenseStatus.RevalidateNow or LicenseStatus.Overdue;

    public Task<LicenseState> RevalidateAsync(CancellationToken cancellationToken) => AskAsync("revalidate", cancellationToken);

    public Task<LicenseState> StartTrialAsync(string email, string name, string company, CancellationToken cancellationToken) =>
        AskAsync("trial", cancellationToken);

    public Task<LicenseState> ActivateAsync(string key, string email, string name, string company, CancellationToken cancellationToken) =>
        AskAsync("activate", cancellationToken);

    public Task<LicenseState> ReleaseAsync(CancellationToken cancellationToken) => AskAsync("release", cancellationToken);

    /// <summary>El estado no cambia: solo lleva el texto de la negativa del servidor.</summary>
    private async Task<LicenseState> AskAsync(string operation, CancellationToken cancellationToken) =>
        Resolve() with { Text = await client.SendAsync(operation, cancellationToken).ConfigureAwait(false) };
}
