using Dravonix.Reports.Export;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Opción de exportación — formato, título de la ventana, etiqueta del botón, color y extensión.</summary>
public sealed record ExportChoice(ExportFormat Format, string Title, string Label, string Color, string Extension);
