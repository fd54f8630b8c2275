using System.Collections.Generic;
using MavenSettingsXmlDTO = Peldera.Common.DTO.MavenSettingsXmlDTO;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for Maven that yields the proxy entries of a settings.xml file.
    /// </summary>
    public interface IMavenProxyBuilder : IProxyBuilder<IEnumerable<MavenSettingsXmlDTO.Proxy>>
    {
    }
}
