/*
 * Carries only the access_token field of a token response, filled by Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos
{
    internal sealed class BearerTokenDto
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
