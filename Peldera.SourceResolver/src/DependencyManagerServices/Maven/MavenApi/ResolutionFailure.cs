/*
 * One reason a dependency failed to resolve: a code, a reason text and details.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi
{
    public class ResolutionFailure
    {
        public string Reason { get; set; }
        public ResolutionFailureCode Code { get; set; }
        public string Details { get; set; }
    }
}
