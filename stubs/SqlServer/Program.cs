// Stand-in for SQL Server: no SQL Server can be had here. SqlServer.exe <db file> <script.sql>...
// runs the scripts into the SQLite file, then serves TDS on 127.0.0.1:1433 until killed.
using System;
using System.IO;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SqlServer.exe <db file> <script.sql>...");
                return 2;
            }
            TdsServer server = new TdsServer(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                try
                {
                    server.RunScript(File.ReadAllText(args[i]));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(args[i] + ": " + e.Message);
                    return 1;
                }
            }
            server.Start(1433);
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:1433, database " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
