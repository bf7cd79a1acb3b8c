// Stand-in for the service's API server (not the real server): the console program.
// dotnet run --project stubs/ApiServer -- --port N [--data FILE]
using System;
using System.IO;
using System.Threading;

namespace ApiServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string dataFile = Path.Combine(AppContext.BaseDirectory, "sample-data.json");
            for (int i = 0; i < args.Length; i++)
            {
                if ("--port" == args[i] && i + 1 < args.Length && Int32.TryParse(args[i + 1], out port))
                {
                    i++;
                }
                else if ("--data" == args[i] && i + 1 < args.Length)
                {
                    dataFile = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: ApiServer --port N [--data FILE]   (port 0 or none: a free port)");
                    return 2;
                }
            }

            using (Server server = new Server(dataFile, Console.Out))
            {
                server.Start(port);
                Console.WriteLine("listening on " + server.ApiUrl);

                // Runs until Ctrl+C or SIGTERM; standard input is not read, so CI may start it without one.
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
