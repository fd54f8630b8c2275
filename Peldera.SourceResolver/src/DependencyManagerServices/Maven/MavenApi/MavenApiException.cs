/*
 * Exception type for Maven API failures, with the standard message, inner-exception and
 * serialization constructors that the Serializable attribute calls for.
 */
using System;
using System.Runtime.Serialization;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi
{
    [Serializable]
    public class MavenApiException : Exception
    {
        public MavenApiException() {}
        public MavenApiException(string message) : base(message) {}
        public MavenApiException(string message, Exception inner) : base(message, inner) {}
        protected MavenApiException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) {}
    }
}
