using System;
using System.IO;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Npm service that runs the partial-results npm script instead of plain npm, by delegating to
    /// a private clone of the wrapped service; a lock file is always generated for partial results.
    /// </summary>
    public sealed class NpmPartialResultFallbackService : INpmService
    {
        private readonly INpmService _npmService;
        private readonly string _scriptPath;

        public NpmPartialResultFallbackService(INpmService npmService, string scriptPath)
        {
            // Fails at construction so a missing script surfaces before any scan starts.
            if (!File.Exists(scriptPath))
            {
                throw new FileNotFoundException("npm partial results script not found", scriptPath);
            }

            // Cloning keeps the path change from leaking into the injected service.
            _npmService = npmService.Clone();
            _npmService.NpmPath = scriptPath;
            _scriptPath = scriptPath;
        }

        public DependencyType DependencyType => _npmService.DependencyType;

        public bool IsInstalled() => _npmService.IsInstalled() && File.Exists(_scriptPath);

        public string NpmPath
        {
            set => throw new NotSupportedException();
        }

        public string NpmInstallDependenciesCommandFormat
        {
            set => _npmService.NpmInstallDependenciesCommandFormat = value;
        }

        public string NpmCommandToCreatePackageLockFileFormat
        {
            set => _npmService.NpmCommandToCreatePackageLockFileFormat = value;
        }

        public bool GetPackageLockConfigValue(string dirPath) => _npmService.GetPackageLockConfigValue(dirPath);

        public void GeneratePackageLockFile(string dirPath, bool shouldResolvePartialResults, string configFilePath = null) =>
            _npmService.GeneratePackageLockFile(dirPath, true, configFilePath);

        public NpmListResult GenerateDependencyTree(string dirPath) => _npmService.GenerateDependencyTree(dirPath);

        public INpmService Clone() => throw new NotSupportedException();

        public void RunInstallCommand(string dirPath, string configFilePath = null) =>
            _npmService.RunInstallCommand(dirPath, configFilePath);

        public delegate NpmPartialResultFallbackService Factory(string scriptPath);
    }
}
