/*
 * Contract that reads container image references out of a container file's text.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.ImageExtractor
{
    public interface IImageExtractor
    {
        IEnumerable<ResolvedContainerImage> GetImageNames(string fileContent);
    }
}
