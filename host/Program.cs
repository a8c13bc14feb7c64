/*
 * Starts the example host with a save file (and optionally the game root holding GameData/) and
 * runs one command per line from standard input.
 */
using System;
using System.IO;

namespace ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: ExampleHost SAVE.sfs [GAME_ROOT]"); return 2; }
            Host host = new Host(Path.GetFullPath(args.Length > 1 ? args[1] : "."));
            host.Load(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                string output = host.Run(line);
                if (output != null) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
