/*
 * Carries a message together with an ErrorCodes value; Program catches it, logs the message and
 * exits with that code. The parameterless and serialization constructors leave ErrorCode at the
 * enum's default value.
 */
using System;
using System.Runtime.Serialization;

namespace Peldera.ScaResolver
{

    [Serializable]
    public class ScanExecutionException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ScanExecutionException() { }

        public ScanExecutionException(string message, ErrorCodes errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }
        public ScanExecutionException(string message, ErrorCodes errorCode, Exception inner) : base(message, inner)
        {
            ErrorCode = errorCode;
        }
        protected ScanExecutionException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
