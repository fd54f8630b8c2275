/*
 * Settings readable from several configuration sources through Config.Net; properties with an
 * Option attribute fall back to its DefaultValue when no source supplies one. Only the SAST
 * properties have setters, so the rest cannot be written through this interface.
 */
using Config.Net;
using Peldera.SastCorrelationInfra;
using Peldera.SourceResolver;
using Serilog.Events;

namespace ScaResolver.Configuration
{
	public interface IMultiSourceConfiguration
	{
		string ProjectName { get; }

		[Option(DefaultValue = "")]
		string ExcludePatterns { get; }

		[Option(DefaultValue = LogEventLevel.Information)]
		LogEventLevel LogLevel { get; }

		/// <summary>
		/// The default here is None, while the upload flag handling passes Low to Or.
		/// </summary>
		[Option(DefaultValue = SeverityThreshold.None)]
		SeverityThreshold SeverityThreshold { get; }

		string Account { get; }

		string Username { get; }

		string AuthenticationServerUrl { get; }

		string ServerUrl { get; }

		string SaveEvidencePath { get; }

		string ResolverResultPath { get; }

		string ManifestsPath { get; }

		bool DisableEvidenceCloudAnalysis { get; }

		PythonVersion? PythonVersion { get; }

		[Option(DefaultValue = false)]
		bool IgnoreDevDependencies { get; }

		// SAST params
		string SastUserName { get; set; }

		string SastPassword { get; set; }

		string SastProjectId { get; set; }

		string SastProjectName { get; set; }

		string SastServer { get; set; }
	}
}
