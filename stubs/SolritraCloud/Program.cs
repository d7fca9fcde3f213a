// Stand-in for the SOLRITRA cloud, not the real service.
// dotnet run --project stubs/SolritraCloud -- http://127.0.0.1:5080/ T-100 T-200
using System;
using System.Linq;
using System.Threading;

namespace SolritraCloud
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (var server = new CloudServer(args[0], args.Skip(1), Console.Out))
            {
                server.Start();
                Console.WriteLine("SOLRITRA cloud stand-in listening on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
