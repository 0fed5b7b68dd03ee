// Ejemplo: exporta un .orpt con sus propias conexiones.
// dotnet run --project examples/ExportReport -- <reporte.orpt> <formato> <salida> [Nombre=valor ...]
using Dravonix.Reports;
using Dravonix.Reports.Engine;

if (args.Length < 3 || !Enum.TryParse<ExportFormat>(args[1], ignoreCase: true, out var format) || !Enum.IsDefined(format))
{
    Console.Error.WriteLine("Uso: ExportReport <reporte.orpt> <formato> <salida> [Nombre=valor ...]");
    Console.Error.WriteLine("Formatos: " + string.Join(", ", Enum.GetNames<ExportFormat>()));
    return 2;
}

try
{
    var report = DravonixReport.Load(args[0]);
    foreach (var pair in args.Skip(3))
    {
        var parts = pair.Split('=', 2);
        var (name, value) = (parts[0], parts.Length > 1 ? parts[1] : null);
        // Se lee como el valor por defecto del parámetro: «a;b» es un rango o una lista.
        var parameter = report.Document.Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        report.SetParameter(name, parameter is null ? value : ParameterValues.ParseDefault(new()
        {
            Name = parameter.Name, Type = parameter.Type, IsRange = parameter.IsRange,
            AllowMultiple = parameter.AllowMultiple, DefaultValue = value,
        }));
    }
    await report.ExportAsync(format, args[2]);
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
Console.WriteLine($"{args[2]} ({format})");
return 0;
