namespace Peldera.CommandLineExecution.Abstractions
{
    /// <summary>
    /// File locations that the commands of one context may write to.
    /// </summary>
    public interface IFileSystemUtility
    {
        /// <summary>
        /// Path of a new temporary file; the file may or may not exist yet.
        /// </summary>
        string GetTempFilePath();
    }
}
