/*
 * Exception for a failed scan that carries an ErrorCodes value, which RunLogic in Program uses as
 * the process exit code. The parameterless and serialization constructors leave ErrorCode at its
 * default value.
 */
using System;
using System.Runtime.Serialization;

namespace ScaResolver
{
    [Serializable]
    public class ScanExecutionException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ScanExecutionException()
        {
        }

        public ScanExecutionException(string message, ErrorCodes errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ScanExecutionException(string message, ErrorCodes errorCode, Exception inner)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        protected ScanExecutionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
