// Stand-in for the SAST server that Peldera.SastCorrelationInfra talks to, written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SastServer
{
    /// <summary>
    /// The contents of the data file: users, projects and their scans with results. The file is read
    /// again at every request, so it may be changed while the server runs.
    /// </summary>
    public sealed class SastData
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        public List<SastUser> Users { get; set; } = new List<SastUser>();

        public List<SastProject> Projects { get; set; } = new List<SastProject>();

        public List<SastScan> Scans { get; set; } = new List<SastScan>();

        /// <summary>
        /// Reads the file; a "finishedMinutesAgo" of a scan becomes its finish date counted from now.
        /// </summary>
        public static SastData Load(string path)
        {
            var data = JsonSerializer.Deserialize<SastData>(File.ReadAllText(path), Options) ?? new SastData();
            var utcNow = DateTimeOffset.UtcNow;
            var now = new DateTimeOffset(utcNow.Ticks - utcNow.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
            foreach (var scan in data.Scans)
            {
                if (scan.FinishedMinutesAgo != null)
                {
                    scan.FinishedOn = now.AddMinutes(-scan.FinishedMinutesAgo.Value);
                }
            }

            return data;
        }

        public SastProject FindProject(long id)
        {
            return Projects.FirstOrDefault(_ => _.Id == id);
        }
    }

    public sealed class SastUser
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public sealed class SastProject
    {
        public long Id { get; set; }

        public string Name { get; set; }
    }

    public sealed class SastScan
    {
        public long Id { get; set; }

        public long ProjectId { get; set; }

        /// <summary>
        /// Finished, Running or Failed; only finished scans have results.
        /// </summary>
        public string Status { get; set; }

        public DateTimeOffset? FinishedOn { get; set; }

        /// <summary>
        /// Instead of <see cref="FinishedOn"/>: finished this many minutes before the request.
        /// </summary>
        public double? FinishedMinutesAgo { get; set; }

        /// <summary>
        /// The first this many requests for the results get 503, to try retries.
        /// </summary>
        public int FailFirst { get; set; }

        /// <summary>
        /// The results, one entry per query, sent as they stand in the file.
        /// </summary>
        public List<JsonElement> Queries { get; set; } = new List<JsonElement>();
    }
}
