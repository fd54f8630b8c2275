/*
 * Holds the JSON error body written by the error-handling middleware, serialized in camelCase,
 * e.g. requestId and status.
 */
using System;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling
{
    public class ErrorObject
    {
        public DateTime Timestamp { get; set; }
        public string RequestId { get; set; }
        public string Path { get; set; }
        public int Status { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
    }
}
