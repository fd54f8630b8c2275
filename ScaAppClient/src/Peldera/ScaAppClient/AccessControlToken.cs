/*
 * Token response model that turns the relative expires_in value into an absolute UTC expiry time.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.ScaAppClient
{
	public sealed class AccessControlToken
	{
		[JsonProperty("access_token")] public string AccessToken { get; set; }
		[JsonProperty("token_type")] public string TokenType { get; set; }

		DateTime _expirationDate;

		[JsonProperty("expires_in")]
		public double ExpiresIn
		{
			get
			{
				return (_expirationDate - DateTime.UtcNow).TotalSeconds;
			}
			set
			{
				// If expires_in is 3600 at deserialization, the expiry is set one hour after that
				// moment, and reading ExpiresIn 600 seconds later gives about 3000.
				_expirationDate = DateTime.UtcNow + TimeSpan.FromSeconds(value);
			}
		}
		
		public bool IsActive()
        {
			// Without an expires_in value the expiry stays at DateTime.MinValue, so the remaining
			// seconds are negative and the token counts as inactive.
			return ExpiresIn > 0 ;
        }
	}
}
