namespace Peldera.Infra
{
    /// <summary>
    /// A result that carries no value, for places that need a type but have nothing to return.
    /// </summary>
    public readonly struct VoidResult
    {
        /// <summary>
        /// The only value of <see cref="VoidResult"/>.
        /// </summary>
        public static readonly VoidResult Instance = default;
    }
}
