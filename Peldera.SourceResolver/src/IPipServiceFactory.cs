/*
 * Factory contract producing IPipService instances, which are disposable.
 */
namespace Peldera.SourceResolver
{
    public interface IPipServiceFactory
    {
        IPipService Create();
    }
}
