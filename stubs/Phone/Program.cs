// The stand-in phone's start command: `dotnet run --project stubs/Phone [-- --fresh]`. It starts
// the app, then reads one command a line from standard input and prints the screen after each.
using System;
using System.Linq;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var phone = new Phone(Console.Out, Console.ReadLine);
            if (args.Contains("--fresh"))
            {
                Phone.ClearStorage();
            }
            phone.Start();
            string line;
            while (!phone.Ended && (line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                phone.Execute(line);
            }
            return 0;
        }
    }
}
