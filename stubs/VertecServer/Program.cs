// Stand-in for the Vertec server: console start, `VertecServer.exe <port> [seed file]`; runs until killed.
using System;
using System.Threading;

namespace VertecServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = VertecStandIn.Start(args.Length > 0 ? int.Parse(args[0]) : 8090, args.Length > 1 ? args[1] : null);
            Console.WriteLine($"Vertec stand-in: XML {server.XmlUrl}, login {server.LoginUrl}, REST {server.ApiUrl}, configuration {server.ConfigurationUrl}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
