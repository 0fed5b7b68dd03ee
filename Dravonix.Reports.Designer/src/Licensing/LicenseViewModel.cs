using System.Globalization;
using System.Net.Http;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Licencias.Cliente;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.Licensing;

/// <summary>
/// Estado de la licencia para la pantalla del diseñador (§7 del anexo.md).
///
/// La regla de negocio — qué bloquea, qué caducó, qué avisa — no vive aquí: está en
/// <see cref="LicenseGuard"/> y <see cref="LicenseManager.Resolve"/>. Aquí solo se traduce para mostrarlo.
///
/// Los bloqueos (<c>Expired</c>, <c>Revoked</c>, <c>Invalid</c>) no cierran la app: la pantalla
/// explica cómo salir y deja la salida puesta.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _manager;
    private readonly LicenseOptions _options;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShownKey), nameof(ShowKeyLabel))]
    private bool _isKeyVisible;

    /// <summary>
    /// Every property computed from State must be listed here, or the view will not refresh it when
    /// State changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusBrush), nameof(CanUse), nameof(Holder), nameof(Expiry), nameof(Devices))]
    [NotifyPropertyChangedFor(nameof(NeedsTrial), nameof(IsTrial), nameof(TrialDaysText), nameof(TrialDayText), nameof(TrialProgress))]
    [NotifyPropertyChangedFor(nameof(WarnText), nameof(HasWarning), nameof(ActiveKey), nameof(HasKey), nameof(ShownKey), nameof(BlockReason))]
    private LicenseState _state = LicenseState.None;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _company = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsHolderForActivation))]
    private string _key = string.Empty;

    /// <summary>
    /// Huella de la máquina. La puede fijar el punto de composición del host; por defecto, la del escritorio.
    /// </summary>
    public static IMachineFingerprint Machine { get; set; } = new DesktopMachineFingerprint();

    /// <summary>
    /// Opciones de producto por defecto. <c>SoftwareCode</c> es el código del producto en el
    /// Servidor de Licencias: es el que hace la licencia de un producto inválida en otro.
    /// </summary>
    public static LicenseOptions Default { get; } = new()
    {
        SoftwareCode = "ORIONREP",
        Version = ProductVersion(),
        VersionMajor = int.Parse(ProductVersion().Split('.')[0],
            CultureInfo.InvariantCulture),
    };

    public LicenseViewModel(LicenseManager? manager = null, LicenseOptions? options = null)
    {
        _options = options ?? Default;

        // El recibo, la caché y la clave pasan por el almacén de secretos.
        _manager = manager ?? new LicenseManager(_options, new LicenseStore(
            LicenseStore.DefaultPathFor("SeldeRix"), new SecretStoreBridge()),
            new LicenseClient(_options), Machine);

        // The state is resolved synchronously here. Revalidation happens only in RefreshAsync.
        State = _manager.Resolve();

        // Al cambiar el idioma se vuelven a pintar los textos del estado ya resuelto.
        Texts.Current.PropertyChanged += (_, _) => RefreshTexts();
    }

    /// <summary>
    /// ¿Deja la app consumir visualizaciones? La resolución ya metió la caducidad y la revocación
    /// en el estado: aquí basta preguntar. §9.6.
    /// </summary>
    public bool CanUse => LicenseGuard.CanOpenSession(State);

    /// <summary>
    /// Motivo del bloqueo, traducido al idioma actual.
    /// </summary>
    public string BlockReason => Texts.Current[LicenseGuard.Reason(State)];

    /// <summary>Clave activada. Por defecto enmascarada, porque la ve mucha gente por encima del hombro (§7.2).</summary>
    public string ActiveKey => _manager.Key;
    public bool HasKey => ActiveKey.Length > 0;
    public string ShownKey => HasKey ? IsKeyVisible ? ActiveKey : Mask(ActiveKey) : string.Empty;
    /// <summary>
    /// The label names the action, so a visible key shows "hide".
    /// </summary>
    public string ShowKeyLabel => T(IsKeyVisible ? "LicHideKey" : "LicShowKey");

    // ------------------------------------------------------------------
    // Qué enseñar y dónde están los controles según el estado.
    // ------------------------------------------------------------------

    /// <summary>
    /// Sin licencia todavía, o con una inválida, la tarjeta abre de entrada para empezar la
    /// prueba sin tener que buscar el botón.
    /// </summary>
    public bool NeedsTrial =>
        State.Status is LicenseStatus.NotActivated or LicenseStatus.Invalid;

    /// <summary>
    /// This is true only when a key has been typed and the licence is neither not activated nor
    /// invalid.
    /// </summary>
    public bool NeedsHolderForActivation => !NeedsTrial && Key.Length > 0;

    /// <summary>En periodo de prueba.</summary>
    public bool IsTrial => State.Status == LicenseStatus.Trial;

    /// <summary>
    /// Only exactly one day uses the singular text. Zero uses the plural.
    /// </summary>
    public string TrialDaysText => Days is { } d
        ? T(d == 1 ? "LicOneDayLeft" : "LicDaysLeft", d)
        : string.Empty;

    /// <summary>
    /// The day number is total - left + 1. With 30 total and 30 left it shows day 1 of 30. The
    /// clamp keeps it within 1..total when days left run past either end.
    /// </summary>
    public string TrialDayText => State.TotalDays is { } total && Days is { } left
        ? T("LicDayOf", Math.Clamp(total - left + 1, 1, total), total)
        : string.Empty;

    /// <summary>
    /// With 30 total and 12 left, progress is 60. The result is clamped to 0..100.
    /// </summary>
    public double TrialProgress => State.TotalDays is { } total && Days is { } left
        ? Math.Clamp((total - left) * 100d / total, 0, 100)
        : 0;

    public string StatusText => State.Status switch
    {
        LicenseStatus.Valid => T("LicStatusValid"),
        LicenseStatus.Trial => Days is { } d
            ? T(d == 1 ? "LicStatusTrialOneDay" : "LicStatusTrialDays", d)
            : T("LicStatusTrial"),
        LicenseStatus.RevalidateNow => T("LicStatusRevalidate"),
        LicenseStatus.Overdue => T("LicStatusOverdue"),
        LicenseStatus.Expired => T("LicStatusExpired"),
        LicenseStatus.Revoked => T("LicStatusRevoked"),
        LicenseStatus.Invalid => T("LicStatusInvalid"),
        _ => T("LicStatusNone"),
    };

    public IBrush StatusBrush => State.Status switch
    {
        LicenseStatus.Valid => Brush.Parse("#1F9D6B"),
        LicenseStatus.Trial when HasWarning => Brush.Parse("#C47A00"),
        LicenseStatus.Trial => Brush.Parse("#1F9D6B"),
        LicenseStatus.RevalidateNow => Brush.Parse("#C47A00"),
        _ => Brush.Parse("#C0392B"),
    };

    public string VersionText => T("SplashVersion", _options.Version);

    public string Holder => State.Holder;

    /// <summary>Caducidad de la licencia. Sin fecha de caducidad pero con payload, se indica que no caduca.</summary>
    public string Expiry => State.ExpiresUtc is { } expires
        ? expires.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
        : State.Payload is not null ? T("LicNoExpiry") : string.Empty;

    /// <summary>
    /// A limit of zero or less hides the devices line.
    /// </summary>
    public string Devices => State.MaxActivations > 0
        ? T("LicDevicesOf", State.ActiveDevices, State.MaxActivations)
        : string.Empty;

    /// <summary>
    /// Aviso de caducidad, cuando <see cref="LicenseGuard"/> lo pide.
    /// </summary>
    public string WarnText => HasWarning && Days is { } d
        ? T(d == 1 ? "LicWarnOneDay" : "LicWarnDays", d)
        : string.Empty;

    public bool HasWarning => LicenseGuard.ShouldWarn(State, _manager.Now, _options);

    /// <summary>
    /// Identidad de la máquina, para las transferencias.
    /// </summary>
    public string Fingerprint => _manager.Fingerprint;

    /// <summary>Días que quedan, según el último estado resuelto.</summary>
    private int? Days => State.DaysLeft(_manager.Now);

    // ------------------------------------------------------------------
    // Revalidación
    // ------------------------------------------------------------------

    /// <summary>
    /// Vuelve a resolver el estado y, si toca, revalida en silencio.
    /// </summary>
    public async Task RefreshAsync()
    {
        State = _manager.Resolve();

        // The manager decides whether a silent revalidation is due. RunAsync skips it if another
        // operation is running.
        if (_manager.ShouldRevalidate(State))
            await RunAsync(token => _manager.RevalidateAsync(token)).ConfigureAwait(true);
    }

    // ------------------------------------------------------------------
    // Comandos
    // ------------------------------------------------------------------

    [RelayCommand]
    private void ToggleKey() => IsKeyVisible = !IsKeyVisible;

    /// <summary>Empezar la prueba: exige correo y nombre.</summary>
    [RelayCommand]
    private async Task StartTrialAsync()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Name))
        {
            Status = T("LicTrialNeedsEmailAndName");
            return;
        }

        await RunAsync(token => _manager.StartTrialAsync(Email.Trim(), Name.Trim(), Company.Trim(), token))
            .ConfigureAwait(true);

        // Si la prueba dejó una clave, se enseña a la vista.
        IsKeyVisible = HasKey;
    }

    /// <summary>
    /// Activar con una clave. Exige correo y nombre del titular.
    /// </summary>
    [RelayCommand]
    private async Task ActivateAsync()
    {
        // The key is checked before the holder, so an empty key is reported first. Whitespace-only
        // input counts as empty, and values are trimmed before sending.
        if (string.IsNullOrWhiteSpace(Key))
        {
            Status = T("LicTypeTheKey");
            return;
        }

        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Name))
        {
            Status = T("LicActivateNeedsHolder");
            return;
        }

        await RunAsync(token => _manager.ActivateAsync(Key.Trim(), Email.Trim(), Name.Trim(), Company.Trim(), token)).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task RevalidateAsync() => RunAsync(token => _manager.RevalidateAsync(token));

    [RelayCommand]
    private Task ReleaseAsync() => RunAsync(token => _manager.ReleaseAsync(token));

    private async Task RunAsync(Func<CancellationToken, Task<LicenseState>> operation)
    {
        // Only one operation runs at a time. A second command while busy returns without touching
        // Status.
        if (IsBusy) return;

        IsBusy = true;
        Status = T("LicTalking");

        try
        {
            // ConfigureAwait(true) brings the continuation back to the captured context, where the
            // observable properties are set. Operations are never cancelled.
            State = await operation(CancellationToken.None).ConfigureAwait(true);
            // A translatable text key from the state wins over the raw message. The generic text
            // is used only when both are missing.
            Status = State.Text is { } text ? Texts.Current[text]
                : State.Message.Length > 0 ? State.Message
                : T("LicChecked");
        }
        catch (Exception ex)
        {
            // Failures never change State. Only Status reports them, and IsBusy is reset in the
            // finally block.
            Status = T("LicOperationFailed", ex.Message, ex.GetType().Name);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Vuelve a pintar los textos traducidos.
    /// </summary>
    private void RefreshTexts()
    {
        // Only texts that depend on the language are raised here. A new translated property must
        // be added to this list too.
        foreach (var property in new[]
        {
            nameof(StatusText), nameof(TrialDaysText), nameof(TrialDayText), nameof(Expiry), nameof(Devices),
            nameof(WarnText), nameof(ShowKeyLabel), nameof(BlockReason), nameof(VersionText),
        })
            OnPropertyChanged(property);
    }

    private static string T(string key, params object[] arguments) =>
        Texts.Current.Format(key, arguments);

    /// <summary>Tapa con puntos los tramos centrales de la clave; el primero y el último se ven.</summary>
    private static string Mask(string key)
    {
        var parts = key.Split('-');
        // With fewer than three segments there is no middle segment to hide, so every character is
        // masked. For example, "AB12-CD34-EF56" becomes "AB12-••••-EF56".
        if (parts.Length < 3) return new string('•', key.Length);

        for (var i = 1; i < parts.Length - 1; i++) parts[i] = new string('•', parts[i].Length);
        return string.Join('-', parts);
    }

    private static string ProductVersion()
    {
        // When the assembly carries no version, 1.0.0 is used.
        var version = typeof(LicenseViewModel).Assembly.GetName().Version ?? new Version(1, 0, 0);
        // Version.Build is -1 when the assembly version has only two parts, so it is clamped to 0.
        // For example, 2.5 becomes "2.5.0".
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }
}
