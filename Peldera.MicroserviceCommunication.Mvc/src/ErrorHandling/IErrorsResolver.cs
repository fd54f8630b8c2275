/*
 * Contract that maps an exception raised during a request to the error body sent back.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling
{
    public interface IErrorsResolver
    {
        ErrorObject GetMatchingError(HttpContext context, Exception exception);
    }
}
