/*
 * Groups a source resolver result, SAST result string and scan identifier, all passed to the
 * constructor.
 */
using System;
using Peldera.SourceResolver;

namespace ScaAppClient.ServiceClients.ScanService.DTO
{
	public sealed class StartProjectScanDto
	{

		public StartProjectScanDto(SourceResolverResult sourceResolverResult, string sastResultString,Guid scanId)
		{
			SourceResolverResult = sourceResolverResult;
			SastResultString = sastResultString;
			ScanId = scanId;
		}

		public SourceResolverResult SourceResolverResult { get; set; }

		public Guid ScanId { get; set; }

		/// <summary>
		/// Getter-only, unlike the other two properties, so only the constructor assigns it.
		/// </summary>
		public string SastResultString { get; }
	}
}
