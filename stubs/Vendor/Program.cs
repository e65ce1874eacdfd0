// Command line of the vendor stand-ins:
//   Vendor serve <folder> <port>
//   Vendor publish <from folder> <to folder> <name> <exe> <version> [extension description progid defaultIcon]
namespace Vendor
{
    using System;
    using System.Linq;
    using System.Threading;

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "serve")
            {
                using var server = new Server(args[1], int.Parse(args[2]));
                Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + server.Port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            if ((args.Length == 6 || args.Length == 10) && args[0] == "publish")
            {
                Publisher.Publish(args[1], args[2], args[3], args[4], args[5], args.Skip(6).ToArray());
                return 0;
            }
            Console.Error.WriteLine("Vendor serve <folder> <port> | Vendor publish <from> <to> <name> <exe> <version> [extension description progid defaultIcon]");
            return 2;
        }
    }
}
