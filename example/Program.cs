using System;
using System.IO;

namespace Example
{
    // The start: plays MelonLoader's and the game's part for the mod, reading one command a line from
    // standard input (see README.md).
    public static class Program
    {
        public static int Main(string[] args)
        {
            string userData = Path.GetFullPath(args.Length > 0 ? args[0] : "example/user-data");
            var host = new GameHost(userData);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (!host.Execute(line)) return 0;
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine("? " + e.Message);
                }
            }
            host.Quit();
            return 0;
        }
    }
}
