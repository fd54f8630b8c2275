namespace Peldera.Infra
{
    /// <summary>
    /// Represents a result of a operation.
    /// </summary>
    public sealed class OperationResult
    {
        /// <summary>
        /// Returns a new instance of the <see cref="OperationResult"/> class which represents a succeeded operation.
        /// </summary>
        /// <returns>A new instance of the <see cref="OperationResult"/> class.</returns>
        public static OperationResult GetSucceedOperationResult() => new OperationResult(true, null);

        /// <summary>
        /// Returns a new instance of the <see cref="OperationResult"/> class which represents a failed operation.
        /// </summary>
        /// <param name="reason">The failure reason</param>
        /// <returns>A new instance of the <see cref="OperationResult"/> class.</returns>
        public static OperationResult GetFailedOperationResult(string reason) => new OperationResult(false, reason);

        /// <summary>
        /// Gets a value indicating whether the operation succeeded.
        /// </summary>
        /// <value>
        /// <c>true</c> if the operation has finished successfully and succeeded; otherwise, <c>false</c>.
        /// </value>
        public bool Succeeded { get; }

        /// <summary>
        /// Gets a value indicating the failure error message (if there is one).
        /// </summary>
        /// <value>
        /// The failure reason.
        /// </value>
        public string Reason { get; }

        /// <summary>
        /// Private so a result can only be made by the two factories: success always has a null
        /// Reason, failure carries the given reason.
        /// </summary>
        private OperationResult(bool succeeded, string reason)
        {
            Succeeded = succeeded;
            Reason = reason;
        }
    }
}
