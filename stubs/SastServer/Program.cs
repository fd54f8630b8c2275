// Stand-in for the SAST server that Peldera.SastCorrelationInfra talks to, written for this project.
// Speaks the small JSON protocol that library defines, from the data file beside it (or --data PATH):
//   POST /auth/token                              form grant_type=password, username, password
//   GET  /projects?name=N  |  GET /projects/{id}  project {id, name}
//   GET  /projects/{id}/scans?status=S&last=N     the N newest scans with status S
//   GET  /scans/{id}/results                      results of a finished scan: {scanId, queries}
// Listens on 127.0.0.1 only: --urls http://127.0.0.1:PORT (default http://127.0.0.1:5081).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SastServer;

const string DefaultUrl = "http://127.0.0.1:5081";
var tokenLifetime = TimeSpan.FromHours(1);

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
        Console.Error.WriteLine($"The SAST server stand-in listens on 127.0.0.1 only; refused address: {url}");
        return 2;
    }
}

builder.WebHost.UseUrls(urls);

var dataPath = builder.Configuration["data"];
if (string.IsNullOrWhiteSpace(dataPath))
{
    dataPath = Path.Combine(AppContext.BaseDirectory, "sast-data.json");
}

dataPath = Path.GetFullPath(dataPath);
if (!File.Exists(dataPath))
{
    Console.Error.WriteLine($"Data file not found: {dataPath}");
    return 2;
}

var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
var failuresServed = new ConcurrentDictionary<long, int>();

var app = builder.Build();

IResult Error(int statusCode, string message)
{
    return Results.Json(new { error = message }, statusCode: statusCode);
}

bool IsAuthorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    const string prefix = "Bearer ";
    if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
    {
        return false;
    }

    return tokens.TryGetValue(header.Substring(prefix.Length).Trim(), out var expiresOn) && expiresOn > DateTimeOffset.UtcNow;
}

object ToWire(SastProject project)
{
    return new { id = project.Id, name = project.Name };
}

app.MapPost("/auth/token", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Error(StatusCodes.Status400BadRequest, "a form body is expected");
    }

    var form = await request.ReadFormAsync();
    if (!string.Equals(form["grant_type"].ToString(), "password", StringComparison.Ordinal))
    {
        return Error(StatusCodes.Status400BadRequest, "unsupported_grant_type");
    }

    var userName = form["username"].ToString();
    var password = form["password"].ToString();
    var data = SastData.Load(dataPath);
    if (!data.Users.Any(_ => string.Equals(_.UserName, userName, StringComparison.Ordinal) && string.Equals(_.Password, password, StringComparison.Ordinal)))
    {
        return Error(StatusCodes.Status401Unauthorized, "invalid_grant: wrong user name or password");
    }

    var token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTimeOffset.UtcNow.Add(tokenLifetime);

    return Results.Json(new { access_token = token });
});

app.MapGet("/projects", (HttpRequest request) =>
{
    if (!IsAuthorized(request))
    {
        return Error(StatusCodes.Status401Unauthorized, "a valid bearer token is required");
    }

    var name = request.Query["name"].ToString();
    var project = SastData.Load(dataPath).Projects.FirstOrDefault(_ => string.Equals(_.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    return project == null ? Error(StatusCodes.Status404NotFound, $"no project named '{name}'") : Results.Json(ToWire(project));
});

app.MapGet("/projects/{id}", (string id, HttpRequest request) =>
{
    if (!IsAuthorized(request))
    {
        return Error(StatusCodes.Status401Unauthorized, "a valid bearer token is required");
    }

    var project = long.TryParse(id, out var projectId) ? SastData.Load(dataPath).FindProject(projectId) : null;

    return project == null ? Error(StatusCodes.Status404NotFound, $"no project with id '{id}'") : Results.Json(ToWire(project));
});

app.MapGet("/projects/{id}/scans", (string id, HttpRequest request) =>
{
    if (!IsAuthorized(request))
    {
        return Error(StatusCodes.Status401Unauthorized, "a valid bearer token is required");
    }

    var data = SastData.Load(dataPath);
    var project = long.TryParse(id, out var projectId) ? data.FindProject(projectId) : null;
    if (project == null)
    {
        return Error(StatusCodes.Status404NotFound, $"no project with id '{id}'");
    }

    var status = request.Query["status"].ToString();
    var last = int.Parse(request.Query["last"].ToString());
    var scans = data.Scans
        .Where(_ => _.ProjectId == project.Id && string.Equals(_.Status, status, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(_ => _.FinishedOn)
        .ThenByDescending(_ => _.Id)
        .Take(last)
        .Select(_ => new { id = _.Id, status = _.Status, finishedOn = _.FinishedOn });

    return Results.Json(scans);
});

app.MapGet("/scans/{id}/results", (string id, HttpRequest request) =>
{
    if (!IsAuthorized(request))
    {
        return Error(StatusCodes.Status401Unauthorized, "a valid bearer token is required");
    }

    var data = SastData.Load(dataPath);
    var scan = long.TryParse(id, out var scanId) ? data.Scans.FirstOrDefault(_ => _.Id == scanId) : null;
    if (scan == null)
    {
        return Error(StatusCodes.Status404NotFound, $"no scan with id '{id}'");
    }

    if (failuresServed.AddOrUpdate(scan.Id, 1, (_, served) => served + 1) <= scan.FailFirst)
    {
        return Error(StatusCodes.Status503ServiceUnavailable, "results are temporarily unavailable");
    }

    return Results.Json(new { scanId = scan.Id, queries = scan.Queries });
});

await app.RunAsync();

return 0;
