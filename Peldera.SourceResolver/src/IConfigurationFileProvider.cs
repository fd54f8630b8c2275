/*
 * Contract for locating a named configuration file under a base directory.
 */
namespace Peldera.SourceResolver
{
    public interface IConfigurationFileProvider
    {
        string GetConfigurationFilePath(string baseDirectory, string configurationFileName);
    }
}
