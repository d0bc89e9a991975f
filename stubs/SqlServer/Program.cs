// Starts the SQL Server stand-in (see StandInServer.cs) with the settings file named as the first
// argument, or settings.json beside the program, and serves until the process is stopped.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using SqlServerStandIn;

string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
var settings = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(path));
using (var server = new StandInServer(settings))
{
    Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", server.Start());
    Thread.Sleep(Timeout.Infinite);
}
