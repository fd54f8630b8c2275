/*
 * Base class for this client's exceptions, carrying a message and an optional inner exception.
 */
using System;

namespace Peldera.ScaAppClient
{
	public class ScaAppClientException : System.Exception
	{
		public ScaAppClientException(string message, System.Exception innerException = null) : base(message,
			innerException)
		{
		}
	}
}
