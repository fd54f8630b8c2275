/*
 * Token response deserialized from the authentication server; the expires_in seconds are turned
 * into an absolute UTC expiry when set.
 */
using System;
using Newtonsoft.Json;

namespace ScaAppClient.ServiceClients.AccessControl
{
    public sealed class AccessControlToken
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public double ExpiresIn
        {
            // Read back as seconds left, e.g. set to 3600, it reads about 1800 half an hour later
            // and turns negative after an hour.
            get => (_expirationDate - DateTime.UtcNow).TotalSeconds;
            set => _expirationDate = DateTime.UtcNow + TimeSpan.FromSeconds(value);
        }

        private DateTime _expirationDate;

        public bool IsActive()
        {
            return ExpiresIn > 0;
        }
    }
}
