using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Resolves the dependencies of a project folder and fingerprints its files.
    /// </summary>
    public interface ISourceResolver
    {
        Task<SourceResolverResult> ScanProjectAsync(string projectPath, ScanArguments scanArguments);
    }
}
