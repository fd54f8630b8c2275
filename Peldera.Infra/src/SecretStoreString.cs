namespace Peldera.Infra
{
    /// <summary>
    /// A string that replaced by secret store calling machine
    /// </summary>
    public sealed class SecretStoreString
    {
        private string Value { get; }

        /// <summary>
        /// Creates a new instance of the secret replaced string
        /// </summary>
        /// <param name="resolvedSecret">The resolved secret string</param>
        public SecretStoreString(string resolvedSecret)
        {
            // Kept in a private property; it can be read only through the implicit conversion or
            // ToString.
            Value = resolvedSecret;
        }

        /// <summary>
        /// Preform the additional work to unwrap the decrypted secret
        /// </summary>
        public static implicit operator string(SecretStoreString secretStoreString)
        {
            // Dereferences the argument, so converting a null SecretStoreString throws
            // NullReferenceException.
            return secretStoreString.Value;
        }

        /// <summary>
        /// Get secret resolved value
        /// </summary>
        /// <returns>Resolved secret string</returns>
        public override string ToString()
        {
            return Value;
        }
    }
}
