// Stand-in for SQL Server, for running this project where SQL Server can't be had: it runs the
// project's own T-SQL on a SQLite database file, behind a TDS listener on 127.0.0.1 that
// System.Data.SqlClient connects to (encryption off, any login accepted). It is not SQL Server:
// it knows only the T-SQL forms and TDS parts that this project uses.
//   dotnet run --project stubs/SqlServer -- <port> <database file> [script.sql ...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServer <port> <database file> [script.sql ...]");
    return 2;
}

string connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
foreach (var script in args.Skip(2))
{
    using var session = new TSqlSession(connectionString);
    session.Execute(File.ReadAllText(script), new Dictionary<string, object>(), out string error);
    if (error != null)
    {
        Console.Error.WriteLine($"{script}: {error}");
        return 1;
    }

    Console.WriteLine($"Ran {script}");
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{port}, database {args[1]}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    new Thread(new TdsSession(client, connectionString).Run) { IsBackground = true }.Start();
}
