/*
 * Thrown when a tenant's OS user cannot be created.
 */
using System;

namespace Peldera.SourceResolver.UserManagement
{
    public sealed class UserManagementException : Exception
    {
        public UserManagementException(string message) : base(message)
        {
        }
    }
}
