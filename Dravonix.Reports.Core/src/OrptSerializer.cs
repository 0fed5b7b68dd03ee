using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravonix.Reports.Core;

/// <summary>
/// Lee y escribe archivos .orpt: el <see cref="ReportDocument"/> en JSON, con los enums
/// por nombre y el tipo de cada control en "$type".
/// </summary>
public static class OrptSerializer
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        AllowOutOfOrderMetadataProperties = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(ReportDocument document) => JsonSerializer.Serialize(document, Options);

    /// <exception cref="JsonException">El texto no es un reporte.</exception>
    public static ReportDocument Deserialize(string json)
        => JsonSerializer.Deserialize<ReportDocument>(json, Options) ?? throw new JsonException("El archivo no contiene un reporte.");

    public static async ValueTask<ReportDocument> DeserializeAsync(Stream stream, CancellationToken cancellationToken = default)
        => await JsonSerializer.DeserializeAsync<ReportDocument>(stream, Options, cancellationToken).ConfigureAwait(false)
           ?? throw new JsonException("El archivo no contiene un reporte.");
}
