// The FE2 stand-in's command line: "serve" runs the stand-in FE2 server, "send" sends one update.
using System;
using System.Threading;

namespace FE2
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 4 && args[0] == "serve")
            {
                var server = new Fe2Server(args[1], args[2], args[3], Console.Out)
                {
                    GaeOffline = args.Length > 4 && args[4] == "--gae-offline"
                };
                server.Start();
                Console.WriteLine("FE2 stand-in serving on " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            if (args.Length == 7 && args[0] == "send")
            {
                Console.WriteLine(Fe2Client.SendUpdate(args[1], int.Parse(args[2]), args[3], args[4], args[5], args[6]));
                return 0;
            }
            Console.Error.WriteLine("usage: FE2.exe serve URL SECRET UNITSFILE [--gae-offline]");
            Console.Error.WriteLine("       FE2.exe send HOST PORT PASSWORD ID TYPE VALUE");
            return 2;
        }
    }
}
