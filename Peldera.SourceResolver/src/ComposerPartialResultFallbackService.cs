/*
 * Resolves a PHP project's Composer dependencies by running a separate script in place of the
 * composer executable, and accepts an install that exits with an error as long as the vendor
 * directory holds at least one subdirectory. The constructor clones the given IComposerService and
 * points the clone at the script; DependencyType, IsInstalled and RemoveBomEncode are handed to
 * that clone, while installs and listings go through this class's own ExecuteComposerCommand.
 * ResolveDependencies strips the manifest, builds the tree and the full and production package
 * lists, each after its own install, and passes every top-level tree entry to the dependencies
 * provider.
 */
using Peldera.Common;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver;
/// <summary>
/// Wraps another IComposerService, but its ComposerPath setter and Clone both throw, so the script
/// path is fixed once the instance is built.
/// </summary>
public sealed class ComposerPartialResultFallbackService : IComposerService
{
    private readonly IScanArguments _scanArguments;
    private readonly IJsonFileParser _jsonFileParser;
    private readonly ICommandLineService _commandLineService;
    private readonly IComposerDependenciesProvider _composerDependenciesProvider;
    /// <summary>
    /// Clone of the injected service whose ComposerPath is set to the script; it supplies the
    /// dependency type, the installed check and BOM removal.
    /// </summary>
    private readonly IComposerService _composerService;
    /// <summary>
    /// Script path that prefixes every command this class runs; it is checked to exist in the
    /// constructor and again by IsInstalled.
    /// </summary>
    private readonly string _scriptPath;

    /// <summary>
    /// Installs skip package scripts, ignore platform requirements and run non-interactively; the
    /// NoDev form also leaves out require-dev packages and is used only for the production list.
    /// </summary>
    private const string ComposerCommandToInstallAll =
        "install --no-scripts --ignore-platform-reqs -n";

    private const string ComposerCommandToInstallNoDev =
        "install --no-dev --no-scripts --ignore-platform-reqs -n";

    /// <summary>
    /// Installs and updates the dependencies. 
    /// Notice that it will succeed even when some of the operations failed to be executed and also will list the installed packages.
    /// </summary>
    private const string ComposerCommandToUpdateAll =
        "update --no-scripts --ignore-platform-reqs -n";

    /// <summary>
    /// Installs and updates the dependencies. 
    /// Notice that it will succeed even when some of the operations failed to be executed and also will list the installed packages.
    /// </summary>
    private const string ComposerCommandToUpdateNoDev =
        "update --no-dev --no-scripts --ignore-platform-reqs -n";

    /// <summary>
    /// composer ls --tree
    /// </summary>
    private const string ComposerCommandToListDependenciesTree =
        "show --tree --format json";

    /// <summary>
    /// composer ls
    /// </summary>
    private const string ComposerCommandToListDependencies =
        "show --format json";

    /// <summary>
    /// Example of the error message: 
    ///
    /// = Composer failed to update the original lock file:
    /// 
    /// [RuntimeException]
    /// -   Package spomky-labs/cbor-php could not be scanned from mirror '...'. Punting.
    /// -   Package phpstan/phpdoc-parser could not be scanned from mirror '...'. Punting.
    /// -   Package phpstan/phpstan could not be scanned from mirror '...'. Punting.
    /// -   The update operation installed or updated packages but still needs their repository metadata to be refreshed.
    /// -   Running update with --no-scripts as well as with --with-all-dependencies (or using a partial update with foo/bar foo/baz) can cause conflicts with, for example the scripts defined in an installed package. Make sure to run a full composer.json update (with neither of these options), or run composer.lock with --no-scripts.
    /// </summary>
    private const string PrivateArtifactoryError =
        @"\[RuntimeException][^-]*--mirror ['""](.*?)['""] ['""]";

    /// <summary>
    /// Used as a Regex pattern against stderr, so its periods match any character; a match sends
    /// InstallDependencies to the update command instead of accepting or rejecting the install.
    /// </summary>
    private const string LockFileOutdatedError =
        "The lock file is not up to date with the latest changes in composer.json. You may be getting outdated dependencies.";

    public ComposerPartialResultFallbackService(
        IJsonFileParser jsonParser,
        ICommandLineService commandLineService,
        IScanArguments scanArguments,
        IComposerService composerService,
        string composerPath,
        IComposerDependenciesProvider composerDependenciesProvider)
    {
        _jsonFileParser = jsonParser;
        _commandLineService = commandLineService;
        _scanArguments = scanArguments;

        // A missing script fails construction rather than the first Composer command.
        if (!File.Exists(composerPath))
        {
            throw new FileNotFoundException("cx-composer-cli script not found");
        }

        _composerService = composerService.Clone();
        // _scriptPath must be assigned before the next statement reads ComposerPath, whose getter
        // returns it; otherwise the clone would get a null path.
        _scriptPath = composerPath;

        // using the nested composer script  in the instance
        _composerService.ComposerPath = ComposerPath;
        _composerDependenciesProvider = composerDependenciesProvider;
    }

    public DependencyType DependencyType => _composerService.DependencyType;

    /// <summary>
    /// For a ComposerService clone, the inner check runs `&lt;script&gt; --version` because its
    /// path was redirected; the extra File.Exists makes a deleted script count as not installed.
    /// </summary>
    public bool IsInstalled() => _composerService.IsInstalled() && File.Exists(_scriptPath)
        ;

    /// <summary>
    /// Points to shell script cx-composer-cli by default
    /// </summary>
    public string ComposerPath
    {
        get => _scriptPath;
        // The script path can only be set through the constructor.
        set => throw new NotSupportedException();
    }

    public IComposerService Clone()
    {
        // Cloning this wrapper is not supported and always throws.
        throw new NotSupportedException();
    }

    public void ResolveDependencies(
        IDependencyResolutionService dependencyResolutionService, string fullFilePath)
    {
        var fileDir = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
        var composerJsonPath = Path.Combine(fileDir, Composer.ManifestFileName);
        // composer.json is stripped of its BOM and surrounding whitespace before any Composer
        // command reads it.
        RemoveBomEncode(composerJsonPath);
        // Each Generate call runs its own install before listing, so three installs happen here:
        // two with dev packages, then one without.
        var dependenciesTree = GenerateDependencyTree(fileDir);

        var allInstalledDependenciesList = GenerateAllDependencyList(fileDir);
        var productionInstalledDependenciesList = GenerateProductionDependencyList(fileDir);

        // One dictionary is passed to every ResolveDependency call, so entries added while
        // handling one top-level dependency are visible to the later ones.
        var dictionary = new Dictionary<ResolvedDependencyId, ResolvedDependencyV2>();

        foreach (var dep in dependenciesTree.Dependencies)
        {
            _composerDependenciesProvider.ResolveDependency(
                dep,
                allInstalledDependenciesList,
                productionInstalledDependenciesList,
                dependencyResolutionService,
                dictionary);
        }
    }

    public ComposerTreeResult GenerateDependencyTree(string projectDirectory)
    {
        Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);
        // Install first, falling back to update on an outdated lock file, so the tree is read from
        // what actually got installed.
        InstallDependencies(
            dirPath: projectDirectory,
            commandToInstall: ComposerCommandToInstallAll,
            commandToUpdate: ComposerCommandToUpdateAll);

        // The install command is passed only to name it in the log message when the tree output is
        // empty.
        return GetDependenciesTree(projectDirectory, ComposerCommandToInstallAll);
    }

    public ComposerListResult GenerateAllDependencyList(string projectDirectory)
    {
        Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);
        InstallDependencies(
            dirPath: projectDirectory,
            commandToInstall: ComposerCommandToInstallAll,
            commandToUpdate: ComposerCommandToUpdateAll);
        return GetDependenciesList(projectDirectory, ComposerCommandToInstallAll);
    }

    public ComposerListResult GenerateProductionDependencyList(string projectDirectory)
    {
        Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);
        InstallDependencies(
            dirPath: projectDirectory,
            commandToInstall: ComposerCommandToInstallNoDev,
            commandToUpdate: ComposerCommandToUpdateNoDev);
        // Listing after the no-dev install gives the packages present without require-dev entries.
        return GetDependenciesList(projectDirectory, ComposerCommandToInstallNoDev);
    }

    public void RemoveBomEncode(string composerJsonPath)
    {
        _composerService.RemoveBomEncode(composerJsonPath);
    }

    private void InstallDependencies(string dirPath, string commandToInstall, string commandToUpdate)
    {
        // TryGetValue leaves the flags null when no extra Composer arguments were given.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.COMPOSER, out string additionalComposerFlags);
        // Null flags interpolate as an empty string, so "install … -n " loses its trailing space
        // through Trim.
        var cmd = $"{commandToInstall} {additionalComposerFlags}".Trim();
        var processOutput = ExecuteComposerCommand(dirPath, cmd, true);
        
        // A clean install needs no fallback.
        if (processOutput.ExitCode == 0)
        {
            return;
        }

        // when the lock file is outdated compared to the manifest file
        // we need to update the lock files before running the `ls --tree` command
        var outOfDateError = Regex.Match(processOutput.Error, LockFileOutdatedError);
        if (outOfDateError.Success)
        {
            // Extra flags are appended to the update command as well, so both runs use the same
            // options.
            var cmdToUpdate = $"{commandToUpdate} {additionalComposerFlags}";
            processOutput = ExecuteComposerCommand(dirPath, cmdToUpdate, true);
            // A failed update is still accepted when vendor has at least one package directory;
            // only a failure with an empty or missing vendor throws.
            if (processOutput.ExitCode != 0 && !IsAnyDependenciesInstalled(dirPath))
            {
                throw ParseInstallCommandError(processOutput, commandToUpdate);
            }
        }
        else if (!IsAnyDependenciesInstalled(dirPath))
        {
            // Any other install failure is likewise tolerated when some packages reached vendor.
            throw ParseInstallCommandError(processOutput, commandToUpdate);
        }
    }

    private ComposerTreeResult GetDependenciesTree(string dirPath, string commandUsed)
    {
        // Unlike the install step, a failing tree listing has no fallback and always throws.
        var processOutput = ExecuteComposerCommand(dirPath, ComposerCommandToListDependenciesTree, true);

        if (processOutput.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException(
                "Failed getting composer Tree",
                ResolvingModuleType.Composer,
                ComposerCommandToListDependenciesTree,
                processOutput.Error,
                processOutput.Output);
        }

        return ParseDependenciesTreeOutput(processOutput.Output, commandUsed);
    }

    private ComposerTreeResult ParseDependenciesTreeOutput(string output, string commandUsed)
    {
        // Empty or non-JSON output, as when nothing was installed, yields an empty dependency list
        // instead of a parse error.
        if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
        {
            return _jsonFileParser.ParseString<ComposerTreeResult>(output);
        }

        Logger.Info($"'{ComposerPath} {commandUsed}' command did not install any dependencies.");
        return new ComposerTreeResult()
        {
            Dependencies = new List<ComposerDependency>(),
        };
    }

    private ComposerListResult GetDependenciesList(string dirPath, string commandUsed)
    {
        // A failing listing throws with the show command, its stderr and its stdout.
        var processOutput = ExecuteComposerCommand(dirPath, ComposerCommandToListDependencies, true);
        if (processOutput.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException(
                "Failed getting composer list",
                ResolvingModuleType.Composer,
                ComposerCommandToListDependencies,
                processOutput.Error,
                processOutput.Output);
        }

        return ParseDependenciesListOutput(processOutput.Output, commandUsed);
    }

    private ComposerListResult ParseDependenciesListOutput(string output, string commandUsed)
    {
        // Same empty-output rule as the tree: anything that is not a JSON object becomes an empty
        // list.
        if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
        {
            return _jsonFileParser.ParseString<ComposerListResult>(output);
        }
        
        Logger.Info($"'{ComposerPath} {commandUsed}' command did not install any dependencies.");

        return new ComposerListResult() { Dependencies = new List<ComposerDependency>(), };
    }

    private static bool IsAnyDependenciesInstalled(string dirPath)
    {
        var vendorDir = Path.Combine(dirPath, "vendor");
        // Only subdirectories count; a vendor folder holding just files is treated as nothing
        // installed.
        return Directory.Exists(vendorDir) && Directory.GetDirectories(vendorDir).Any();
    }
    
    /// <summary>
    /// Executes the composer cmd
    /// </summary>
    private ProcessOutput ExecuteComposerCommand(string workingDirectory, string args, bool retrieveOutput = false)
    {
        Logger.Info($"Executing `{ComposerPath} {args}` in workingDirectory={workingDirectory}");
        // The fourth argument is null here, where ComposerService passes its proxy entries when
        // any are configured.
        return _commandLineService.ExecuteCommand(workingDirectory, $"{ComposerPath} {args}", retrieveOutput, null);
    }

    private static Exception ParseInstallCommandError(ProcessOutput processOutput, string command)
    {
        // The match is tried only on stderr; stdout is carried into the exception but not
        // searched.
        var privateArtifactoryMatch = Regex.Match(processOutput.Error, PrivateArtifactoryError);

        if (!privateArtifactoryMatch.Success)
        {
            // Without a mirror match the failure is reported as a generic install failure.
            return new InstallDependenciesFailureException(
                "Failed to install Composer dependencies",
                ResolvingModuleType.Composer,
                command,
                processOutput.Error,
                processOutput.Output);
        }

        // Regex.Match returns only the first match, so group 1 holds one capture and the message
        // names one address.
        var subMessage = privateArtifactoryMatch.Groups[1].Captures.Select(x => $"Can't access address: {x.Value}");
        // The exception is returned, not thrown, so InstallDependencies throws it itself.
        return new PrivateArtifactoryInaccessibleException(
            $"Failed to install Composer dependencies {Environment.NewLine}{string.Join(Environment.NewLine, subMessage)}",
            ResolvingModuleType.Composer,
            command,
            processOutput.Error,
            processOutput.Output);
    }

    private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

    public delegate ComposerPartialResultFallbackService Factory(string composerPath);
}
