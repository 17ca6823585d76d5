// Stand-in for SQL Server, for tests and tries: runs TdsServer by hand.
// Usage: dotnet run --project stubs/SqlServer -- PORT LOGIN PASSWORD   (PORT 0: a free port)
using System;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer PORT LOGIN PASSWORD");
                return 2;
            }

            using (var server = new TdsServer(port, args[1], args[2]))
            {
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
