/*
 * Holds a single mutable Guid that identifies a scan.
 */
using System;

namespace ScaAppClient.ServiceClients.ScanService.DTO
{
	
	public sealed class ScanDto
	{
		public Guid ScanId { get; set; }
	}
}
