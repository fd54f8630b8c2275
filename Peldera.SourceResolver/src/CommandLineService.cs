/*
 * Runs external programs and shell commands and returns their standard output, standard error and
 * exit code as a ProcessOutput. ExecuteCommand wraps a command line for the platform shell and
 * hands it to ExecuteProcess, which starts the process, optionally captures both streams and
 * blocks until exit. ExecuteCommandAndReadOutputFile instead has the shell append stdout to a
 * temporary file and reads it back. The IsCommandSuccessfullyExecuted overloads build on that to
 * reduce a command to a success flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver
{
    public static class CommandLineService
    {
        /// <summary>
        /// Expanded once when the type initializes; if the variable is unset, the text stays
        /// unexpanded.
        /// </summary>
        private static readonly string WindowsFileName = Environment.ExpandEnvironmentVariables("%ComSpec%");
        private const string LinuxFileName = "/bin/bash";

        private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        public static ProcessOutput ExecuteCommand(string workingDirectory, string args, bool retrieveOutput = false)
        {
            // Every non-Windows platform, macOS included, goes through bash; for example, args mvn
            // --version becomes /bin/bash -c "mvn --version".
            return ExecuteProcess(workingDirectory,
                OperatingSystem.IsWindows() ? WindowsFileName : LinuxFileName,
                OperatingSystem.IsWindows() ? $"/c \"{args}\"" : $"-c \"{args}\"", 
                retrieveOutput);
        }

        public static ProcessOutput ExecuteProcess(string workingDirectory, string processName, string args, bool retrieveOutput = false)
        {
            Ensure.NotNull(nameof(workingDirectory), workingDirectory);
            Ensure.NotNull(nameof(args), args);
            Ensure.NotNull(nameof(processName), processName);

            Logger.Debug($"Executing process: '{processName} {args}'", new {workingDirectory, processName, args, retrieveOutput});
            var process = Process.Start(new ProcessStartInfo
            {
                WorkingDirectory = workingDirectory,
                FileName = processName,
                Arguments = args,
                RedirectStandardError = retrieveOutput,
                RedirectStandardOutput = retrieveOutput,
                CreateNoWindow = true,
                UseShellExecute = false
            });

            if (process == null)
            {
                Logger.Error($"Process '{processName}' with args : '{args}' could not start", null, new { workingDirectory, args, retrieveOutput, ExitCode = -1 });
                // A process that did not start reports exit code -1 with null output and error
                // instead of throwing.
                return new ProcessOutput(null, null, -1);
            }

            var stdErr = string.Empty;
            var stdOut = string.Empty;
            if (retrieveOutput)
            {
                // Each line is appended with a newline. The last event at end of stream carries
                // null Data and adds an empty line, which the TrimEnd below removes, so lines a
                // and b yield "a", newline, "b".
                process.ErrorDataReceived += (sender, error) => { stdErr += error.Data + Environment.NewLine; };
                process.OutputDataReceived += (sender, output) => { stdOut += output.Data + Environment.NewLine; };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // The parameterless WaitForExit also waits for the asynchronous readers to finish, so
            // both strings are complete afterwards; without redirection they stay empty.
            process.WaitForExit();
            Logger.Debug($"Process '{processName}' with args : '{args}' done", new { workingDirectory, processName, args, retrieveOutput, ExitCode = process.ExitCode });

            return new ProcessOutput(stdOut.TrimEnd('\r', '\n'), stdErr.TrimEnd('\r', '\n'), process.ExitCode);
        }

        public static ProcessOutput ExecuteCommandAndReadOutputFile(string workingDirectory, string args)
        {
            var outputFilePath = Path.GetTempFileName();
            try
            {
                // Nothing is captured in-process, so Error is empty, and on a non-zero exit Output
                // is empty too.
                var processOutput = ExecuteCommand(workingDirectory, $"{args} >> \"{outputFilePath}\"");

                if(processOutput.ExitCode != 0)
                    return processOutput;

                return new ProcessOutput(File.ReadAllText(outputFilePath), processOutput.Error, processOutput.ExitCode);
            }
            finally
            {
                // Removes the temporary file on success, on failure and on exception.
                File.Delete(outputFilePath);
            }
        }

        public static bool IsCommandSuccessfullyExecuted(string workingDirectory, string args)
        {
            var processOutput = ExecuteCommandAndReadOutputFile(workingDirectory, args);
            return processOutput.ExitCode == 0;
        }

        public static bool IsCommandSuccessfullyExecuted(string args)
        {
            // Uses the system temp directory as the working directory.
            return IsCommandSuccessfullyExecuted(Path.GetTempPath(), args);
        }
    }
}
