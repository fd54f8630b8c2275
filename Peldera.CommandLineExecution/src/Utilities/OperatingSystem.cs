namespace Peldera.CommandLineExecution.Utilities
{
    /// <summary>
    /// Platform checks that choose the shell and platform behaviour.
    /// </summary>
    public static class OperatingSystem
    {
        public static bool IsWindows() => System.OperatingSystem.IsWindows();

        public static bool IsLinux() => System.OperatingSystem.IsLinux();
    }
}
