namespace Peldera.SourceResolver.DependencyManagerServices.Sbt
{
    /// <summary>
    /// A class that provides namespace
    /// </summary>
    public sealed class NamespaceProvider
    {
        /// <summary>
        /// The private constructor means this type is never instantiated. It only serves as an
        /// anchor for locating embedded resources.
        /// </summary>
        private NamespaceProvider()
        { }
    }
}
