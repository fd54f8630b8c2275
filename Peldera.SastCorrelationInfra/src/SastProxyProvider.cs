/*
 * Fetches SAST scan results for one request and returns them as a JSON string. Missing server
 * settings are first filled from environment variables. The fetch then runs under a per-instance
 * limit on concurrent scans and an overall timeout. Failures judged transient are retried with a
 * fixed pause between attempts. Finally, queries whose language is configured as unsupported are
 * removed from the results document. A timeout surfaces as TimeoutException. A null result from
 * the server provider becomes an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Gets SAST results through <see cref="ISastServerProvider"/>: fills empty settings from the
    /// environment, runs at most <see cref="ISastClientConfiguration.ParallelScans"/> requests at once,
    /// tries passing failures again, stops at the scan timeout and drops the results of unsupported
    /// languages.
    /// </summary>
    public sealed class SastProxyProvider : ISastProxyProvider
    {
        private const string QueriesPropertyName = "queries";
        private const string LanguagePropertyName = "language";

        /// <summary>
        /// Any of these characters may separate configured languages, e.g. "java; Kotlin|" yields
        /// "java" and "Kotlin".
        /// </summary>
        private static readonly char[] LanguageSeparators = { ',', ';', '|' };

        private readonly ISastServerProvider _serverProvider;
        private readonly ISastClientConfiguration _configuration;
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// The limit is held by this instance, so it only bounds calls made through the same
        /// provider object.
        /// </summary>
        private readonly SemaphoreSlim _parallelScans;
        private readonly HashSet<string> _unsupportedLanguages;

        public SastProxyProvider(ISastServerProvider serverProvider, ISastClientConfiguration configuration, IExtendedLogger logger)
        {
            Ensure.NotNull(nameof(serverProvider), serverProvider);
            Ensure.NotNull(nameof(configuration), configuration);
            Ensure.NotNull(nameof(logger), logger);

            _serverProvider = serverProvider;
            _configuration = configuration;
            _logger = logger;
            // A configured value of zero or less still allows one scan at a time rather than
            // blocking every caller.
            _parallelScans = new SemaphoreSlim(Math.Max(1, configuration.ParallelScans));
            // Entries are trimmed, empty ones dropped and matching is case-insensitive, so "JAVA"
            // in the results matches "java" in the configuration.
            _unsupportedLanguages = new HashSet<string>(
                (configuration.SastUnSupportedLanguagesString ?? string.Empty)
                    .Split(LanguageSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
        }

        public async Task<string> RunSastProxyScanAsync(SastProxyScanRequest request)
        {
            Ensure.NotNull(nameof(request), request);

            // Settings are completed before logging and fetching, so both see the values taken
            // from the environment.
            var settings = CompleteFromEnvironment(request.ServerSettings);
            _logger.Debug($"Reading SAST results from server {settings.ServerUrl} for project {settings.ProjectId ?? settings.ProjectName}, " +
                $"source path '{settings.ScanPath}'");

            // One token source bounds the slot wait, every attempt and every retry pause together;
            // a timeout of zero or less never cancels.
            using (var timeout = _configuration.ScanTimeoutInMinutes > 0
                ? new CancellationTokenSource(TimeSpan.FromMinutes(_configuration.ScanTimeoutInMinutes))
                : new CancellationTokenSource())
            {
                try
                {
                    // The slot is taken outside the inner try, so Release runs only after a
                    // successful wait and a timed-out wait releases nothing.
                    await _parallelScans.WaitAsync(timeout.Token).ConfigureAwait(false);
                    try
                    {
                        var results = await GetResultsWithRetriesAsync(settings, timeout.Token).ConfigureAwait(false);

                        // Filtering runs after the slot is released, since it only touches the
                        // returned string.
                        return results == null ? string.Empty : RemoveUnsupportedLanguages(results.ResultsJson);
                    }
                    finally
                    {
                        _parallelScans.Release();
                    }
                }
                catch (OperationCanceledException e) when (timeout.IsCancellationRequested)
                {
                    throw new TimeoutException($"SAST results were not received within {_configuration.ScanTimeoutInMinutes} minutes", e);
                }
            }
        }

        private async Task<SastScanResults> GetResultsWithRetriesAsync(SastServerSettings settings, CancellationToken cancellationToken)
        {
            // Retries of 2 gives three attempts; a negative value gives one.
            var attempts = 1 + Math.Max(0, _configuration.Retries);
            // An interval of zero or less means retries follow each other with no pause.
            var pause = TimeSpan.FromSeconds(Math.Max(0, _configuration.StatusCheckIntervalInSeconds));

            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // A failure is retried only if attempts remain, IsTransient accepts it and the
                    // timeout has not fired; otherwise it propagates from the last attempt.
                    return await _serverProvider.GetLatestResultsAsync(settings, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (attempt < attempts && IsTransient(e) && !cancellationToken.IsCancellationRequested)
                {
                    _logger.Warning($"Reading SAST results failed (attempt {attempt} of {attempts}), trying again in {pause.TotalSeconds:0.#} seconds", e);
                    // The pause observes the timeout, so a timeout during the pause ends the loop
                    // with a cancellation.
                    await Task.Delay(pause, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private static bool IsTransient(Exception exception)
        {
            // Server errors carry their own transient flag, while network and IO failures always
            // count as transient.
            return exception switch
            {
                SastServerException sastServerException => sastServerException.IsTransient,
                HttpRequestException _ => true,
                IOException _ => true,
                _ => false
            };
        }

        /// <summary>
        /// Fills empty settings from the environment variables the configuration names. The project
        /// and the credential are each taken as a whole: only when the request has no project at all,
        /// or no credential value.
        /// </summary>
        private SastServerSettings CompleteFromEnvironment(SastServerSettings settings)
        {
            Ensure.NotNull(nameof(settings), settings);

            // Each setting is filled only when the request leaves it blank; a value given in the
            // request always wins over the environment.
            var names = _configuration.SastEnvironmentVariableNames;
            var serverUrl = settings.ServerUrl;
            var userName = settings.UserName;
            var authenticationDetails = settings.AuthenticationDetails;
            var projectId = settings.ProjectId;
            var projectName = settings.ProjectName;

            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                serverUrl = ReadVariable(names.SastServerUrlKeyName);
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                userName = ReadVariable(names.SastServerUserKeyName);
            }

            // The credential is replaced only when the environment supplies a non-empty value, so
            // an empty value in both keeps the request's own details.
            if (string.IsNullOrEmpty(authenticationDetails?.Value))
            {
                var value = ReadVariable(names.SastCredentialsValueKeyName);
                if (!string.IsNullOrEmpty(value))
                {
                    // The type is taken from its environment variable first, then from the
                    // request, and otherwise defaults to the password type.
                    var type = ReadVariable(names.SastCredentialsTypeKeyName) ?? authenticationDetails?.Type ?? SastServerAuthenticationDetails.PasswordType;
                    authenticationDetails = new SastServerAuthenticationDetails(type, value);
                }
            }

            // Both project variables are read together, so a request naming only a project id
            // never picks up a project name from the environment.
            if (string.IsNullOrWhiteSpace(projectId) && string.IsNullOrWhiteSpace(projectName))
            {
                projectId = ReadVariable(names.SastProjectIdKeyName);
                projectName = ReadVariable(names.SastProjectNameKeyName);
            }

            return new SastServerSettings(serverUrl, userName, authenticationDetails, settings.ScanPath, projectId, projectName);
        }

        private string ReadVariable(string name)
        {
            // A blank variable name in the configuration disables that lookup.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Only the variable name is logged, never its value.
            _logger.Debug($"SAST setting taken from environment variable {name}");

            return value;
        }

        /// <summary>
        /// Removes the queries whose "language" is unsupported from the "queries" list of the results
        /// document; a document without that list is returned as it came.
        /// </summary>
        private string RemoveUnsupportedLanguages(string resultsJson)
        {
            // With nothing configured as unsupported, or with empty results, the string is
            // returned without being parsed; null becomes an empty string.
            if (_unsupportedLanguages.Count == 0 || string.IsNullOrWhiteSpace(resultsJson))
            {
                return resultsJson ?? string.Empty;
            }

            JToken document;
            // Date parsing is off so that date strings are kept verbatim when the document is
            // written back out.
            using (var reader = new JsonTextReader(new StringReader(resultsJson)) { DateParseHandling = DateParseHandling.None })
            {
                document = JToken.ReadFrom(reader);
            }

            // Both a non-object root and a missing or non-array "queries" leave the text
            // untouched.
            if (!(document is JObject root) || !(root[QueriesPropertyName] is JArray queries))
            {
                _logger.Debug("SAST results have no queries list; nothing is dropped for unsupported languages");
                return resultsJson;
            }

            // Only object entries with a string "language" are candidates, compared after
            // trimming. The list is materialised before any removal so the array is not changed
            // while it is being enumerated.
            var unsupported = queries
                .OfType<JObject>()
                .Where(_ => _[LanguagePropertyName]?.Type == JTokenType.String && _unsupportedLanguages.Contains(_.Value<string>(LanguagePropertyName).Trim()))
                .ToList();
            if (unsupported.Count == 0)
            {
                return resultsJson;
            }

            foreach (var query in unsupported)
            {
                query.Remove();
            }

            _logger.Info($"Dropped {unsupported.Count} SAST queries of unsupported languages " +
                $"({string.Join(", ", unsupported.Select(_ => _.Value<string>(LanguagePropertyName)).Distinct(StringComparer.OrdinalIgnoreCase))})");

            // The rewritten document is compact, so its formatting can differ from the input even
            // outside the removed queries.
            return root.ToString(Formatting.None);
        }
    }
}
