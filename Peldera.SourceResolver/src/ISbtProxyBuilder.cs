namespace Peldera.SourceResolver
{
    /// <summary>
    /// Proxy builder for sbt.
    /// </summary>
    public interface ISbtProxyBuilder : IProxyBuilder<string>
    {
    }
}
