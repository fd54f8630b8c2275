namespace Peldera.CommandLineExecution.Abstractions
{
    /// <summary>
    /// Which streams of a command are kept in its <see cref="ProcessOutput"/>. Streams that are
    /// not kept are still read, and discarded.
    /// </summary>
    public sealed class ProcessCapture
    {
        public ProcessCapture(bool captureOutput, bool captureError)
        {
            CaptureOutput = captureOutput;
            CaptureError = captureError;
        }

        public bool CaptureOutput { get; }

        public bool CaptureError { get; }
    }
}
