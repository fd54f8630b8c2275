using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Infra;
using OperatingSystem = Peldera.CommandLineExecution.Utilities.OperatingSystem;

namespace Peldera.CommandLineExecution.Implementations
{
    /// <summary>
    /// Runs commands on this machine through the shell, after the interceptor has adapted the
    /// process. Both streams are always redirected and read at the same time, and standard input
    /// is closed at once, so a command never waits on a full pipe or on a prompt.
    /// </summary>
    public sealed class LocalCommandLineService : ICommandLineService
    {
        private const string UnixShell = "/bin/bash";
        private const int StartFailureExitCode = -1;

        private readonly ILogger _logger;
        private readonly ICommandExecutionInterceptor _commandExecutionInterceptor;
        private readonly IFileSystemUtility _fileSystemUtility;

        /// <summary>
        /// Runs commands as the current user, in the current environment.
        /// </summary>
        public LocalCommandLineService(ILogger logger)
            : this(logger, CurrentProcessContext.Instance, CurrentProcessContext.Instance)
        {
        }

        public LocalCommandLineService(ILogger logger, ICommandExecutionInterceptor commandExecutionInterceptor,
            IFileSystemUtility fileSystemUtility)
        {
            Ensure.NotNull(nameof(logger), logger);
            Ensure.NotNull(nameof(commandExecutionInterceptor), commandExecutionInterceptor);
            Ensure.NotNull(nameof(fileSystemUtility), fileSystemUtility);

            _logger = logger;
            _commandExecutionInterceptor = commandExecutionInterceptor;
            _fileSystemUtility = fileSystemUtility;
        }

        public ProcessOutput ExecuteCommand(string workingDirectory, string command, bool retrieveOutput = true,
            IDictionary<string, string> environmentVariables = null)
        {
            return ExecuteCommand(workingDirectory, command, new ProcessCapture(retrieveOutput, true), environmentVariables);
        }

        public ProcessOutput ExecuteCommand(string workingDirectory, string command, ProcessCapture capture,
            IDictionary<string, string> environmentVariables = null)
        {
            Ensure.NotNull(nameof(workingDirectory), workingDirectory);
            Ensure.NotNull(nameof(command), command);
            Ensure.NotNull(nameof(capture), capture);

            var processInfo = _commandExecutionInterceptor.AdaptExecutionParams(
                GetShell(), GetShellArguments(command), environmentVariables);

            _logger.LogDebug($"Executing command '{command}' in '{workingDirectory}' through '{processInfo.ProcessName}'");

            var startInfo = new ProcessStartInfo
            {
                FileName = processInfo.ProcessName,
                Arguments = processInfo.Arguments ?? string.Empty,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            ApplyEnvironment(startInfo, processInfo.EnvironmentVariables, environmentVariables);

            using var process = new Process { StartInfo = startInfo };
            try
            {
                process.Start();
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is PlatformNotSupportedException)
            {
                _logger.LogError(e, $"Command '{command}' could not be started in '{workingDirectory}'");
                return new ProcessOutput(string.Empty, $"Could not start '{processInfo.ProcessName}': {e.Message}",
                    StartFailureExitCode);
            }

            CloseStandardInput(process);
            var outputTask = ReadStreamAsync(process.StandardOutput, capture.CaptureOutput);
            var errorTask = ReadStreamAsync(process.StandardError, capture.CaptureError);
            process.WaitForExit();
            Task.WaitAll(outputTask, errorTask);

            _logger.LogDebug($"Command '{command}' exited with code {process.ExitCode}");

            return new ProcessOutput(outputTask.Result, errorTask.Result, process.ExitCode);
        }

        public ProcessOutput ExecuteCommandAndReadOutputFile(string workingDirectory, string command)
        {
            Ensure.NotNull(nameof(command), command);

            var outputFilePath = _fileSystemUtility.GetTempFilePath();
            try
            {
                var processOutput = ExecuteCommand(workingDirectory, RedirectOutputToFile(command, outputFilePath),
                    new ProcessCapture(false, true));
                var fileContent = File.Exists(outputFilePath) ? File.ReadAllText(outputFilePath) : string.Empty;

                return new ProcessOutput(fileContent, processOutput.Error, processOutput.ExitCode);
            }
            finally
            {
                DeleteFile(outputFilePath);
            }
        }

        public bool IsCommandSuccessfullyExecuted(string command)
        {
            return IsCommandSuccessfullyExecuted(Path.GetTempPath(), command);
        }

        public bool IsCommandSuccessfullyExecuted(string workingDirectory, string command)
        {
            return ExecuteCommand(workingDirectory, command, new ProcessCapture(false, false)).ExitCode == 0;
        }

        private static string GetShell()
        {
            if (OperatingSystem.IsWindows())
            {
                return Environment.ExpandEnvironmentVariables("%ComSpec%");
            }

            return File.Exists(UnixShell) ? UnixShell : "bash";
        }

        /// <summary>
        /// cmd reads the rest of its line itself, so the command goes unchanged; bash gets it as
        /// one argument, quoted so that the argument parsing of Process gives it back unchanged.
        /// </summary>
        private static string GetShellArguments(string command)
        {
            return OperatingSystem.IsWindows()
                ? $"/c \"{command}\""
                : "-c " + QuoteProcessArgument(command);
        }

        /// <summary>
        /// Quotes one argument by the rules Process uses to split an argument string: backslashes
        /// count only before a double quote, where they and the quote are escaped.
        /// </summary>
        private static string QuoteProcessArgument(string argument)
        {
            var builder = new StringBuilder(argument.Length + 2);
            builder.Append('"');
            for (var i = 0; i < argument.Length; i++)
            {
                var backslashes = 0;
                while (i < argument.Length && argument[i] == '\\')
                {
                    backslashes++;
                    i++;
                }

                if (i == argument.Length)
                {
                    builder.Append('\\', backslashes * 2);
                    break;
                }

                if (argument[i] == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(argument[i]);
            }

            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// On Unix the whole command is grouped, so the output of every part of a list such as
        /// "a &amp;&amp; b" reaches the file; the line break ends a trailing comment.
        /// </summary>
        private static string RedirectOutputToFile(string command, string outputFilePath)
        {
            return OperatingSystem.IsWindows()
                ? $"{command} >> \"{outputFilePath}\""
                : $"{{ {command}\n}} >> '{outputFilePath.Replace("'", "'\\''")}'";
        }

        /// <summary>
        /// An adapted environment replaces the current one; otherwise the requested variables are
        /// laid over it. A null value removes the variable.
        /// </summary>
        private static void ApplyEnvironment(ProcessStartInfo startInfo, IDictionary<string, string> adaptedVariables,
            IDictionary<string, string> requestedVariables)
        {
            var variables = adaptedVariables ?? requestedVariables;
            if (adaptedVariables != null)
            {
                startInfo.Environment.Clear();
            }

            if (variables == null)
            {
                return;
            }

            foreach (var (key, value) in variables)
            {
                if (value == null)
                {
                    startInfo.Environment.Remove(key);
                }
                else
                {
                    startInfo.Environment[key] = value;
                }
            }
        }

        private static void CloseStandardInput(Process process)
        {
            try
            {
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The process has already gone; nothing was written, so nothing is lost.
            }
        }

        private static async Task<string> ReadStreamAsync(StreamReader reader, bool capture)
        {
            if (!capture)
            {
                await reader.BaseStream.CopyToAsync(Stream.Null).ConfigureAwait(false);
                return string.Empty;
            }

            var content = await reader.ReadToEndAsync().ConfigureAwait(false);
            return content.TrimEnd('\r', '\n');
        }

        private void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _logger.LogWarning(e, $"Could not delete the temporary output file '{path}'");
            }
        }

        /// <summary>
        /// Runs commands unchanged and keeps temporary files in the system temporary directory.
        /// </summary>
        private sealed class CurrentProcessContext : ICommandExecutionInterceptor, IFileSystemUtility
        {
            public static readonly CurrentProcessContext Instance = new CurrentProcessContext();

            public AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs,
                IDictionary<string, string> environmentVariables)
            {
                return new AdaptedProcessInfo(processName, processArgs);
            }

            public string GetTempFilePath()
            {
                return Path.GetTempFileName();
            }
        }
    }
}
