namespace Peldera.SourceResolver
{
    /// <summary>
    /// sample from the carthage's Cartfile e.g.:
    /// <code>
    /// # install specific version
    /// github "Quick/Quick" "2.2.0"
    /// # install last released version
    /// github "Quick/Quick"
    /// # install specific branch
    /// github "Quick/Nimble" "origin/swift3"
    /// # install specific commit
    /// github "Quick/Nimble" "a3bfea25366ce3e105f3383ed3edd022bdb36da6"
    /// </code>
    /// </summary>
    public sealed class CarthageProjectFilesContent
    {
        /// <summary>
        /// The root path of a carthage project.
        /// </summary>
        public string ProjectPath { get; }

        /// <summary>
        /// The content of a carthage project's Cartfile.
        /// </summary>
        public string CartfileContent { get; }

        /// <summary>
        /// The content of a carthage project's Cartfile.private. (optional)
        /// </summary>
        public string CartfilePrivateContent { get; }

        /// <summary>
        /// The content of a carthage resolved file, generated while running carthage update/checkout.
        /// </summary>
        public string CartfileResolvedContent { get; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public CarthageProjectFilesContent(
            string projectPath,
            string cartfileContent,
            string cartfilePrivateContent,
            string cartfileResolvedContent)
        {
            // Values are stored as given; the private Cartfile may be absent, so null is allowed
            // here.
            ProjectPath = projectPath;
            CartfileContent = cartfileContent;
            CartfilePrivateContent = cartfilePrivateContent;
            CartfileResolvedContent = cartfileResolvedContent;
        }
    }
}
