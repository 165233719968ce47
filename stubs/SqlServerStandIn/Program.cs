/*
 * SQL Server stand-in (a test double, not SQL Server): starts the in-memory server.
 *   dotnet run --project stubs/SqlServerStandIn -- --port 14330 --login sa:PASSWORD [--seed FILE]
 * Port 0 takes a free port. The seed file is a T-SQL batch run against master at start.
 */
using SqlServerStandIn;

var options = args.Chunk(2).ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1) ?? "");
var login = options.GetValueOrDefault("--login", "sa:").Split(':', 2);
using var server = StandInServer.Start(int.Parse(options.GetValueOrDefault("--port", "14330")), login[0], login[1]);
if (options.TryGetValue("--seed", out var seedFile))
{
    server.Catalog.Execute(new Session("master"), File.ReadAllText(seedFile), new Dictionary<string, object?>(), _ => { });
}
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
await Task.Delay(Timeout.Infinite);
