using System;
using System.Diagnostics;
using System.IO;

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
    }
}
