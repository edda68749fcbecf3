// Console start of the cloud stand-in (see CloudServer.cs): CloudServices.exe <stateFolder> [httpPort] [httpsPort]
using System;
using System.Threading;

namespace CloudServices
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: CloudServices.exe <stateFolder> [httpPort (10080)] [httpsPort (10443)]");
                return;
            }
            var server = new CloudServer(args[0]).Start(args.Length > 1 ? int.Parse(args[1]) : 10080, args.Length > 2 ? int.Parse(args[2]) : 10443);
            Console.WriteLine("cloud stand-in: " + server.Url + " and " + server.HttpsUrl + ", state in " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
