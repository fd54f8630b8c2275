/*
 * Read-only project reply. The private JsonConstructor lets Newtonsoft.Json fill the getter-only
 * Id and Name from the matching JSON fields.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.ScaAppClient
{
	public sealed class ProjectDto
	{
		public Guid Id { get; }
		public string Name { get; }

		[JsonConstructor]
		private ProjectDto(Guid id, string name)
		{
			Id = id;
			Name = name;
		}
	}
}
