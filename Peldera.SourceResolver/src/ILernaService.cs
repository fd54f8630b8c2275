/*
 * Lerna contract: an install check and a bootstrap run, with optional hoisting.
 */
namespace Peldera.SourceResolver
{
    public interface ILernaService
    {
        bool IsInstalled();
        void RunBootstrapCommand(string dirPath, bool useHoistFlag);
    }
}
