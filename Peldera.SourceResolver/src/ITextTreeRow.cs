/*
 * One row of a textual dependency tree, with a Hierarchy level, an ignore flag, and conversion to
 * V1 or V2 dependencies.
 */
namespace Peldera.SourceResolver
{
    public interface ITextTreeRow
    {
        public bool ShouldBeIgnored { get; set; }
        public int Hierarchy { get; set; }
        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect);
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect);
    }
}
