/*
 * Picks how to rewrite a Gradle project. It reads the root build file
 * (Common.Gradle.ManifestFileName) from the working directory and passes its text and the module
 * list to the Android template when any line mentions "android", and to the common template
 * otherwise. Both templates are fetched once, in the constructor, from an Autofac keyed index.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Templates;
using Common = Peldera.Common;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback
{
    public sealed class GradleFallbackService : IGradleFallbackService
    {
        private readonly IFallbackTemplate _commonTemplate;

        private readonly IFallbackTemplate _androidTemplate;

        public GradleFallbackService(IIndex<string, IFallbackTemplate> fallbackTemplates)
        {
            _commonTemplate = fallbackTemplates["CommonTemplate"];
            _androidTemplate = fallbackTemplates["AndroidTemplate"];
        }

        public void GenerateFallbackProject(string workingDirectory, IEnumerable<string> modules)
        {
            var buildFile = Path.Combine(workingDirectory, Common.Gradle.ManifestFileName);
            var fileContentArray = File.ReadAllLines(buildFile);
            // ReadAllLines strips line endings, so the joined text uses bare '\n' breaks, which
            // the parser treats as line ends.
            var fileContent = string.Join('\n', fileContentArray);

            if (IsAndroidProject(fileContentArray))
            {
                _androidTemplate.ApplyTemplate(workingDirectory, fileContent, modules);
            }
            else
            {
                _commonTemplate.ApplyTemplate(workingDirectory, fileContent, modules);
            }
        }

        /// <summary>
        /// This is a plain case-sensitive substring test on the raw text. A plugin id such as
        /// 'com.android.application', an 'androidx' coordinate, or the word inside a string or
        /// comment all select the Android template.
        /// </summary>
        private bool IsAndroidProject(IEnumerable<string> fileContent) => fileContent.Any(lineContent => lineContent.Contains("android"));
    }
}
