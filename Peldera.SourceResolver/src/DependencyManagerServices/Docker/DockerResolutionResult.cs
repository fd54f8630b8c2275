/*
 * Carries three settable strings (image name, alias and version) without any validation.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Docker
{
	public sealed class DockerResolutionResult
	{
		public string ImageName { get; set; }
		public string Alias { get; set; }
		public string Version { get; set; }
	}
}
