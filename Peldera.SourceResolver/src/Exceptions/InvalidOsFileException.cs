/*
 * Plain exception for an invalid OS file; unlike the package manager exceptions it has no Status,
 * command details or Log.
 */
using System;

namespace Peldera.SourceResolver.Exceptions
{
    public sealed class InvalidOsFileException : Exception
    {
        public InvalidOsFileException() : this("Invalid OS file")
        {
        }
        
        public InvalidOsFileException(string message) : base(message)
        {
        }
    }
}
