using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ScaResolver.Tests
{
    /// <summary>
    /// A stand-in server built beside the tests, started on a free port of 127.0.0.1 with its
    /// shipped data file, if it has one, changed as the test asks.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        private readonly Process _process;

        public string Url { get; }

        protected StandIn(string program, string dataFileName, Action<JObject> changeData)
        {
            Url = FreeUrl();

            var args = new List<string> {"--urls", Url};
            if (dataFileName != null)
            {
                var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, dataFileName)),
                    new JsonLoadSettings {CommentHandling = CommentHandling.Ignore});
                changeData(data);
                var dataFile = Path.Combine(ProgramRun.NewFolder(), dataFileName);
                File.WriteAllText(dataFile, data.ToString());
                args.AddRange(new[] {"--data", dataFile});
            }

            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program)) {RedirectStandardOutput = true};
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            _process = Process.Start(startInfo)!;
            _process.BeginOutputReadLine();

            for (var attempt = 0; !Answers(); attempt++)
            {
                if (attempt == 100)
                {
                    throw new InvalidOperationException($"The {program} stand-in did not start");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// An address of 127.0.0.1 on a port that is free now.
        /// </summary>
        public static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint) listener.LocalEndpoint).Port}";
            listener.Stop();
            return url;
        }

        /// <summary>
        /// A JSON endpoint of the stand-in.
        /// </summary>
        public JToken Get(string path) => JToken.Parse(GetText(path));

        public string GetText(string path)
        {
            using var client = new HttpClient();
            return client.GetStringAsync(Url + path).Result;
        }

        private bool Answers()
        {
            try
            {
                using var client = new HttpClient();
                return client.GetAsync(Url).Result != null;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>
    /// The cloud service stand-in with the given token lifetime.
    /// </summary>
    public sealed class CloudService : StandIn
    {
        public CloudService() : this(3600)
        {
        }

        internal CloudService(int tokenLifetimeSeconds, int scanDurationSeconds = 1)
            : base("CloudService", "cloud-data.json", data =>
            {
                data["tokenLifetimeSeconds"] = tokenLifetimeSeconds;
                data["scanDurationSeconds"] = scanDurationSeconds;
            })
        {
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
    }

    /// <summary>
    /// The GitHub API stand-in with its shipped sample repositories.
    /// </summary>
    public sealed class GitHubApi : StandIn
    {
        public GitHubApi() : base("GitHubApi", "github-data.json", _ => { })
        {
        }
    }

    /// <summary>
    /// The SAST server stand-in with its shipped projects and scans; the results of the flaky
    /// project's scan fail twice before they are served.
    /// </summary>
    public sealed class SastServer : StandIn
    {
        public SastServer() : base("SastServer", "sast-data.json",
            data => data["scans"]!.First(scan => (int) scan["id"] == 4001)["failFirst"] = 2)
        {
        }
    }

    /// <summary>
    /// The Docker registry stand-in with the images kept beside it (debian:12, alpine:3.19).
    /// </summary>
    public sealed class DockerRegistry : StandIn
    {
        public DockerRegistry() : base("DockerRegistry", null, null)
        {
        }
    }
}
