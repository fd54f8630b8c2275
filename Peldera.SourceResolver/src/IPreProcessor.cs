/*
 * Contract that takes file content and returns a processed version of it.
 */
namespace Peldera.SourceResolver
{
    public interface IPreProcessor
    {
        public string PreProcess(string fileContent);
    }
}
