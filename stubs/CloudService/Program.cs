// Stand-in for the risk-analysis cloud service that the program's cloud client (ScaAppClient) talks to,
// written for this project. It answers the requests the client sends, listed below, and keeps projects,
// uploads and scans in memory; every answer follows from what was uploaded and from the data files.
//   POST /identity/connect/token                       form grant_type=password, scope=sca_api,
//        client_id=sca_resource_owner, username, password, acr_values=Tenant:<account>
//   GET  /risk-management/projects?name=N              {id, name} or 404
//   POST /risk-management/projects                     {Name, AssignedTeams} → 201 {id, name}
//   POST /api/uploads                                  {Config:[{Type:"sca"}]} → {url}
//   PUT  /uploads/{uploadId}                           the zip (raw body) → 200, empty
//   POST /api/scans                                    {Project:{Id, Type:"upload", Handler:{Url}}} → 201 {id}
//   GET  /risk-management/scans/{scanId}/status        {name: Scanning|Done|Failed, message}
//   GET  /risk-management/scans/{scanId}/RiskReportId  "<guid>"
//   GET  /risk-management/riskReports/{id}/summary     {riskReportId, high/medium/lowVulnerabilityCount,
//                                                       totalPackages, directPackages, createdOn}
//   GET  /risk-management/riskReports/{id}/warnings    [{warningCode, affectedFiles}]
//   POST /risk-management/manifests/{scanId}           multipart File, Filepath
//   GET  /policy-management/policy-evaluation?reportId=<scanId>   [{id, name, description, isViolated,
//                                                       rules:[{id, name, isViolated}], actions:{breakBuild}}]
//   GET  /risk-management/risk-reports/{scanId}/export?format=Json|Xml|Csv|Pdf&dataType[]=All|Packages|...
//   For tests (no token): GET /stand-in/scans, /stand-in/scans/{scanId}, /stand-in/scans/{scanId}/manifests,
//   /stand-in/scans/{scanId}/sast, /stand-in/requests.
// Listens on 127.0.0.1 only: --urls http://127.0.0.1:PORT (default http://127.0.0.1:5080); --data PATH
// names the data file (default cloud-data.json beside the program).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CloudService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

const string DefaultUrl = "http://127.0.0.1:5080";

var builder = WebApplication.CreateBuilder(args);

var urls = builder.Configuration["urls"];
if (string.IsNullOrWhiteSpace(urls))
{
    urls = DefaultUrl;
}

foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1")
    {
        Console.Error.WriteLine($"The cloud service stand-in listens on 127.0.0.1 only; refused address: {url}");
        return 2;
    }
}

builder.WebHost.UseUrls(urls);
builder.WebHost.ConfigureKestrel(_ => _.Limits.MaxRequestBodySize = 512L * 1024 * 1024);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var dataPath = builder.Configuration["data"];
var files = new DataFiles(string.IsNullOrWhiteSpace(dataPath) ? Path.Combine(AppContext.BaseDirectory, "cloud-data.json") : dataPath);
if (!File.Exists(files.DataPath))
{
    Console.Error.WriteLine($"Data file not found: {files.DataPath}");
    return 2;
}

var sessions = new ConcurrentDictionary<string, Session>();
var projects = new ConcurrentDictionary<Guid, Project>();
var uploads = new ConcurrentDictionary<Guid, Upload>();
var scans = new ConcurrentDictionary<Guid, Scan>();
var requestLog = new ConcurrentQueue<object>();
var projectLock = new object();

var app = builder.Build();

// Every request is printed and kept (the last 2000) for GET /stand-in/requests.
app.Use(async (context, next) =>
{
    await next();
    var request = context.Request;
    var line = $"{request.Method} {request.Path}{request.QueryString} -> {context.Response.StatusCode}";
    Console.WriteLine(line);
    requestLog.Enqueue(new { path = request.Path.Value, status = context.Response.StatusCode });
    while (requestLog.Count > 2000 && requestLog.TryDequeue(out _))
    {
    }
});

IResult Json(object value, int statusCode = StatusCodes.Status200OK)
{
    // Exactly "application/json" (no charset), as the client compares content types.
    return Results.Text(JsonSerializer.Serialize(value, Wire.Options), "application/json", null, statusCode);
}

IResult Error(int statusCode, string message)
{
    return Json(new { error = message }, statusCode);
}

Session Authorize(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    const string prefix = "Bearer ";
    if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
        !sessions.TryGetValue(header.Substring(prefix.Length).Trim(), out var session))
    {
        return null;
    }

    return session.ExpiresOn > DateTimeOffset.UtcNow ? session : null;
}

IResult Unauthorized()
{
    return Error(StatusCodes.Status401Unauthorized, "a valid, unexpired bearer token is required");
}

async Task<JsonElement?> ReadBody(HttpRequest request)
{
    try
    {
        using var document = await JsonDocument.ParseAsync(request.Body);
        return document.RootElement.Clone();
    }
    catch (JsonException)
    {
        return null;
    }
}

JsonElement? Prop(JsonElement? element, string name)
{
    if (element is not { ValueKind: JsonValueKind.Object } value)
    {
        return null;
    }

    foreach (var property in value.EnumerateObject())
    {
        if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
        {
            return property.Value;
        }
    }

    return null;
}

string Str(JsonElement? element) => element is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

Scan FindScan(string id, Session session)
{
    return Guid.TryParse(id, out var scanId) && scans.TryGetValue(scanId, out var scan) && scan.Tenant == session.Tenant ? scan : null;
}

Scan FindScanByReport(string id, Session session)
{
    return Guid.TryParse(id, out var reportId)
        ? scans.Values.FirstOrDefault(_ => _.Report?.Id == reportId && _.Tenant == session.Tenant)
        : null;
}

object ProjectWire(Project project) => new { id = project.Id, name = project.Name };

async Task RunScan(Scan scan, double durationSeconds, bool fail)
{
    try
    {
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, durationSeconds)));
        if (fail)
        {
            throw new ScanFailedException($"Scans of project '{scan.Project.Name}' are set to fail (failScansForProjects)");
        }

        var (results, sast) = ScanAnalysis.Unzip(scan.Upload.Content);
        scan.SastResults = sast;
        var data = files.Load();
        scan.Report = ScanAnalysis.Analyse(scan.Id, scan.Project.Name, results, files.LoadVulnerabilities(data), files.LoadLicenses(data));
        scan.Message = $"Scan finished: {scan.Report.Packages.Count} packages";
        scan.Status = "Done";
    }
    catch (Exception e)
    {
        scan.Message = e is ScanFailedException ? e.Message : $"The scan could not be completed: {e.Message}";
        scan.Status = "Failed";
    }

    Console.WriteLine($"scan {scan.Id} ({scan.Project.Name}): {scan.Status} - {scan.Message}");
}

// ---- Access control ----------------------------------------------------------------------------------

app.MapPost("/identity/connect/token", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Json(new { error = "invalid_request", error_description = "a form body is expected" }, StatusCodes.Status400BadRequest);
    }

    var form = await request.ReadFormAsync();
    IResult Fail(string error, string description) => Json(new { error, error_description = description }, StatusCodes.Status400BadRequest);
    if (form["grant_type"].ToString() != "password")
    {
        return Fail("unsupported_grant_type", "only grant_type=password is served");
    }

    if (form["client_id"].ToString() != "sca_resource_owner")
    {
        return Fail("invalid_client", "client_id must be sca_resource_owner");
    }

    if (!form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("sca_api"))
    {
        return Fail("invalid_scope", "scope must include sca_api");
    }

    var tenant = form["acr_values"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(_ => _.StartsWith("Tenant:", StringComparison.Ordinal)).Select(_ => _.Substring("Tenant:".Length)).FirstOrDefault();
    if (string.IsNullOrWhiteSpace(tenant))
    {
        return Fail("invalid_request", "acr_values must hold Tenant:<account>");
    }

    var data = files.Load();
    var account = data.Accounts.FirstOrDefault(_ => string.Equals(_.Name, tenant, StringComparison.OrdinalIgnoreCase));
    var user = account?.Users.FirstOrDefault(_ => string.Equals(_.Username, form["username"].ToString(), StringComparison.OrdinalIgnoreCase));
    if (user == null || user.Password != form["password"].ToString())
    {
        return Fail("invalid_grant", "invalid account, username or password");
    }

    var token = Guid.NewGuid().ToString("N");
    sessions[token] = new Session(account.Name, DateTimeOffset.UtcNow.AddSeconds(data.TokenLifetimeSeconds));
    return Json(new { access_token = token, token_type = "Bearer", expires_in = data.TokenLifetimeSeconds });
});

// ---- Projects ----------------------------------------------------------------------------------------

app.MapGet("/risk-management/projects", (HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var name = request.Query["name"].ToString();
    var project = projects.Values.FirstOrDefault(_ => _.Tenant == session.Tenant && string.Equals(_.Name, name, StringComparison.OrdinalIgnoreCase));
    return project == null ? Error(StatusCodes.Status404NotFound, $"no project named '{name}'") : Json(ProjectWire(project));
});

app.MapPost("/risk-management/projects", async (HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var body = await ReadBody(request);
    var name = Str(Prop(body, "Name"))?.Trim();
    if (string.IsNullOrEmpty(name))
    {
        return Error(StatusCodes.Status400BadRequest, "the body must be {Name, AssignedTeams} with a non-empty Name");
    }

    lock (projectLock)
    {
        if (projects.Values.Any(_ => _.Tenant == session.Tenant && string.Equals(_.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return Error(StatusCodes.Status409Conflict, $"a project named '{name}' exists");
        }

        var project = new Project { Id = Guid.NewGuid(), Tenant = session.Tenant, Name = name };
        projects[project.Id] = project;
        return Json(ProjectWire(project), StatusCodes.Status201Created);
    }
});

// ---- Uploads and scans -------------------------------------------------------------------------------

app.MapPost("/api/uploads", async (HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var config = Prop(await ReadBody(request), "Config");
    if (config is not { ValueKind: JsonValueKind.Array } configs || !configs.EnumerateArray().Any(_ => string.Equals(Str(Prop(_, "Type")), "sca", StringComparison.OrdinalIgnoreCase)))
    {
        return Error(StatusCodes.Status400BadRequest, "the body must be {Config:[{Type:\"sca\"}]}");
    }

    var id = Guid.NewGuid();
    var upload = new Upload { Tenant = session.Tenant, Url = $"{request.Scheme}://{request.Host}/uploads/{id}" };
    uploads[id] = upload;
    return Json(new { url = upload.Url });
});

// The upload link works like a pre-signed address: the id is the permission, no token needed.
app.MapPut("/uploads/{uploadId}", async (string uploadId, HttpRequest request) =>
{
    if (!Guid.TryParse(uploadId, out var id) || !uploads.TryGetValue(id, out var upload))
    {
        return Error(StatusCodes.Status404NotFound, $"no upload link '{uploadId}'");
    }

    using var content = new MemoryStream();
    await request.Body.CopyToAsync(content);
    if (content.Length == 0)
    {
        return Error(StatusCodes.Status400BadRequest, "the upload body is empty");
    }

    upload.Content = content.ToArray();
    return Results.Ok();
});

app.MapPost("/api/scans", async (HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var project = Prop(await ReadBody(request), "Project");
    var projectId = Str(Prop(project, "Id"));
    var type = Str(Prop(project, "Type"));
    var url = Str(Prop(Prop(project, "Handler"), "Url"));
    if (projectId == null || type == null || url == null)
    {
        return Error(StatusCodes.Status400BadRequest, "the body must be {Project:{Id, Type:\"upload\", Handler:{Url}}}");
    }

    if (!Guid.TryParse(projectId, out var pid) || !projects.TryGetValue(pid, out var target) || target.Tenant != session.Tenant)
    {
        return Error(StatusCodes.Status404NotFound, $"no project with id '{projectId}'");
    }

    if (!string.Equals(type, "upload", StringComparison.OrdinalIgnoreCase))
    {
        return Error(StatusCodes.Status400BadRequest, $"project type '{type}' is not served; only 'upload'");
    }

    var upload = Uri.TryCreate(url, UriKind.Absolute, out var uri) && Guid.TryParse(uri.Segments.LastOrDefault(), out var uid) && uploads.TryGetValue(uid, out var found) && found.Tenant == session.Tenant && found.Url == url
        ? found
        : null;
    if (upload == null)
    {
        return Error(StatusCodes.Status400BadRequest, $"'{url}' is not an upload link this service gave out");
    }

    var data = files.Load();
    var scan = new Scan { Id = Guid.NewGuid(), Tenant = session.Tenant, Project = target, Upload = upload };
    scans[scan.Id] = scan;
    var fail = data.FailScansForProjects.Any(_ => string.Equals(_, target.Name, StringComparison.OrdinalIgnoreCase));
    _ = Task.Run(() => RunScan(scan, data.ScanDurationSeconds, fail));
    return Json(new { id = scan.Id }, StatusCodes.Status201Created);
});

app.MapGet("/risk-management/scans/{scanId}/status", (string scanId, HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var scan = FindScan(scanId, session);
    return scan == null ? Error(StatusCodes.Status404NotFound, $"no scan '{scanId}'") : Json(new { name = scan.Status, message = scan.Message });
});

app.MapGet("/risk-management/scans/{scanId}/RiskReportId", (string scanId, HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var scan = FindScan(scanId, session);
    if (scan?.Report == null)
    {
        return Error(StatusCodes.Status404NotFound, scan == null ? $"no scan '{scanId}'" : $"scan {scanId} is {scan.Status} and has no risk report");
    }

    return Json(scan.Report.Id.ToString());
});

// ---- Risk reports ------------------------------------------------------------------------------------

app.MapGet("/risk-management/riskReports/{reportId}/summary", (string reportId, HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var scan = FindScanByReport(reportId, session);
    return scan == null ? Error(StatusCodes.Status404NotFound, $"no risk report '{reportId}'") : Json(scan.Report.Summary());
});

app.MapGet("/risk-management/riskReports/{reportId}/warnings", (string reportId, HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var scan = FindScanByReport(reportId, session);
    return scan == null
        ? Error(StatusCodes.Status404NotFound, $"no risk report '{reportId}'")
        : Json(scan.Report.Warnings.Select(_ => new { warningCode = _.WarningCode, affectedFiles = _.AffectedFiles }));
});

app.MapPost("/risk-management/manifests/{scanId}", async (string scanId, HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    if (!request.HasFormContentType)
    {
        return Error(StatusCodes.Status400BadRequest, "a multipart body with File and Filepath is expected");
    }

    var scan = FindScan(scanId, session);
    if (scan == null)
    {
        return Error(StatusCodes.Status404NotFound, $"no scan '{scanId}'");
    }

    var form = await request.ReadFormAsync();
    var filepath = form["Filepath"].ToString();
    if (form.Files.GetFile("File") == null || string.IsNullOrWhiteSpace(filepath))
    {
        return Error(StatusCodes.Status400BadRequest, "a multipart part named File and a form field named Filepath are required");
    }

    scan.Manifests.Enqueue(new Manifest { Filepath = filepath });
    return Results.Ok();
});

app.MapGet("/risk-management/risk-reports/{scanId}/export", (string scanId, HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var scan = FindScan(scanId, session);
    if (scan?.Report == null)
    {
        return Error(StatusCodes.Status404NotFound, scan == null ? $"no scan '{scanId}'" : $"scan {scanId} is {scan.Status} and has no risk report");
    }

    var format = request.Query["format"].ToString();
    if (!ReportRenderer.ContentTypes.TryGetValue(format, out var contentType))
    {
        return Error(StatusCodes.Status400BadRequest, $"format must be one of {string.Join(", ", ReportRenderer.ContentTypes.Keys)}");
    }

    var dataTypes = request.Query["dataType[]"].Where(_ => !string.IsNullOrEmpty(_)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    if (dataTypes.Count == 0)
    {
        dataTypes.Add("All");
    }

    return Results.Bytes(ReportRenderer.Render(scan.Report, format, dataTypes), contentType);
});

// ---- Policies ----------------------------------------------------------------------------------------

app.MapGet("/policy-management/policy-evaluation", (HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null)
    {
        return Unauthorized();
    }

    var reportId = request.Query["reportId"].ToString();
    var scan = FindScan(reportId, session);
    if (scan?.Report == null)
    {
        return Error(StatusCodes.Status404NotFound, scan == null ? $"no scan '{reportId}'" : $"scan {reportId} is {scan.Status} and has no risk report");
    }

    var report = scan.Report;
    var policies = files.LoadPolicies(files.Load()).Where(_ => _.AppliesTo(scan.Project.Name)).ToList();
    var unknown = policies.SelectMany(p => p.Rules.Where(r => report.Field(r.Field) == null).Select(r => $"{p.Name}/{r.Name}: '{r.Field}'")).ToList();
    if (unknown.Count > 0)
    {
        return Error(StatusCodes.Status500InternalServerError, $"policies name unknown summary fields: {string.Join("; ", unknown)}");
    }

    return Json(policies.Select(p =>
    {
        var rules = p.Rules.Select(r => new
        {
            id = r.Id ?? Wire.StableGuid($"{p.Id}/{r.Name}"),
            name = r.Name,
            isViolated = report.Field(r.Field) > r.Max
        }).ToList();
        return new
        {
            id = p.Id, name = p.Name, description = p.Description, isViolated = rules.Any(_ => _.isViolated),
            rules, actions = new { breakBuild = p.Actions?.BreakBuild ?? false }
        };
    }));
});

// ---- For tests: what arrived ---------------------------------------------------------------------------

Scan AnyScan(string id) => Guid.TryParse(id, out var scanId) && scans.TryGetValue(scanId, out var scan) ? scan : null;

object ScanWire(Scan scan) => new { id = scan.Id, status = scan.Status };

app.MapGet("/stand-in/scans", () => Json(scans.Values.Select(ScanWire)));

app.MapGet("/stand-in/scans/{scanId}", (string scanId) =>
    AnyScan(scanId) is { } scan ? Json(ScanWire(scan)) : Error(StatusCodes.Status404NotFound, $"no scan '{scanId}'"));

app.MapGet("/stand-in/scans/{scanId}/manifests", (string scanId) =>
    AnyScan(scanId) is { } scan ? Json(scan.Manifests.ToList()) : Error(StatusCodes.Status404NotFound, $"no scan '{scanId}'"));

app.MapGet("/stand-in/scans/{scanId}/sast", (string scanId) =>
    AnyScan(scanId) is { SastResults: { } sast } ? Results.Bytes(sast, "application/json") : Error(StatusCodes.Status404NotFound, $"no SAST results for scan '{scanId}' (unknown, not finished, or none in the zip)"));

app.MapGet("/stand-in/requests", () => Json(requestLog.ToList()));

await app.RunAsync();
return 0;
