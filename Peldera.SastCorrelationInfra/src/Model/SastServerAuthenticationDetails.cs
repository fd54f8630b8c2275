namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// The credential a SAST server login uses: its type (only "password" is known) and its value.
    /// </summary>
    public sealed class SastServerAuthenticationDetails
    {
        /// <summary>
        /// The credential type of a login with user name and password.
        /// </summary>
        public const string PasswordType = "password";

        public SastServerAuthenticationDetails(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; }

        public string Value { get; }
    }
}
