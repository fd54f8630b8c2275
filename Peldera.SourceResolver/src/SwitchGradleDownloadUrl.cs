/*
 * Rewrites the wrapper's distributionUrl line to point at the Gradle distributions host. It keeps
 * the current file name or, when a version is given, uses that version's bin zip.
 */
using System.Linq;

namespace Peldera.SourceResolver
{
    public sealed class SwitchGradleDownloadUrl : IFallback
    {
        private readonly string _projectRoot;
        private readonly string _gradleVersion;

        public SwitchGradleDownloadUrl(string projectRoot, string gradleVersion = null)
        {
            _projectRoot = projectRoot;
            _gradleVersion = gradleVersion;
        }

        public void Apply()
        {
            var (distributionUrl, distributionUrlLineNumber) = GradleWrapperUtil.GetDistributionUrlEntry(_projectRoot);

            string distributionName;
            if (string.IsNullOrEmpty(_gradleVersion))
            {
                // Example: a URL ending in /gradle-6.8-bin.zip keeps gradle-6.8-bin.zip; with
                // version 7.4 the name becomes gradle-7.4-bin.zip.
                distributionName = distributionUrl.Split("/").Last();
            }
            else
            {
                distributionName = "gradle-" + _gradleVersion + "-bin.zip";
            }

            // The backslash escapes the colon in properties syntax.
            var newDistributionUrl = @"distributionUrl=https\://services.gradle.org/distributions/" + distributionName;

            GradleWrapperUtil.ReplaceLine(_projectRoot, newDistributionUrl, distributionUrlLineNumber);
        }
    }
}
