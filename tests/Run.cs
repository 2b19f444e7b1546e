using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs a plug-in through the runner's host code, as `dotnet run --project example` does.</summary>
    public static class Run
    {
        public static string PlugIn(string plugIn, string json)
        {
            StringWriter output = new StringWriter();
            Example.Runner.Run(plugIn, json, output);
            return output.ToString();
        }
    }
}
