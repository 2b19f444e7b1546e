// The start of the project: runs one plug-in on one input file, as the host would.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <plug-in class> <input.json>");
                return 2;
            }
            return Runner.Run(args[0], File.ReadAllText(args[1]), Console.Out);
        }
    }
}
