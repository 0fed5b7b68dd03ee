namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Qué representa un nodo del explorador de campos.</summary>
public enum ExplorerNodeKind
{
    /// <summary>Encabezado o aviso: no se inserta.</summary>
    Info,
    /// <summary>Una fuente de datos con sus campos.</summary>
    Folder,
    Field,
    Formula,
    Parameter,
    Special,
    RunningTotal,
    /// <summary>Otros nombres del nodo de una fuente de datos.</summary>
    Source = Folder,
    DataSource = Folder,
}
