/*
 * Maps NuGet target framework strings to DotNetPlatform names. They may come in the comma form
 * such as ".NETCoreApp,Version=v3.1" or the short form such as "netcoreapp3.1". Both public
 * methods strip the parts specific to their form and pass a bare version to shared tables for each
 * framework family. A family or version missing from these tables becomes Unknown rather than an
 * error, while GetStandard throws when the string does not split into exactly two comma parts.
 */
using System;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public static class NugetTargetFrameworkStandardizer
    {
        /// <summary>
        /// Standardize targeted framework according to new nuget format(i.e. .NETCoreApp,Version=v5.0)
        /// </summary>
        /// <param name="targetFramework">new nuget format targeted framework</param>
        /// <returns>standardize target framework</returns>
        public static string GetStandard(string targetFramework)
        {
            Ensure.NotNullOrWhitespace(nameof(targetFramework), targetFramework);
            var dotnetPlatform = targetFramework.Split(',');

            // For example ".NETStandard,Version=v2.0" splits into ".NETStandard" and
            // "Version=v2.0". A string with no comma, or with more than one, is rejected.
            if (dotnetPlatform.IsNullOrEmpty() || dotnetPlatform.Length != 2)
            {
                throw new Exception("Unable to collect Nuget target framework");
            }

            // "Version=v2.0" becomes "2.0". Matching below is exact, so a second part with a
            // leading space such as " Version=v2.0" leaves " 2.0" and maps to Unknown.
            string frameworkVersion = GetCleanVersion(dotnetPlatform[1]);

            // The family name is compared exactly and case-sensitively, and any other family
            // yields Unknown.
            return dotnetPlatform[0] switch
            {
                ".NETCoreApp" => HandleNetCoreAppFramework(frameworkVersion),
                ".NETStandard" => HandleNetStandardFramework(frameworkVersion),
                ".NETFramework" => HandleNetFramework(frameworkVersion),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }

        /// <summary>
        /// Standardize targeted framework according to old nuget format(i.e. netcoreapp5.0)
        /// </summary>
        /// <param name="targetFramework">Old nuget format targeted framework</param>
        /// <returns>standardize target framework</returns>
        public static string GetLegacyStandard(string targetFramework)
        {
            Ensure.NotNullOrWhitespace(nameof(targetFramework), targetFramework);

            // The order of these checks matters. "netcoreapp" and "netstandard" both contain
            // "net", so they must be tested before the general "net" branch. For example
            // "netcoreapp3.1" gives "3.1", which maps to NetCoreApp31.
            if (targetFramework.Contains("netcoreapp"))
            {
                return HandleNetCoreAppFrameworkLegacy(targetFramework);
            }

            if (targetFramework.Contains("netstandard"))
            {
                return HandleNetStandardFrameworkLegacy(targetFramework);
            }

            // From version 5 the .Net Core and .Net Framework were unified and have the same naming convention. 
            // Therefore if the targeted framework was targeted in the new manifest file .net5.0 or .net6.0, 
            // we need to standadized it to the obsolete .net core targeted framework
            if (targetFramework.Equals("net5.0"))
            {
                return DotNetPlatform.Net50.ToString();
            }

            if (targetFramework.Equals("net6.0"))
            {
                return DotNetPlatform.Net60.ToString();
            }

            // This uses Contains, so any string with "net" anywhere lands here. "net472" gives
            // "472", and "net4.7.2" also ends up as "472" once the dots are removed.
            if (targetFramework.Contains("net"))
            {
                return HandleNetFrameworkLegacy(targetFramework);
            }

            // A string without "net", such as "uap10.0", ends here.
            return DotNetPlatform.Unknown.ToString();
        }

        private static string GetCleanVersion(string frameworkVersion)
        {
            // Removes "Version=v" wherever it appears, leaving the bare version.
            return frameworkVersion.Replace("Version=v", string.Empty);
        }

        /// <summary>
        /// Both forms use this table. "5.0" and "6.0" map to Net50 and Net60, so
        /// ".NETCoreApp,Version=v5.0", "netcoreapp5.0" and "net5.0" all give the same value.
        /// </summary>
        private static string HandleNetCoreAppFramework(string frameworkVersion)
        {
            return frameworkVersion switch
            {
                "1.0" => DotNetPlatform.NetCoreApp10.ToString(),
                "1.1" => DotNetPlatform.NetCoreApp11.ToString(),
                "2.0" => DotNetPlatform.NetCoreApp20.ToString(),
                "2.1" => DotNetPlatform.NetCoreApp21.ToString(),
                "2.2" => DotNetPlatform.NetCoreApp22.ToString(),
                "3.0" => DotNetPlatform.NetCoreApp30.ToString(),
                "3.1" => DotNetPlatform.NetCoreApp31.ToString(),
                "5.0" => DotNetPlatform.Net50.ToString(),
                "6.0" => DotNetPlatform.Net60.ToString(),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }

        private static string HandleNetStandardFramework(string frameworkVersion)
        {
            return frameworkVersion switch
            {
                "1.0" => DotNetPlatform.NetStandard10.ToString(),
                "1.1" => DotNetPlatform.NetStandard11.ToString(),
                "1.2" => DotNetPlatform.NetStandard12.ToString(),
                "1.3" => DotNetPlatform.NetStandard13.ToString(),
                "1.4" => DotNetPlatform.NetStandard14.ToString(),
                "1.5" => DotNetPlatform.NetStandard15.ToString(),
                "1.6" => DotNetPlatform.NetStandard16.ToString(),
                "2.0" => DotNetPlatform.NetStandard20.ToString(),
                "2.1" => DotNetPlatform.NetStandard21.ToString(),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }

        private static string HandleNetFramework(string frameworkVersion)
        {
            // Removing the dots makes "4.7.2" and "472" the same key. For example
            // ".NETFramework,Version=v4.7.2" becomes "4.7.2", then "472", which maps to Net472.
            frameworkVersion = frameworkVersion.Replace(".", string.Empty);

            return frameworkVersion switch
            {
                "11" => DotNetPlatform.Net11.ToString(),
                "20" => DotNetPlatform.Net20.ToString(),
                "35" => DotNetPlatform.Net35.ToString(),
                "40" => DotNetPlatform.Net40.ToString(),
                "403" => DotNetPlatform.Net403.ToString(),
                "45" => DotNetPlatform.Net45.ToString(),
                "451" => DotNetPlatform.Net451.ToString(),
                "452" => DotNetPlatform.Net452.ToString(),
                "46" => DotNetPlatform.Net46.ToString(),
                "461" => DotNetPlatform.Net461.ToString(),
                "462" => DotNetPlatform.Net462.ToString(),
                "47" => DotNetPlatform.Net47.ToString(),
                "471" => DotNetPlatform.Net471.ToString(),
                "472" => DotNetPlatform.Net472.ToString(),
                "48" => DotNetPlatform.Net48.ToString(),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }

        private static string HandleNetCoreAppFrameworkLegacy(string targetFramework)
        {
            // Replace removes every occurrence of the text, not only a leading one.
            string frameworkVersion = targetFramework.Replace("netcoreapp", string.Empty);
            return HandleNetCoreAppFramework(frameworkVersion);
        }

        private static string HandleNetStandardFrameworkLegacy(string targetFramework)
        {
            string frameworkVersion = targetFramework.Replace("netstandard", string.Empty);
            return HandleNetStandardFramework(frameworkVersion);
        }

        private static string HandleNetFrameworkLegacy(string targetFramework)
        {
            // Every "net" in the string is removed, so "net48" becomes "48" before the table
            // lookup.
            string frameworkVersion = targetFramework.Replace("net", string.Empty);
            return HandleNetFramework(frameworkVersion);
        }
    }
}
