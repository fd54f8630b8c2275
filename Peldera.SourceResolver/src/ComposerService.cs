/*
 * Resolves a PHP project's Composer dependencies by running composer install, with or without dev
 * packages, and then `show --format json` or `show --tree --format json`, parsing their JSON into
 * tree and list results. Any failing install or show throws, while empty or non-JSON show output
 * yields an empty result. Extra Composer flags from the scan arguments are appended to installs,
 * and every command gets http_proxy/https_proxy entries from the proxy builder when proxies are
 * configured. ResolveDependencies strips the manifest, builds the tree and both package lists, and
 * passes each top-level tree entry to the dependencies provider.
 */
using Peldera.Common;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Infra;

namespace Peldera.SourceResolver;

public sealed class ComposerService : IComposerService
{
    private readonly IScanArguments _scanArguments;
    private readonly IJsonFileParser _jsonFileParser;
    private readonly ICommandLineService _commandLineService;
    private readonly IComposerDependenciesProvider _composerDependenciesProvider;
    /// <summary>
    /// Turns the scan's proxy settings into the entries passed to each Composer command.
    /// </summary>
    private readonly IComposerProxyBuilder _proxyBuilder;

    private const string ComposerCommandToInstallAll =
        "install --no-scripts --ignore-platform-reqs -n";

    private const string ComposerCommandToInstallNoDev =
        "install --no-dev --no-scripts --ignore-platform-reqs -n";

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

    public ComposerService(
        IJsonFileParser jsonParser,
        ICommandLineService commandLineService,
        IScanArguments scanArguments,
        IComposerDependenciesProvider composerDependenciesProvider,
        IComposerProxyBuilder proxyBuilder)
    {
        // Defaults to the bare command name; the public setter lets a caller, such as the fallback
        // wrapper's clone, point it at a script.
        ComposerPath = "composer";
        _jsonFileParser = jsonParser;
        _scanArguments = scanArguments;
        _commandLineService = commandLineService;
        _composerDependenciesProvider = composerDependenciesProvider;
        _proxyBuilder = proxyBuilder;
    }

    public DependencyType DependencyType => DependencyType.COMPOSER;

    /// <summary>
    /// Only the exit status of `&lt;path&gt; --version` is checked, so this also tests whatever
    /// ComposerPath currently points at.
    /// </summary>
    public bool IsInstalled() => _commandLineService.IsCommandSuccessfullyExecuted($"{ComposerPath} --version");

    /// <summary>
    /// Points to composer by default
    /// </summary>
    public string ComposerPath { get; set; }

    /// <summary>
    /// The copy shares the same collaborators but has its own ComposerPath, so changing the clone's
    /// path leaves this instance untouched.
    /// </summary>
    public IComposerService Clone() => new ComposerService(
        _jsonFileParser,
        _commandLineService,
        _scanArguments,
        _composerDependenciesProvider,
        _proxyBuilder
    ) { ComposerPath = ComposerPath };

    public void ResolveDependencies(
        IDependencyResolutionService dependencyResolutionService, string fullFilePath)
    {
        var fileDir = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
        var composerJsonPath = Path.Combine(fileDir, Composer.ManifestFileName);
        // The manifest is cleaned before any Composer command parses it.
        RemoveBomEncode(composerJsonPath);
        // Each Generate call installs before listing, so the project is installed three times, the
        // last time without dev packages.
        var dependenciesTree = GenerateDependencyTree(fileDir);

        var allInstalledDependenciesList = GenerateAllDependencyList(fileDir);
        var productionInstalledDependenciesList = GenerateProductionDependencyList(fileDir);

        // Shared across all ResolveDependency calls so entries from earlier top-level dependencies
        // stay visible to later ones.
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
        // The install command is passed on only to name it in the log if the tree comes back
        // empty.
        InstallDependencies(projectDirectory, ComposerCommandToInstallAll);

        return GetDependenciesTree(projectDirectory, ComposerCommandToInstallAll);
    }

    public ComposerListResult GenerateAllDependencyList(string projectDirectory)
    {
        Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);
        InstallDependencies(projectDirectory, ComposerCommandToInstallAll);
        return GetDependenciesList(projectDirectory, ComposerCommandToInstallAll);
    }

    public ComposerListResult GenerateProductionDependencyList(string projectDirectory)
    {
        Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);
        InstallDependencies(projectDirectory, ComposerCommandToInstallNoDev);
        // Listing right after the no-dev install gives the package set without require-dev
        // entries.
        return GetDependenciesList(projectDirectory, ComposerCommandToInstallNoDev);
    }

    public void RemoveBomEncode(string composerJsonPath)
    {
        // ReadAllText drops a leading U+FEFF mark from the text it returns, so the mark is looked
        // for in the bytes; Trim removes whitespace. The file is rewritten only when something was
        // stripped, leaving its timestamp alone otherwise.
        var fileContent = File.ReadAllText(composerJsonPath);
        var trimmedContent = fileContent.Trim();
        if (fileContent != trimmedContent || File.ReadAllBytes(composerJsonPath).AsSpan().StartsWith(Encoding.UTF8.Preamble))
        {
            // WriteAllText without an encoding writes UTF-8 with no preamble, so the rewritten
            // file has neither a BOM nor surrounding whitespace.
            File.WriteAllText(composerJsonPath, trimmedContent);
        }
    }

    private void InstallDependencies(string dirPath, string commandToInstall)
    {
        // Missing extra flags leave the value null, which interpolates as empty and leaves a
        // trailing space for Trim to remove.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.COMPOSER, out string additionalComposerFlags);
        var cmd = $"{commandToInstall} {additionalComposerFlags}".Trim();
        var processOutput = ExecuteComposerCommand(dirPath, cmd, true);
        // Any nonzero exit aborts here; there is no update or vendor-directory fallback in this
        // class.
        if (processOutput.ExitCode != 0)
        {
            // The full command, extra flags included, is recorded in the exception.
            throw ParseInstallCommandError(processOutput, cmd);
        }
    }

    private ComposerTreeResult GetDependenciesTree(string dirPath, string commandUsed)
    {
        // A failing tree listing throws with the show command rather than the install command.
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
        // Empty or non-JSON output becomes an empty dependency list instead of a parse error.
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
        // Same rule as the tree: output that is not a JSON object yields an empty list.
        if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
        {
            return _jsonFileParser.ParseString<ComposerListResult>(output);
        }

        Logger.Info($"'{ComposerPath} {commandUsed}' command did not install any dependencies.");

        return new ComposerListResult() { Dependencies = new List<ComposerDependency>(), };
    }

    /// <summary>
    /// Executes the composer cmd
    /// </summary>
    private ProcessOutput ExecuteComposerCommand(string workingDirectory, string args, bool retrieveOutput = false)
    {
        Logger.Info($"Executing `{ComposerPath} {args}` in workingDirectory={workingDirectory}");
        // Proxy entries are rebuilt from the scan arguments on every command.
        var proxies = new Dictionary<string, string>();
        
        if (!_scanArguments.Proxies.IsNullOrEmpty())
        {
            proxies.AddRange(_proxyBuilder.GetProxy(_scanArguments.Proxies));
        }

        // An empty map is never passed; without proxies the fourth argument is null.
        if (proxies.Count > 0)
        {
            return _commandLineService.ExecuteCommand(workingDirectory, $"{ComposerPath} {args}", retrieveOutput, proxies);
        }
        
        return _commandLineService.ExecuteCommand(workingDirectory, $"{ComposerPath} {args}", retrieveOutput, null);
    }

    private static Exception ParseInstallCommandError(ProcessOutput processOutput, string command)
    {
        // The mirror pattern is tried only on stderr; stdout is kept in the exception but not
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
        // Regex.Match yields the first match only, so group 1 has a single capture and the message
        // names one address.
        var subMessage = privateArtifactoryMatch.Groups[1].Captures.Select(x => $"Can't access address: {x.Value}");
        return new PrivateArtifactoryInaccessibleException(
            $"Failed to install Composer dependencies {Environment.NewLine}{string.Join(Environment.NewLine, subMessage)}",
            ResolvingModuleType.Composer,
            command,
            processOutput.Error,
            processOutput.Output);
    }

    private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();
}
