/*
 * Chooses the run mode; the upload extension always passes Upload.
 */
namespace ScaResolver.Configuration
{
	public enum ExecutionMode
	{
		Online,
		Offline,
		Upload
	}
}
