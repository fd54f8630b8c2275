/*
 * Catches any exception from the rest of the pipeline, logs it with the request path, and writes
 * the resolver's error object as a camelCase JSON response with its status code.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling
{
    public class ErrorHandlingMiddleware : IMiddleware
    {
        const string ContentType = "application/json";

        /// <summary>
        /// Shared camelCase settings, so ErrorObject.RequestId is written as requestId.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions 
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        
        private readonly IErrorsResolver _errorsResolver;
        private readonly IExtendedLogger _logger;

        public ErrorHandlingMiddleware(IErrorsResolver errorsResolver, IExtendedLogger logger)
        {
            _errorsResolver = errorsResolver;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            try
            {
                await next(context);
            }
            catch (System.Exception exception)
            {
                _logger.Error(exception.Message, exception, new { context.Request.Path });
                var matchingError = _errorsResolver.GetMatchingError(context, exception);
                // Status and content type can only be set before the response has started; if a
                // downstream component already began writing, these assignments throw.
                context.Response.StatusCode = matchingError.Status;
                context.Response.ContentType = ContentType;
                await context.Response.WriteAsync(JsonSerializer.Serialize(matchingError, SerializerOptions));
            }
        }
    }
}
