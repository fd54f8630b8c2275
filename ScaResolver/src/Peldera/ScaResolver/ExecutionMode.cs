/*
 * Lists the three modes a run can take: online, offline, upload.
 */
namespace Peldera.ScaResolver
{
    public enum ExecutionMode
    {
        Online,
        Offline,
        Upload
    }
}
