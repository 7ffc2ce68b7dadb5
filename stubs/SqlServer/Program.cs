// Stand-in for SQL Server (see README): a TDS server on 127.0.0.1 that keeps one SQLite file per
// database in the folder given on its command line.
// Usage: SqlServerStandIn <data folder> <user> <password> [port, default 14330]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public class Server
    {
        public string Folder, User, Password;

        public string PathOf(string database) => Path.Combine(Folder, database.ToLowerInvariant() + ".db");
        public bool DatabaseExists(string database) => !string.IsNullOrWhiteSpace(database) && File.Exists(PathOf(database));
        public void CreateDatabase(string database)
        {
            using (var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + PathOf(database))) c.Open();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn <data folder> <user> <password> [port]");
                Environment.Exit(2);
            }
            var server = new Server { Folder = Path.GetFullPath(args[0]), User = args[1], Password = args[2] };
            Directory.CreateDirectory(server.Folder);
            if (!server.DatabaseExists("master")) server.CreateDatabase("master");
            // Defaults to port 14330, not SQL Server's usual 1433, and listens on loopback only.
            int port = args.Length > 3 ? int.Parse(args[3]) : 14330;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + server.Folder);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() =>
                {
                    try
                    {
                        using (client)
                            new TdsSession(client.GetStream(), server).Run();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("session ended: " + e.Message);
                    }
                });
            }
        }
    }
}
