/*
 * Holds the preinstall, postinstall and preuninstall script strings from Bower settings.
 */
namespace Peldera.SourceResolver
{
    public sealed class Scripts
    {
        public string Preinstall { get; set; }
        public string Postinstall { get; set; }
        public string Preuninstall { get; set; }
    }
}
