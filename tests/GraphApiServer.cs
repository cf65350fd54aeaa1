using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ALVALIX.Tests
{
    /// <summary>
    /// The graph API stand-in, started once for the whole run on a free loopback port; every line
    /// it writes is kept with the time it arrived.
    /// </summary>
    public static class GraphApiServer
    {
        public const string Token = "test-token";
        public static readonly string Url;
        private static readonly List<(DateTime At, string Text)> Output = new List<(DateTime At, string Text)>();

        static GraphApiServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            var server = Process.Start(new ProcessStartInfo("dotnet", $"GraphApi.dll --urls {Url} --token {Token}")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // A local, since the reader thread may not touch a static field while this constructor runs.
            var output = Output;
            server.OutputDataReceived += (_, line) =>
            {
                if (line.Data != null)
                    lock (output) output.Add((DateTime.UtcNow, line.Data));
            };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
            if (WaitFor("Now listening on", 0, 30) == null)
                throw new InvalidOperationException("The graph API stand-in did not start.");
        }

        public static int LineCount
        {
            get { lock (Output) return Output.Count; }
        }

        /// <summary>The lines from index <paramref name="from"/> on that contain the text.</summary>
        public static List<(DateTime At, string Text)> Lines(string text, int from)
        {
            lock (Output) return Output.Skip(from).Where(line => line.Text.Contains(text)).ToList();
        }

        public static string WaitFor(string text, int from, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                var found = Lines(text, from);
                if (found.Count > 0)
                    return found[0].Text;
                Thread.Sleep(20);
            }
            return null;
        }
    }
}
