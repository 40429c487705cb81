// Starts the stand-in server of AnalyticsServer.cs on the given prefix, by default http://localhost:8085/.
using System;
using System.IO;
using System.Threading;

namespace FlexAnalytics.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:8085/";
            var server = new AnalyticsServer(prefix, Path.Combine(AppContext.BaseDirectory, "data"));
            server.Start();
            Console.WriteLine("Analytics stand-in serving on " + prefix + " (stop with Ctrl+C)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
