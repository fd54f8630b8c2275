/*
 * Bundles the inputs for running one dependency command: working directory, command text, output
 * capture flags, environment variables, output file and manifest path. Each instance is tagged
 * with its own random Guid.
 */
using System.Collections.Generic;
using System;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Holds the command line arguments for dependency commands that are internal to the agent.
    /// </summary>
    public sealed class DependencyCommandArguments<TMarker> : IManifestFileResolveParams
    {
        public Guid Id { get; }

        public DependencyCommandArguments(string workingDirectory, string command, string outputFilePath, string manifestFileRelativePath)
        {
            // A new Guid on every construction, so two instances built from identical arguments
            // still have different Ids.
            Id = Guid.NewGuid();
            WorkingDirectory = workingDirectory;
            Command = command;
            OutputFilePath = outputFilePath;
            ManifestFileRelativePath = manifestFileRelativePath;
        }

        public string WorkingDirectory { get; }

        public string Command { get; }

        /// <summary>
        /// Write-only switch: assigning it sets CaptureError and CaptureOutput to the same value,
        /// and there is no getter, so read those two flags instead.
        /// </summary>
        public bool RetrieveAllOutput { set => CaptureError = CaptureOutput = value; }

        public bool CaptureError { get; set; }

        public bool CaptureOutput { get; set; }

        /// <summary>
        /// The constructor never assigns this, so it stays null until a caller sets it.
        /// </summary>
        public IDictionary<string, string> EnvironmentVariables { get; set; }

        public string OutputFilePath { get; }

        public string ManifestFileRelativePath { get; }

        /// <summary>
        /// Allows tuple-style deconstruction into seven values in this order; Id is left out, and
        /// the last two come from OutputFilePath and ManifestFileRelativePath.
        /// </summary>
        public void Deconstruct(
            out string workingDirectory,
            out string command,
            out bool captureOutput,
            out bool captureError,
            out IDictionary<string, string> environmentVariables,
            out string outputFileName,
            out string manifestFile)
        {
            workingDirectory = WorkingDirectory;
            command = Command;
            captureOutput = CaptureOutput;
            captureError = CaptureError;
            environmentVariables = EnvironmentVariables;
            outputFileName = OutputFilePath;
            manifestFile = ManifestFileRelativePath;
        }
    }
}
