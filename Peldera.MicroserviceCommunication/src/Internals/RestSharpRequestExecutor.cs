/*
 * Runs a RestSharp request under a Polly retry policy and turns the outcome into either the
 * response data or a MicroserviceRestClientException. Execute builds the policy, runs the call
 * through ExecuteOnPolicy, then checks the final response with the same success verifier the
 * policy uses. A stopwatch is shared with the request's before-send hook and passed through the
 * Polly context, so OnRetry and the final log entries can report elapsed time. OnRetry reads the
 * client, request, logging flag and stopwatch back out of that context by key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Polly;
using Polly.Retry;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public class RestSharpRequestExecutor : IRestSharpRequestExecutor
    {
        private readonly IExtendedLogger _logger;

        public RestSharpRequestExecutor(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public async Task<T> Execute<T>(IRestClient client,
            IRestRequest request,
            MicroserviceRestRequestRetryOptions retryOptions,
            Func<IRestResponse, bool> successVerifier,
            bool logSuccess,
            bool logFailures)
        {
            var stopwatch = new Stopwatch();

            // Because the stopwatch restarts on every before-send event, elapsed times in the log
            // entries count from the start of the most recent send, not from the start of the
            // whole retried call.
            request.OnBeforeRequest += at => { stopwatch.Restart(); };

            IRestResponse<T> result;
            ApiCallLogInfo logInfo;

            try
            {
                var policy = GetRetryPolicy<T>(retryOptions, successVerifier);
                result = await ExecuteOnPolicy(policy,
                    client,
                    request,
                    logFailures,
                    stopwatch);
            }
            catch (Exception exception)
            {
                // Reached when an exception escapes the policy, for example one still thrown after
                // the last retry. It is logged as an error even when logFailures is false, and the
                // log info carries no response.
                logInfo = new ApiCallLogInfo(client, request, null, request.Attempts,
                    stopwatch.ElapsedMilliseconds);

                var message =
                    $"Failed to execute API call - {exception.Message} [{logInfo.GetSummary()}]";
                _logger.Error(message, exception, logInfo);

                throw new MicroserviceRestClientException(message, exception, request);
            }

            logInfo = new ApiCallLogInfo(client, request, result, request.Attempts,
                stopwatch.ElapsedMilliseconds);

            // When retries run out on rejected responses, Polly returns the last response instead
            // of throwing, so the verifier is applied again here. For example, with RetryCount 2
            // and three failing responses, the third response reaches this branch.
            if (!successVerifier(result))
            {
                var message =
                    $"Failed to call API after {request.Attempts} attempts [{logInfo.GetSummary()} {result.ErrorMessage}]";

                if (logFailures)
                {
                    _logger.Error(message, result.ErrorException, logInfo);
                }

                throw new MicroserviceRestClientException(message, result.ErrorException, request, result);
            }

            if (logSuccess)
            {
                _logger.Info($"Finished API call [{logInfo.GetSummary()}]", logInfo);
            }

            // Only the response's Data goes back to the caller; the status code and headers stay
            // inside this method.
            return result.Data;
        }

        private Task<IRestResponse<T>> ExecuteOnPolicy<T>(AsyncRetryPolicy<IRestResponse<T>> policy,
            IRestClient restClient,
            IRestRequest request,
            bool logFailures,
            Stopwatch stopwatch)
        {
            // These context keys must match the ones OnRetry reads, because OnRetry looks them up
            // by name and casts the values back to their types.
            return policy.ExecuteAsync(_ =>
                    restClient.ExecuteAsync<T>(request),
                new Dictionary<string, object>
                {
                    ["IRestClient"] = restClient,
                    ["IRestRequest"] = request,
                    ["logFailures"] = logFailures,
                    ["Stopwatch"] = stopwatch
                });
        }

        private AsyncRetryPolicy<IRestResponse<T>> GetRetryPolicy<T>(MicroserviceRestRequestRetryOptions retryOptions,
            Func<IRestResponse, bool> successVerifier)
        {
            // Retries on any exception or on any response the verifier rejects. RetryCount counts
            // retries, not sends, so RetryCount 3 allows up to four sends, and GetAttemptDelay
            // supplies the wait before each retry.
            return Policy.Handle<Exception>()
                .OrResult<IRestResponse<T>>(response => !successVerifier(response))
                .WaitAndRetryAsync(
                    retryOptions.RetryCount,
                    retryOptions.GetAttemptDelay,
                    OnRetry<T>);
        }

        /// <summary>
        /// Polly calls this before each retry wait, with attempt as the retry number starting at 1.
        /// </summary>
        private void OnRetry<T>(DelegateResult<IRestResponse<T>> results, TimeSpan timespan, int attempt, Context context)
        {
           var client = context["IRestClient"] as IRestClient;
            var response = results.Result;
            var restRequest = (IRestRequest) context["IRestRequest"];
            var stopwatch = (Stopwatch) context["Stopwatch"];
            var logInfo = new ApiCallLogInfo(client, restRequest, response, attempt, stopwatch.ElapsedMilliseconds);

            // An exception is logged as an error on every retry whatever logFailures says; in that
            // case Result is default, so the log info gets no response.
            if (results.Exception != null)
            {
                _logger.Error($"Failed to execute API call", results.Exception, logInfo);
                return;
            }

            // A rejected response is logged only from the second retry on, and only when
            // logFailures is true. With RetryCount 3 and every send failing, warnings appear for
            // attempts 2 and 3.
            if (attempt <= 1 || !(bool) context["logFailures"])
            {
                return;
            }

            _logger.Warning($"Failed to call API (attempt #{attempt}) [{logInfo.GetSummary()}]",
                logInfo.GetResponseException(), logInfo);
        }
    }
}
