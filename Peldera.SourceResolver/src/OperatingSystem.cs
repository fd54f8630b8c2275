/*
 * Thin wrappers over RuntimeInformation that report whether the current process runs on Windows,
 * macOS or Linux.
 */
using System.Runtime.InteropServices;

namespace Peldera.SourceResolver
{
    public static class OperatingSystem
    {
        public static bool IsWindows() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static bool IsMacOs() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        public static bool IsLinux() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }
}
