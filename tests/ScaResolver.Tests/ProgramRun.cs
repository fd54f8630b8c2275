using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ScaResolver.Tests
{
    /// <summary>
    /// Runs the built program as a user does: the apphost beside the tests, with its
    /// Configuration.ini, logs and reports folders.
    /// </summary>
    internal static class ProgramRun
    {
        public static string Executable => Path.Combine(AppContext.BaseDirectory, "ScaResolver");

        public static (int ExitCode, string Output) Run(string workingDirectory, params string[] args)
        {
            var startInfo = new ProcessStartInfo(Executable)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using var process = Process.Start(startInfo)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "scaresolver-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Scans the folder's project folder offline and gives its resolution results by manifest.
        /// </summary>
        public static Dictionary<string, JToken> Scan(string folder, string project, string name, params string[] flags)
        {
            var (exitCode, _) = Run(folder, new[] {"offline", "-s", project, "-n", name, "-r", "result.json"}.Concat(flags).ToArray());

            Assert.Equal(0, exitCode);
            return JObject.Parse(File.ReadAllText(Path.Combine(folder, "result.json")))["DependencyResolutionResults"]!.ToDictionary(r => (string) r["PackageManagerFile"]);
        }

        /// <summary>
        /// A result's status and message.
        /// </summary>
        public static (string, string) Status(JToken result) => ((string) result["DependencyResolverStatus"], (string) result["Message"]);

        /// <summary>
        /// Writes a file under the folder, making the folders on its path.
        /// </summary>
        public static void Write(string folder, string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), content);
        }
    }
}
