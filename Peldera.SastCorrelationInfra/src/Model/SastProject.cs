using Newtonsoft.Json;

namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// A project of the SAST server, as the server describes it.
    /// </summary>
    public sealed class SastProject
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        public override string ToString()
        {
            return $"'{Name}' (id {Id})";
        }
    }
}
