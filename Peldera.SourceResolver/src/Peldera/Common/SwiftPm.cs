/*
 * Fixed Swift Package Manager manifest file name as a read-only string.
 */
namespace Peldera.Common
{
    public static class SwiftPm
    {
        public static readonly string ManifestFileName = "Package.swift";
    }
}
