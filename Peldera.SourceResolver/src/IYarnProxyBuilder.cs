namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for yarn.
    /// </summary>
    public interface IYarnProxyBuilder : IProxyBuilder<(string, string)>
    {
    }
}
