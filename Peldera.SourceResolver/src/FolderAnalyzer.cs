/*
 * Pipeline step that turns a project folder into a list of file metadata. Each input payload is
 * processed by AnalyzeFolder, whose result is stored in the scan context and then sent to the
 * output port. Analysis first unpacks archives inside the project folder, then lists every file,
 * filters it through exclude and include patterns, and pushes paths into a bounded dataflow block
 * that records relative path, size and fingerprints for each file in parallel. Folders created by
 * extraction are put in the context under a fixed key.
 */
using System;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks.Dataflow;
using System.Collections.Immutable;

namespace Peldera.SourceResolver
{
    public sealed class FolderAnalyzer<TContext> : IPipelineStep<FolderAnalyzerParameters, TContext>
        where TContext : IScanContext
    {
        private readonly IOutputPort<ICollection<FileMetadata>, TContext> _outputPort;
        private readonly string _analyzedFilesContextKey;
        private readonly IFingerprintService _fingerprintService;
        private readonly ICompressedFileExtractor _compressedFileExtractor;
        private readonly IExtendedLogger _logger;

        public FolderAnalyzer(string analyzedFilesContextKey, IFingerprintService fingerprintService,
            ICompressedFileExtractor compressedFileExtractor, IOutputPort<ICollection<FileMetadata>, TContext> outputPort,
            IExtendedLogger logger)
        {
            _analyzedFilesContextKey = analyzedFilesContextKey;
            _fingerprintService = fingerprintService;
            _compressedFileExtractor = compressedFileExtractor;
            _outputPort = outputPort;
            _logger = logger;
        }

        public Task Init(IInputPort<FolderAnalyzerParameters, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        /// <summary>
        /// Processing and sending are timed as two separate spans; the send starts only after the
        /// whole folder is analyzed.
        /// </summary>
        private async Task HandleInputPayload(IContextualPayload<FolderAnalyzerParameters, TContext> payload)
        {
            var analyzedFiles = await _logger.CaptureSpan("FolderAnalyzerProcess", () =>
                payload.ProcessAsync<ICollection<FileMetadata>>(AnalyzeFolder));
            await _logger.CaptureSpan("FolderAnalyzerSend", () =>
                _outputPort.SendAsync(analyzedFiles));
        }

        private async Task<OptionalValue<ICollection<FileMetadata>>> AnalyzeFolder(
            FolderAnalyzerParameters parameters, TContext context)
        {
            // The nested scope collects diagnostics such as the analyzed file count and is
            // disposed when this method returns.
            using var internalScope = context.CreateNewNestedScope(nameof(FolderAnalyzer<TContext>));
            var analyzedFiles = (ICollection<FileMetadata>)await AnalyzeFolderAsync(context, parameters, internalScope);
            // Stored under the key given to the constructor so later steps can read the result
            // from the context as well as from the output port.
            context.GetOrAddContextValue(_analyzedFilesContextKey, () => new PipelineContextValue<ICollection<FileMetadata>>(analyzedFiles));
            return analyzedFiles.AsOptional();
        }

        private async Task<IReadOnlyCollection<FileMetadata>> AnalyzeFolderAsync(TContext context,
            FolderAnalyzerParameters folderAnalyzerParameters, IScanMetadataCollectionScope internalScope)
        {
            var projectPath = context.ProjectPath;
            Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);
            Ensure.DirectoryExists(projectPath);
            _logger.Info("Starting folder analysis", new {Path = projectPath});
            var analyzedFiles = new ConcurrentBag<FileMetadata>();
            // The block is created before extraction but receives no paths until the listing below
            // is done.
            var fileAnalyzingBlock = CreateActionBlock(projectPath, analyzedFiles);
            // Extraction must come before listing so that files unpacked from archives are
            // analyzed too.
            var extractedPaths = _compressedFileExtractor.ExtractArchives(projectPath);
            var disposableFolders = new DisposableFolders(extractedPaths, _logger);
            // The add and the update factory both return this run's folders; the returned value is
            // discarded.
            _ = context.AddOrUpdateContextValue("DELETE_EXTRACTED_FOLDERS", () => disposableFolders,
                (_)=> disposableFolders);
            var filesToAnalyze = Directory.GetFiles(projectPath, "*.*", SearchOption.AllDirectories)
                .Where(s => ShouldAnalyzeFile(s, folderAnalyzerParameters)).ToList();
            _logger.Info($"Found a total of {filesToAnalyze.Count} files to analyze");
            // SendAsync waits while the block holds 1000 paths, so this loop slows to the block's
            // pace instead of buffering every path.
            await filesToAnalyze.ForEachAsync(async (filePath) =>
            {
                await fileAnalyzingBlock.SendAsync(filePath);
            });
            // Completing marks that no more paths follow and waits until every queued file is
            // analyzed; counting or returning earlier would miss results.
            await fileAnalyzingBlock.CompleteAndWaitAsync();
            _logger.Info("Finished folder analysis", new {Path = projectPath, AnalyzedFilesCount = analyzedFiles.Count});
            internalScope.AddDiagnosticNumericValue("analyzedFilesCount", analyzedFiles.Count);
            // The bag keeps no order, so the returned list is not sorted by path.
            return analyzedFiles.ToImmutableList();
        }

        private async Task AnalyzeFileAsync(string fullFilePath, string scanPath,
            ConcurrentBag<FileMetadata> outputBag)
        {
            _logger.Debug("Analyzing file " + fullFilePath);
            // Paths are stored relative to the project root, so /p/src/a.js scanned under /p
            // becomes src/a.js.
            var relativePath = Path.GetRelativePath(scanPath, fullFilePath);
            var fileSize = new FileInfo(fullFilePath).Length;
            var fingerprints = await _fingerprintService.CollectFingerprintsAsync(fullFilePath);
            var fileMetadata = new FileMetadata(relativePath, fileSize, fingerprints);
            outputBag.Add(fileMetadata);
        }

        /// <summary>
        /// A constant exclude beats a constant include, which beats a user exclude; any other file
        /// is analyzed. So a file matching both a constant include and a user exclude is still
        /// analyzed.
        /// </summary>
        private bool ShouldAnalyzeFile(string fullPath, FolderAnalyzerParameters folderAnalyzerParameters)
        {
            if (folderAnalyzerParameters.ExcludePattern.IsMatchingAnyPattern(fullPath))
            {
                _logger.Debug($"FolderAnalyzer excluded {fullPath} by const exclude patterns");
                return false;
            }

            if (folderAnalyzerParameters.IncludePattern.IsMatchingAnyPattern(fullPath))
            {
                _logger.Debug($"FolderAnalyzer included {fullPath} by const include patterns");
                return true;
            }

            if (!folderAnalyzerParameters.UserExcludePattern.IsMatchingAnyPattern(fullPath))
            {
                _logger.Debug($"FolderAnalyzer included {fullPath} by un matching user excluded patterns");
                return true;
            }

            _logger.Debug($"FolderAnalyzer excluded {fullPath} by user excluded patterns");
            return false;
        }

        private ActionBlock<string> CreateActionBlock(string scanPath,
            ConcurrentBag<FileMetadata> outputBag)
        {
            async Task AnalyzeAsync(string filePath) => await AnalyzeFileAsync(filePath, scanPath, outputBag);

            // At most 8 files are analyzed at once and 1000 may wait; results go into a
            // ConcurrentBag because handlers add to it from several threads.
            return new ActionBlock<string>(AnalyzeAsync,
                new ExecutionDataflowBlockOptions {BoundedCapacity = 1000, MaxDegreeOfParallelism = 8});
        }
    }
}
