// Stand-in for the maker's licence client library Dravonix.Licencias.Cliente: only the members the
// SeldeRix designer uses. Its licence server always refuses, so no licence is ever granted.
namespace Dravonix.Licencias.Cliente;

/// <summary>Reglas de uso según el estado de la licencia.</summary>
public static class LicenseGuard
{
    private const int WarnDays = 7;

    public static bool CanOpenSession(LicenseState state) =>
        state.Status is LicenseStatus.Valid or LicenseStatus.Trial or LicenseStatus.RevalidateNow;

    /// <summary>Clave del texto que explica el bloqueo; vacía cuando nada bloquea.</summary>
    public static string Reason(LicenseState state) => state.Status switch
    {
        LicenseStatus.NotActivated => "LicReasonNotActivated",
        LicenseStatus.Overdue => "LicReasonOverdue",
        LicenseStatus.Expired => "LicReasonExpired",
        LicenseStatus.Revoked => "LicReasonRevoked",
        LicenseStatus.Invalid => "LicReasonInvalid",
        _ => string.Empty,
    };

    /// <summary>Avisa cuando a la prueba le quedan pocos días.</summary>
    public static bool ShouldWarn(LicenseState state, DateTimeOffset now, LicenseOptions options) =>
        state.Status == LicenseStatus.Trial && state.DaysLeft(now) is { } days && days <= WarnDays;
}
