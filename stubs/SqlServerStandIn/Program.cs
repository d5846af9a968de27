// Stand-in for SQL Server, not a real one: serves the SQLite files of a folder over TDS on
// 127.0.0.1, so that System.Data.SqlClient connects to it as to a SQL Server instance.
using SqlServerStandIn;

if (args.Length != 4 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("Usage: SqlServerStandIn <databases folder> <port> <login> <password>");
    return 2;
}

using var server = new TdsServer(args[0], port, args[2], args[3]);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} over {Path.GetFullPath(args[0])}");

using var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.Set();
};
stopped.Wait();
return 0;
