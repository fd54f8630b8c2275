namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for gradle.
    /// </summary>
    public interface IGradleProxyBuilder : IProxyBuilder<string>
    {
    }
}
