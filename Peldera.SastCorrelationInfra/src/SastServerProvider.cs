/*
 * Talks to one SAST server over HTTP to fetch the JSON results of a project's latest finished
 * scan. The public method validates the settings, then makes four requests in order on a client
 * for the server address. It logs in for a bearer token, looks up the project by id or name, asks
 * for the latest finished scan, and downloads that scan's results. All requests go through
 * SendAsync, which turns failures into SastServerException or SastAuthenticationException carrying
 * a transient flag. Callers use that flag to decide on retries. A project without a finished scan
 * yields null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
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
    /// Reads the latest finished scan of a project from a SAST server over its JSON API:
    /// POST auth/token, GET projects/{id} or projects?name=, GET projects/{id}/scans?status=Finished&amp;last=1
    /// and GET scans/{id}/results, all relative to the server address.
    /// </summary>
    public sealed class SastServerProvider : ISastServerProvider
    {
        /// <summary>
        /// Dates in API answers are read as DateTimeOffset, keeping the server's offset for the age
        /// check.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.DateTimeOffset
        };

        private readonly IClientsProvider _clientsProvider;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// Results of scans that finished longer ago than <paramref name="oldResultsThreshold"/> are
        /// returned marked as old; a threshold of zero or less marks none.
        /// </summary>
        public SastServerProvider(IClientsProvider clientsProvider, IExtendedLogger logger, TimeSpan oldResultsThreshold)
        {
            Ensure.NotNull(nameof(clientsProvider), clientsProvider);
            Ensure.NotNull(nameof(logger), logger);

            _clientsProvider = clientsProvider;
            _logger = logger;
            OldResultsThreshold = oldResultsThreshold;
        }

        /// <summary>
        /// Only consulted by IsOld; zero or negative turns the age check off.
        /// </summary>
        public TimeSpan OldResultsThreshold { get; }

        public async Task<SastScanResults> GetLatestResultsAsync(SastServerSettings settings, CancellationToken cancellationToken = default)
        {
            // Validation happens before any client is obtained or request sent, so bad settings
            // fail as ArgumentException without network traffic.
            var serverUrl = Validate(settings);
            // The client is chosen by the validated absolute address; the relative request paths
            // below are resolved against its base address.
            var client = _clientsProvider.GetClient(serverUrl);

            // The token from the login is reused for every later request of this call and is not
            // kept between calls.
            var token = await LoginAsync(client, settings, cancellationToken).ConfigureAwait(false);
            var project = await FindProjectAsync(client, token, settings, cancellationToken).ConfigureAwait(false);
            var scan = await GetLatestFinishedScanAsync(client, token, project, cancellationToken).ConfigureAwait(false);
            // A missing finished scan is not an error here; the caller receives null.
            if (scan == null)
            {
                _logger.Warning($"SAST project {project} has no finished scan; there are no SAST results to correlate");
                return null;
            }

            // The scan id is escaped as one path segment before use.
            var resultsJson = await SendAsync(client, CreateRequest(HttpMethod.Get, $"scans/{Escape(scan.Id)}/results", token),
                $"SAST results of scan {scan.Id}", cancellationToken).ConfigureAwait(false);
            // The body is only checked to be JSON; the raw text is what gets returned.
            EnsureJson(resultsJson, $"SAST results of scan {scan.Id}");

            // An old scan is logged as a warning and its results are returned anyway.
            if (IsOld(scan))
            {
                _logger.Warning($"SAST results of project {project} come from scan {scan.Id}, finished on {scan.FinishedOn:u}, " +
                    $"longer ago than {OldResultsThreshold.TotalMinutes:0.##} minutes; no newer scan is started from here, so these old results are used");
            }
            else
            {
                _logger.Info($"SAST results of project {project} read from scan {scan.Id}, finished on {scan.FinishedOn:u}");
            }

            return new SastScanResults(resultsJson);
        }

        /// <summary>
        /// Checks the settings a request needs and returns the server address.
        /// </summary>
        private static Uri Validate(SastServerSettings settings)
        {
            Ensure.NotNull(nameof(settings), settings);

            if (string.IsNullOrWhiteSpace(settings.ServerUrl))
            {
                throw new ArgumentException("The SAST server URL is empty", nameof(settings));
            }

            if (!Uri.TryCreate(settings.ServerUrl.Trim(), UriKind.Absolute, out var serverUrl) ||
                (serverUrl.Scheme != Uri.UriSchemeHttp && serverUrl.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException($"The SAST server URL is not an http or https address: {settings.ServerUrl}", nameof(settings));
            }

            if (string.IsNullOrWhiteSpace(settings.UserName))
            {
                throw new ArgumentException("The SAST user name is empty", nameof(settings));
            }

            if (settings.AuthenticationDetails == null || string.IsNullOrEmpty(settings.AuthenticationDetails.Value))
            {
                throw new ArgumentException("The SAST credentials are empty", nameof(settings));
            }

            // The credential type must equal the password type, ignoring case and surrounding
            // spaces; any other type is rejected here before login.
            if (!string.Equals(settings.AuthenticationDetails.Type?.Trim(), SastServerAuthenticationDetails.PasswordType, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"The SAST credential type '{settings.AuthenticationDetails.Type}' is not supported; " +
                    $"only '{SastServerAuthenticationDetails.PasswordType}' is", nameof(settings));
            }

            // Either project setting is enough; FindProjectAsync decides which one is used.
            if (string.IsNullOrWhiteSpace(settings.ProjectId) && string.IsNullOrWhiteSpace(settings.ProjectName))
            {
                throw new ArgumentException("Neither a SAST project id nor a project name is given", nameof(settings));
            }

            return serverUrl;
        }

        private async Task<string> LoginAsync(HttpClient client, SastServerSettings settings, CancellationToken cancellationToken)
        {
            // The login request is sent without an Authorization header because no token exists
            // yet.
            var request = CreateRequest(HttpMethod.Post, "auth/token", null);
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = SastServerAuthenticationDetails.PasswordType,
                ["username"] = settings.UserName,
                ["password"] = settings.AuthenticationDetails.Value
            });

            // A 400 answer to the login is reported as an authentication failure; 401 and 403 are
            // already turned into one by SendAsync.
            string body;
            try
            {
                body = await SendAsync(client, request, "SAST login", cancellationToken).ConfigureAwait(false);
            }
            catch (SastServerException e) when (e.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new SastAuthenticationException($"SAST login of user '{settings.UserName}' was refused: {e.Message}", e.StatusCode);
            }

            // An answer that is JSON but not an object, or has no access_token, ends in the
            // exception below.
            var token = Deserialize<JObject>(body, "SAST login")?.Value<string>("access_token");
            if (string.IsNullOrEmpty(token))
            {
                // Reported with status OK and not transient, since the server answered
                // successfully but unusably and retrying would not help.
                throw new SastServerException("The SAST login answer carries no access_token", HttpStatusCode.OK, false);
            }

            _logger.Debug($"Logged in to SAST server {client.BaseAddress} as '{settings.UserName}'");

            return token;
        }

        private async Task<SastProject> FindProjectAsync(HttpClient client, string token, SastServerSettings settings, CancellationToken cancellationToken)
        {
            string path;
            string description;
            // The id takes precedence over the name when both are given.
            if (!string.IsNullOrWhiteSpace(settings.ProjectId))
            {
                path = $"projects/{Escape(settings.ProjectId.Trim())}";
                description = $"SAST project with id '{settings.ProjectId.Trim()}'";
            }
            else
            {
                // The name goes into the query string, escaped, so spaces or '&' in it cannot
                // change the query.
                path = $"projects?name={Uri.EscapeDataString(settings.ProjectName.Trim())}";
                description = $"SAST project named '{settings.ProjectName.Trim()}'";
            }

            var body = await SendAsync(client, CreateRequest(HttpMethod.Get, path, token), description, cancellationToken).ConfigureAwait(false);
            var project = Deserialize<SastProject>(body, description);
            // A missing answer object or an empty id is treated as a non-transient server failure.
            if (project == null || string.IsNullOrEmpty(project.Id))
            {
                throw new SastServerException($"The answer for the {description} carries no project id", HttpStatusCode.OK, false);
            }

            // A name that disagrees with the project found by id is only logged; the id's project
            // is used.
            if (!string.IsNullOrWhiteSpace(settings.ProjectId) && !string.IsNullOrWhiteSpace(settings.ProjectName) &&
                !string.Equals(project.Name, settings.ProjectName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _logger.Warning($"SAST project id '{settings.ProjectId}' names project '{project.Name}', not '{settings.ProjectName}'; the id is used");
            }

            return project;
        }

        private async Task<SastScan> GetLatestFinishedScanAsync(HttpClient client, string token, SastProject project, CancellationToken cancellationToken)
        {
            var description = $"scans of SAST project {project}";
            // Status and count are given to the server as query parameters, so normally at most
            // one scan comes back.
            var body = await SendAsync(client,
                CreateRequest(HttpMethod.Get, $"projects/{Escape(project.Id)}/scans?status={SastScan.FinishedStatus}&last=1", token),
                description, cancellationToken).ConfigureAwait(false);

            // The server is asked for the latest finished scan only; the answer is checked anyway.
            return (Deserialize<List<SastScan>>(body, description) ?? new List<SastScan>())
                .Where(_ => _ != null && _.IsFinished && !string.IsNullOrEmpty(_.Id))
                .OrderByDescending(_ => _.FinishedOn ?? DateTimeOffset.MinValue)
                .FirstOrDefault();
        }

        private bool IsOld(SastScan scan)
        {
            // A threshold of zero or less disables the check entirely.
            if (OldResultsThreshold <= TimeSpan.Zero)
            {
                return false;
            }

            // A scan without a finish date is never reported as old.
            if (scan.FinishedOn == null)
            {
                _logger.Debug($"SAST scan {scan.Id} has no finish date; its age is not checked");
                return false;
            }

            // Example: threshold 60 minutes and a scan finished 90 minutes ago gives 90 > 60, so
            // the scan is old.
            return DateTimeOffset.UtcNow - scan.FinishedOn.Value > OldResultsThreshold;
        }

        private static HttpRequestMessage CreateRequest(HttpMethod method, string relativePath, string token)
        {
            // Paths are relative URIs, so every request needs a client with a base address.
            var request = new HttpRequestMessage(method, new Uri(relativePath, UriKind.Relative));
            if (token != null)
            {
                // The login request passes null here and gets no header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return request;
        }

        /// <summary>
        /// Sends the request and returns the body of a success answer; any other outcome becomes a
        /// <see cref="SastServerException"/>, except a cancellation through <paramref name="cancellationToken"/>.
        /// </summary>
        private static async Task<string> SendAsync(HttpClient client, HttpRequestMessage request, string description, CancellationToken cancellationToken)
        {
            // The request is disposed on every path, including when sending throws.
            using (request)
            {
                HttpResponseMessage response;
                try
                {
                    // Network failures and client-side timeouts are wrapped as transient with no
                    // status code.
                    response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    throw new SastServerException($"SAST server {client.BaseAddress} cannot be reached ({description}): {e.Message}", null, true, e);
                }
                catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
                {
                    // A cancellation that did not come from the caller's token, such as the
                    // client's own timeout, counts as a transient timeout. A caller cancellation
                    // propagates unchanged.
                    throw new SastServerException($"SAST server {client.BaseAddress} did not answer in time ({description})", null, true, e);
                }

                using (response)
                {
                    // The body is read before the status is checked so error answers can
                    // contribute their "error" text to the message.
                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return body;
                    }

                    var status = response.StatusCode;
                    var message = $"{description}: SAST server answered {(int)status} {status}{ErrorText(body)}";
                    // Status codes map as follows: 401 and 403 become authentication failures, 404
                    // is never transient, and the rest follow IsTransient.
                    switch (status)
                    {
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                            throw new SastAuthenticationException(message, status);
                        case HttpStatusCode.NotFound:
                            throw new SastServerException($"{description} not found on SAST server {client.BaseAddress}{ErrorText(body)}", status, false);
                        default:
                            throw new SastServerException(message, status, IsTransient(status));
                    }
                }
            }
        }

        private static bool IsTransient(HttpStatusCode status)
        {
            // Examples: 503, 408 and 429 are transient; 400 and 409 are not.
            return (int)status >= 500 || status == HttpStatusCode.RequestTimeout || status == HttpStatusCode.TooManyRequests;
        }

        /// <summary>
        /// The "error" text of a JSON error answer, if any, as a suffix of a message.
        /// </summary>
        private static string ErrorText(string body)
        {
            try
            {
                // Only a JSON object with a non-blank "error" string adds text, e.g.
                // {"error":"invalid_grant"} gives " (invalid_grant)".
                var error = JToken.Parse(body) is JObject document ? document.Value<string>("error") : null;

                return string.IsNullOrWhiteSpace(error) ? string.Empty : $" ({error})";
            }
            catch (JsonException)
            {
                // Non-JSON bodies, such as HTML error pages or an empty body, add nothing to the
                // message.
                return string.Empty;
            }
        }

        private static T Deserialize<T>(string body, string description)
        {
            try
            {
                // Parsing failures are reported as non-transient with status OK, since the request
                // itself succeeded.
                return JsonConvert.DeserializeObject<T>(body, SerializerSettings);
            }
            catch (JsonException e)
            {
                // The original parser exception is kept as the inner exception.
                throw new SastServerException($"The answer for the {description} is not the expected JSON: {e.Message}", HttpStatusCode.OK, false, e);
            }
        }

        private static void EnsureJson(string body, string description)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                throw new SastServerException($"The answer for the {description} is empty", HttpStatusCode.OK, false);
            }

            // The parsed value is discarded; the call only proves the body is valid JSON.
            Deserialize<JToken>(body, description);
        }

        private static string Escape(string pathSegment)
        {
            // Data escaping also encodes '/', so a value like "a/b" stays one segment ("a%2Fb")
            // and cannot reach another path.
            return Uri.EscapeDataString(pathSegment);
        }
    }
}
