using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ScaResolver.Tests
{
    /// <summary>
    /// The cloud service stand-in, started beside the tests on a free port of 127.0.0.1 with its
    /// shipped data files and the given token lifetime.
    /// </summary>
    public sealed class CloudService : IDisposable
    {
        private readonly Process _process;

        public string Url { get; }

        public CloudService() : this(3600)
        {
        }

        internal CloudService(int tokenLifetimeSeconds, int scanDurationSeconds = 1)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint) listener.LocalEndpoint).Port}";
            listener.Stop();

            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud-data.json")));
            data["tokenLifetimeSeconds"] = tokenLifetimeSeconds;
            data["scanDurationSeconds"] = scanDurationSeconds;
            var dataFile = Path.Combine(ProgramRun.NewFolder(), "cloud-data.json");
            File.WriteAllText(dataFile, data.ToString());

            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CloudService"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in new[] {"--urls", Url, "--data", dataFile})
            {
                startInfo.ArgumentList.Add(arg);
            }
            _process = Process.Start(startInfo)!;
            _process.OutputDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            for (var attempt = 0; Get("/stand-in/scans") == null; attempt++)
            {
                if (attempt == 100)
                {
                    throw new InvalidOperationException("The cloud service stand-in did not start");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// One of the stand-in's own endpoints for tests, or null while it does not answer.
        /// </summary>
        public JToken Get(string path)
        {
            try
            {
                using var client = new HttpClient();
                return JToken.Parse(client.GetStringAsync(Url + path).Result);
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        /// <summary>
        /// A configuration file for the program that points the report links at the stand-in.
        /// </summary>
        public string WriteConfiguration(string folder, string extraLines = "")
        {
            var path = Path.Combine(folder, "cloud.ini");
            File.WriteAllText(path, $"ScaAppUrl={Url}\nScanReportWaitForFinishDelayInSeconds=1\n{extraLines}");
            return path;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
