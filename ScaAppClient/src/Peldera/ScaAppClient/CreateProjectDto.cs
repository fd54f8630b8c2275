/*
 * Request body for creating a project: a required name plus optional team names to assign.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Peldera.ScaAppClient
{
	public sealed class CreateProjectDto
	{
		[Required]
		public string Name { get; set; }
		public IReadOnlyCollection<string> AssignedTeams { get; set; }
	}
}
