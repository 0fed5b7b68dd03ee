/*
 * Lets the user pick a data source, the fields to show, which numeric fields to total, an optional
 * grouping field and a style, then hands the result back through CloseRequested. Choosing a source
 * rebuilds Fields and GroupChoices from that source's field definitions. Accept turns the checked
 * rows into a ReportWizardOptions, and Cancel sends null. The constructor's assignment of
 * SelectedSource is what fills the lists the first time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Campo propuesto por el wizard, con si se incluye y si lleva suma.</summary>
public partial class WizardField : ObservableObject
{
    /// <summary>
    /// Every row starts included. Sum stays false unless the creator sets it, as
    /// OnSelectedSourceChanged does through an object initializer.
    /// </summary>
    public WizardField(ReportFieldDef field)
    {
        Name = field.Name;
        IsNumber = ReportWizard.IsNumeric(field.Type);
        Include = true;
    }

    public string Name { get; }
    public bool IsNumber { get; }

    [ObservableProperty] private bool _include;
    [ObservableProperty] private bool _sum;
}

/// <summary>
/// Diálogo del asistente: lista las fuentes del documento y arma la
/// propuesta con <see cref="ReportWizard"/>. Al aceptar entrega un
/// <see cref="ReportWizardOptions"/>.
/// </summary>
public partial class ReportWizardViewModel : ObservableObject
{
    private readonly ReportDocument _document;

    /// <summary>Estilos que ofrece el asistente.</summary>
    public IReadOnlyList<string> StyleNames { get; } =
        [L.T("Clásico"), L.T("Azul"), L.T("Corporativo gris"), L.T("Minimalista")];

    /// <summary>
    /// Index into StyleNames, where 1 preselects the second style. Accept clamps it to 0..3 before
    /// casting it to ReportStyle.
    /// </summary>
    [ObservableProperty] private int _styleIndex = 1;
    [ObservableProperty] private string _title;
    [ObservableProperty] private string? _selectedSource;
    [ObservableProperty] private string? _groupBy;

    public ReportWizardViewModel(ReportDocument document)
    {
        _document = document;
        SourceNames = document.DataSources.Select(d => d.Name).ToList();
        Title = string.IsNullOrWhiteSpace(document.Name) ? "Reporte" : document.Name;
        // Setting the property runs OnSelectedSourceChanged, which builds the field lists. If both
        // the main source and the name list are empty, the value stays null and no change is
        // raised, so Fields and GroupChoices stay empty.
        SelectedSource = document.MainDataSource ?? SourceNames.FirstOrDefault();
    }

    /// <summary>Se dispara al aceptar (con las opciones) o cancelar (con null).</summary>
    public event EventHandler<ReportWizardOptions?>? CloseRequested;

    public IReadOnlyList<string> SourceNames { get; }
    public bool HasSources => SourceNames.Count > 0;
    public ObservableCollection<WizardField> Fields { get; } = new();
    public ObservableCollection<string> GroupChoices { get; } = new();

    partial void OnSelectedSourceChanged(string? value)
    {
        Fields.Clear();
        GroupChoices.Clear();
        // The first choice is always the no-grouping entry, and Accept maps it back to a null
        // GroupBy.
        GroupChoices.Add(L.T("(sin grupos)"));
        var source = _document.DataSources.FirstOrDefault(d => d.Name == value);
        if (source is null)
        {
            return;
        }
        foreach (var field in source.Fields)
        {
            // Example: a numeric Importe is summed, while a numeric IdCliente or CodigoPostal is
            // not, because the name match ignores case.
            var wf = new WizardField(field)
            {
                // Por defecto se suman los numéricos que parecen dato de negocio.
                Sum = ReportWizard.IsNumeric(field.Type)
                    && !field.Name.Contains("id", StringComparison.OrdinalIgnoreCase)
                    && !field.Name.Contains("cod", StringComparison.OrdinalIgnoreCase),
            };
            Fields.Add(wf);
            GroupChoices.Add(field.Name);
        }
        GroupBy = GroupChoices[0];
    }

    [RelayCommand]
    private void Accept()
    {
        // Nothing is raised when no source is chosen or every row is unchecked, so no close is
        // requested.
        if (SelectedSource is null || !Fields.Any(f => f.Include))
        {
            return;
        }
        CloseRequested?.Invoke(this, new ReportWizardOptions
        {
            Title = Title,
            Source = SelectedSource,
            Fields = Fields.Where(f => f.Include).Select(f => f.Name).ToList(),
            SumFields = Fields.Where(f => f.Include && f.Sum).Select(f => f.Name).ToList(),
            GroupBy = GroupBy == L.T("(sin grupos)") ? null : GroupBy,
            Style = (ReportStyle)Math.Clamp(StyleIndex, 0, 3),
        });
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, null);
}
