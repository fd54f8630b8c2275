using System.Collections.Generic;

namespace Peldera.Logging.Abstractions.Interfaces
{
    /// <summary>
    /// Supplies the dimensions (tenant, user, origin, ...) that describe the current request.
    /// </summary>
    public interface ICurrentTenantDimensionsProvider
    {
        IDictionary<string, string> GetDimensions();
    }
}
