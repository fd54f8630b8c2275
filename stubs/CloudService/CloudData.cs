// Stand-in for the risk-analysis cloud service that the program's cloud client (ScaAppClient) talks to,
// written for this project. This file: the data files beside the stand-in (read again at every use, so a
// test may rewrite them while it runs) and the records it keeps in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CloudService
{
    public static class Wire
    {
        /// <summary>camelCase out, any case in; data files may hold comments and trailing commas.</summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        public static readonly JsonSerializerOptions Indented = new JsonSerializerOptions(Options) { WriteIndented = true };

        public static T Read<T>(string path) where T : new()
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }

        /// <summary>A GUID that is always the same for the same text (for ids the data files leave out).</summary>
        public static Guid StableGuid(string text)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }

    /// <summary>cloud-data.json: accounts with users, token lifetime, scan duration, failing projects.</summary>
    public sealed class CloudData
    {
        public int TokenLifetimeSeconds { get; set; } = 3600;

        public double ScanDurationSeconds { get; set; } = 1;

        public List<AccountData> Accounts { get; set; } = new List<AccountData>();

        /// <summary>Scans of these projects (by name, any case) end Failed.</summary>
        public List<string> FailScansForProjects { get; set; } = new List<string>();

        public string VulnerabilitiesFile { get; set; } = "vulnerabilities.json";

        public string PoliciesFile { get; set; } = "policies.json";

        public string LicensesFile { get; set; } = "licenses.json";
    }

    public sealed class AccountData
    {
        public string Name { get; set; }

        public List<UserData> Users { get; set; } = new List<UserData>();
    }

    public sealed class UserData
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }

    /// <summary>policies.json: policies evaluated against a report summary.</summary>
    public sealed class PolicyFile
    {
        public List<PolicyData> Policies { get; set; } = new List<PolicyData>();
    }

    public sealed class PolicyData
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>Project names the policy applies to; absent, empty or "*" means every project.</summary>
        public List<string> Projects { get; set; } = new List<string>();

        public ActionsData Actions { get; set; } = new ActionsData();

        public List<RuleData> Rules { get; set; } = new List<RuleData>();

        public bool AppliesTo(string projectName)
        {
            return Projects == null || Projects.Count == 0 ||
                   Projects.Any(_ => _ == "*" || string.Equals(_, projectName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class ActionsData
    {
        public bool BreakBuild { get; set; }
    }

    public sealed class RuleData
    {
        public Guid? Id { get; set; }

        public string Name { get; set; }

        /// <summary>A summary field: highVulnerabilityCount, mediumVulnerabilityCount, lowVulnerabilityCount, totalPackages, directPackages.</summary>
        public string Field { get; set; }

        /// <summary>The rule is violated when the field exceeds this.</summary>
        public double Max { get; set; }
    }

    /// <summary>Where the data files are: the one given (or beside the program), the others named in it.</summary>
    public sealed class DataFiles
    {
        public DataFiles(string dataPath)
        {
            DataPath = Path.GetFullPath(dataPath);
        }

        public string DataPath { get; }

        public CloudData Load()
        {
            return Wire.Read<CloudData>(DataPath);
        }

        /// <summary>
        /// A relative name is looked up beside the data file, then beside the program, so a test may write
        /// its own cloud-data.json and keep the shipped vulnerability, policy and licence files.
        /// </summary>
        public string Resolve(string fileName)
        {
            if (Path.IsPathRooted(fileName))
            {
                return fileName;
            }

            var besideData = Path.Combine(Path.GetDirectoryName(DataPath) ?? ".", fileName);
            var besideProgram = Path.Combine(AppContext.BaseDirectory, fileName);
            return File.Exists(besideData) || !File.Exists(besideProgram) ? besideData : besideProgram;
        }

        /// <summary>vulnerabilities.json: "name@version" → a severity or a list of severities (one per vulnerability).</summary>
        public Dictionary<string, List<string>> LoadVulnerabilities(CloudData data)
        {
            var path = Resolve(data.VulnerabilitiesFile);
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return result;
            }

            var raw = Wire.Read<Dictionary<string, JsonElement>>(path);
            foreach (var (key, value) in raw)
            {
                var severities = value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray().Select(_ => _.GetString()).ToList()
                    : new List<string> { value.GetString() };
                foreach (var severity in severities)
                {
                    if (Severity.Normalise(severity) == null)
                    {
                        throw new InvalidDataException($"{path}: '{key}' has severity '{severity}', expected High, Medium or Low");
                    }
                }

                result[key] = severities.Select(Severity.Normalise).ToList();
            }

            return result;
        }

        /// <summary>licenses.json: "name@version" or "name" → licence name.</summary>
        public Dictionary<string, string> LoadLicenses(CloudData data)
        {
            var path = Resolve(data.LicensesFile);
            return File.Exists(path)
                ? new Dictionary<string, string>(Wire.Read<Dictionary<string, string>>(path), StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public List<PolicyData> LoadPolicies(CloudData data)
        {
            var path = Resolve(data.PoliciesFile);
            return File.Exists(path) ? Wire.Read<PolicyFile>(path).Policies : new List<PolicyData>();
        }
    }

    public static class Severity
    {
        public static readonly string[] Order = { "High", "Medium", "Low" };

        public static string Normalise(string severity)
        {
            return Order.FirstOrDefault(_ => string.Equals(_, severity?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The highest of the given severities, or null for none.</summary>
        public static string Highest(IEnumerable<string> severities)
        {
            var list = severities.ToList();
            return Order.FirstOrDefault(list.Contains);
        }
    }

    // ---- In memory -------------------------------------------------------------------------------------

    public sealed record Session(string Tenant, DateTimeOffset ExpiresOn);

    public sealed class Project
    {
        public Guid Id { get; init; }
        public string Tenant { get; init; }
        public string Name { get; init; }
    }

    public sealed class Upload
    {
        public string Tenant { get; init; }
        public string Url { get; init; }
        public byte[] Content { get; set; }
    }

    public sealed class Manifest
    {
        public string Filepath { get; init; }
    }

    public sealed class Scan
    {
        public Guid Id { get; init; }
        public string Tenant { get; init; }
        public Project Project { get; init; }
        public Upload Upload { get; init; }
        public volatile string Status = "Scanning";
        public string Message { get; set; } = "The scan is running";
        public RiskReport Report { get; set; }
        public byte[] SastResults { get; set; }
        public ConcurrentQueue<Manifest> Manifests { get; } = new ConcurrentQueue<Manifest>();
    }

    public sealed class RiskReport
    {
        public Guid Id { get; init; }
        public Guid ScanId { get; init; }
        public string ProjectName { get; init; }
        public DateTimeOffset CreatedOn { get; init; }
        public List<PackageRecord> Packages { get; init; } = new List<PackageRecord>();
        public List<WarningRecord> Warnings { get; init; } = new List<WarningRecord>();

        public int Count(string severity) => Packages.Sum(_ => _.Severities.Count(s => s == severity));

        public object Summary()
        {
            return new
            {
                riskReportId = Id.ToString(),
                highVulnerabilityCount = Count("High"),
                mediumVulnerabilityCount = Count("Medium"),
                lowVulnerabilityCount = Count("Low"),
                totalPackages = Packages.Count,
                directPackages = Packages.Count(_ => _.IsDirect),
                createdOn = CreatedOn
            };
        }

        /// <summary>The summary field a policy rule names, or null when there is no such field.</summary>
        public double? Field(string name)
        {
            return name?.Trim().ToLowerInvariant() switch
            {
                "highvulnerabilitycount" => Count("High"),
                "mediumvulnerabilitycount" => Count("Medium"),
                "lowvulnerabilitycount" => Count("Low"),
                "totalpackages" => Packages.Count,
                "directpackages" => Packages.Count(_ => _.IsDirect),
                _ => null
            };
        }
    }

    public sealed class PackageRecord
    {
        public string Name { get; init; }
        public string Version { get; init; }
        public bool IsDirect { get; set; }
        public bool IsDevelopment { get; set; }
        public SortedSet<string> ResolvingModuleTypes { get; } = new SortedSet<string>(StringComparer.Ordinal);
        public SortedSet<string> PackageManagerFiles { get; } = new SortedSet<string>(StringComparer.Ordinal);
        public List<string> Severities { get; set; } = new List<string>();
        public string License { get; set; }
        public string HighestSeverity => Severity.Highest(Severities);
    }

    public sealed record WarningRecord(string WarningCode, List<string> AffectedFiles);
}
