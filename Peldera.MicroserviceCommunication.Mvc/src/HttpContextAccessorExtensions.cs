/*
 * Null-tolerant helpers for reading request headers through IHttpContextAccessor.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public static class HttpContextAccessorExtensions
    {
        public static string GetRequestHeaderValue(this IHttpContextAccessor httpContextAccessor, string headerName)
        {
            // A missing context or header gives an empty string, and several values come back
            // comma-joined by StringValues.ToString.
            return httpContextAccessor.HttpContext?.Request?.Headers?[headerName].ToString() ?? string.Empty;
        }

        public static string GetRequestAuthenticationHeaderValue(this IHttpContextAccessor httpContextAccessor, string headerName)
        {
            var values = httpContextAccessor.HttpContext?.Request?.Headers?[headerName];
            if (values is not null)
            {
                // Authentication headers must be single-valued; duplicates throw instead of being
                // joined.
                if (values.Value.Count > 1)
                {
                    throw new InvalidOperationException($"Authentication header {headerName} has multiple values");
                }
            }
            
            // A missing context yields empty StringValues, which is converted to the string result
            // on return.
            return values ?? StringValues.Empty;
        }
    }
}
