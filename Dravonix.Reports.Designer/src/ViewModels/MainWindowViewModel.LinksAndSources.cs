using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Licencias.Cliente;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;
using Dravonix.Reports.Export;
using Dravonix.Reports.Rendering;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// ViewModel del diseñador: documento cargado, bandas con controles, edición de las controles de texto, propiedades
/// de bandas y controles en boceto, subreportes y saltos en columna o página, reglas reales por dentro del lienzo,
/// y vista previa paginada.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Sigue un enlace pulsado en la vista previa: si es un subreporte en demanda lo abre en la vista
    /// previa; si no, pide abrirlo fuera como una dirección.</summary>
    public async Task FollowPreviewLinkAsync(string link)
    {
        // Only a link that parses as an on-demand subreport stays in the preview. Any other text
        // is raised as an address, and if nothing subscribes to OpenUrlRequested it is simply
        // ignored.
        if (!OnDemandLink.TryParse(link, out var title, out _))
        {
            OpenUrlRequested?.Invoke(this, link);
            return;
        }

        // The subreport is not the drilled-into group, so the drill path would filter it empty.
        _drillPath = null;
        _onDemandLink = link;
        DrillTitle = L.F("Subreporte en demanda: {0}", title);
        await RefreshPreviewAsync();
    }

    /// <summary>Quita del reporte la fuente de datos del nodo del explorador, tras confirmarlo. Si ninguna otra fuente
    /// usa su conexión, también se quita la conexión; si era la fuente principal, pasa a serlo la primera que quede.</summary>
    [RelayCommand]
    public async Task RemoveDataSourceAsync(ExplorerNode? node)
    {
        if (node is null || node.Kind != ExplorerNodeKind.DataSource || node.Value is null || Dialogs is null)
            return;

        var source = Document.DataSources.FirstOrDefault(s => s.Name == node.Value);
        if (source is null)
            return;

        var answer = await Dialogs.AskYesNoCancelAsync(L.T("Quitar fuente de datos"),
            L.F("¿Quitar la fuente «{0}» del reporte? Los campos que la usan dejarán de mostrar datos.", source.Name));
        // The answer is a nullable bool, so only an explicit yes goes on. No and Cancel both leave
        // the report untouched.
        if (answer != true)
            return;

        // The undo snapshot is taken before any change, so one undo brings back the source, its
        // connection and the main-source choice together.
        PushUndo();
        Document.DataSources.Remove(source);
        // This runs after the removal, so the removed source does not count as a user of its own
        // connection.
        if (!Document.DataSources.Any(s => s.ConnectionName == source.ConnectionName))
            Document.Connections.RemoveAll(c => c.Name == source.ConnectionName);
        // If no sources remain, the main data source becomes null.
        if (Document.MainDataSource == source.Name)
            Document.MainDataSource = Document.DataSources.FirstOrDefault()?.Name;
        RebuildExplorer();
        MarkDirty();
    }
}
