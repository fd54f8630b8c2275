/*
 * An exception that keeps the pipeline input it failed on, alongside the inner exception.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public sealed class ScanPipelineException : Exception
    {
        public object Input { get; }

        /// <summary>
        /// The JsonConstructor attribute lets Newtonsoft rebuild the exception, including Input.
        /// </summary>
        [JsonConstructor]
        public ScanPipelineException(string message, object input, Exception innerException) : base(message, innerException)
        {
            Input = input;
        }

        /// <summary>
        /// Copies inner's message, so inner must not be null.
        /// </summary>
        public ScanPipelineException(object input, Exception inner) : base(inner.Message, inner)
        {
            Input = input;
        }
    }
}
