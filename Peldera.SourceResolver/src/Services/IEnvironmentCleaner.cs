/*
 * Contract to schedule a path for cleanup or to clean it directly.
 */
namespace Peldera.SourceResolver.Services
{
    public interface IEnvironmentCleaner
    {
        public void Schedule(string path);
        public void Clean(string path);
    }
}
