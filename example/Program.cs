// Does the host's part and no more: creates SyncManager from a connection string, hands it an
// ElevationProvider that asks for the sa password on the console (an empty answer cancels) and
// runs one job per command.
using System;
using System.Data.SqlClient;
using System.IO;
using Plugin.ScriptEngine.Synchronisation;

// Checks the argument count, builds the manager and a PermissionElevator from the same connection
// string, then runs the job named by the command word. It maps the outcome to an exit code: 0 on
// success, 1 when any exception escapes, and 2 for a usage error.
const string Usage = "usage: Example <connection string> syncpoints [version] | dependencies | sync <snapshot file> | save <file> | grant|deny|check <login>";
// Only syncpoints and dependencies may run with two arguments. For example, "cs sync" stops here
// with 2, while "cs syncpoints" goes on to list every sync point.
if (args.Length < 2 || (args.Length < 3 && args[1] != "syncpoints" && args[1] != "dependencies"))
{
    Console.Error.WriteLine(Usage);
    return 2;
}
PasswordProviderDelegate provider = () =>
{
    Console.Write("sa password (empty cancels): ");
    string password = Console.ReadLine();
    return string.IsNullOrEmpty(password) ? new PasswordResponse() : new PasswordResponse(password, false);
};
try
{
    var manager = new SyncManager(args[0]);
    manager.ElevationProvider = provider;
    // The elevator works on the DataSource of the connection string. It is built before the
    // switch, so it is built for every command, including those that never use it.
    var elevator = new PermissionElevator(new SqlConnectionStringBuilder(args[0]).DataSource, 3, provider);
    switch (args[1])
    {
        case "syncpoints":
            // Given a version, the loop runs over a one-element array that holds whatever
            // FindSyncpoint returns, null included; the check below reports that null and skips
            // it.
            foreach (SyncPoint point in args.Length > 2 ? new[] { manager.FindSyncpoint(new Version(args[2])) } : manager.SyncPoints.ToArray())
            {
                if (point == null)
                {
                    Console.WriteLine("No sync point for version " + args[2]);
                    continue;
                }
                // The stream is opened only to read its Length and is disposed right away.
                using (Stream snapshot = manager.GetSyncPointStream(point))
                {
                    Console.WriteLine("{0} {1} ({2} bytes)", point.Version, point.Filename, snapshot.Length);
                }
            }
            break;
        case "dependencies":
            Console.Write(DatabaseDependencyGenerator.GetTableDependencies());
            break;
        case "sync":
            manager.SynchronizeDatabase(args[2]);
            break;
        case "save":
            manager.SaveSnapshotfile(args[2]);
            break;
        case "grant":
            elevator.GrantViewServerStateToDbUser(args[2]);
            break;
        case "deny":
            elevator.DenyViewServerStateToDbUser(args[2]);
            break;
        case "check":
            Console.WriteLine("{0} has VIEW SERVER STATE: {1}", args[2], elevator.DbUserHasPermissionToViewServerState(args[2], null));
            break;
        default:
            Console.Error.WriteLine(Usage);
            // Reached by an unknown command word that still passed the count check with a third
            // argument.
            return 2;
    }
    return 0;
}
catch (Exception e)
{
    // Appends the inner exception's message, one level deep, when there is one.
    Console.Error.WriteLine("Failed: " + e.Message + (e.InnerException == null ? "" : " (" + e.InnerException.Message + ")"));
    return 1;
}
