// Stand-in for the remote application server: runs Servidor on the port given (8523 when none)
// until the process is ended.
using System;
using System.Threading;

namespace AppServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int puerto = new Servidor().Start(args.Length > 0 ? int.Parse(args[0]) : 8523);
            Console.WriteLine("Servidor de aplicaciones (stand-in) en net.tcp://localhost:" + puerto + "/KEdEvgadWCF");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
