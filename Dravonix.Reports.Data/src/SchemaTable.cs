namespace Dravonix.Reports.Data;

/// <summary>Tabla o vista disponible en un origen ADO.NET.</summary>
public sealed record SchemaTable(string Schema, string Name, string Kind)
{
    /// <summary>
    /// An empty schema, as with JSON files, shows only the name.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name;
}
