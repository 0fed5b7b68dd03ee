// Stand-in for AdoNetCore.AseClient (the Sybase ASE ADO.NET client), which is not served on NuGet
// here. It has only what Dravonix.Reports.Data calls: a connection that reaches the server's TCP
// port and fails the way the real client does when nothing listens there. It speaks no TDS, so it
// never gets past opening.
using System.Data;
using System.Data.Common;
using System.Net.Sockets;

namespace AdoNetCore.AseClient;

public sealed class AseException(string message, Exception? inner = null) : DbException(message, inner);

public sealed class AseConnection(string connectionString) : DbConnection
{
    private readonly DbConnectionStringBuilder _builder = new() { ConnectionString = connectionString };

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString { get => _builder.ConnectionString; set => _builder.ConnectionString = value; }
    public override string Database => _builder.TryGetValue("Database", out var v) ? v.ToString()! : string.Empty;
    public override string DataSource => _builder.TryGetValue("Data Source", out var v) ? v.ToString()! : string.Empty;
    public override string ServerVersion => throw new InvalidOperationException("La conexión no está abierta.");
    public override ConnectionState State => ConnectionState.Closed;

    public override void Open()
    {
        var port = _builder.TryGetValue("Port", out var p) ? Convert.ToInt32(p) : 5000;
        try
        {
            using var client = new TcpClient();
            client.Connect(DataSource, port);
        }
        catch (SocketException ex)
        {
            throw new AseException($"There is no server listening at {DataSource}:{port}.", ex);
        }
        throw new AseException("Stand-in AdoNetCore.AseClient: the Sybase ASE protocol is not available.");
    }

    public override void Close() { }
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
    protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
}
