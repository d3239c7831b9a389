// The host's start: `dotnet run --project stubs/Host [-- RUNFOLDER]`. Each line of standard input
// is typed into the game's console, then a frame runs; the end of input quits. Not the real game.
using System.IO;
using System.Linq;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] plugins = new[] { "FenriRo.dll", "ExampleMod.dll", "ConfigurationManager.dll" }
                .Select(f => Path.Combine(System.AppContext.BaseDirectory, f)).Where(File.Exists).ToArray();
            GameHost host = GameHost.Start(args.Length > 0 ? args[0] : "run", plugins);
            string line;
            while (!host.Quitting && (line = System.Console.In.ReadLine()) != null)
            {
                host.Type(line);
            }
            host.Quit();
            return 0;
        }
    }
}
