/*
 * Scan context for a project that also carries its scan arguments and deconstructs into project
 * path and arguments.
 */
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Services
{
    public interface IProjectContext : IScanContext
    {
        public ScanArguments ScanArguments { get; }

        public void Deconstruct(out string projectPath, out ScanArguments scanArguments);
    }
}
