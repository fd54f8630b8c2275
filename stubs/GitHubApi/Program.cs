// Stand-in for the GitHub REST API that Carthage resolution calls through Octokit, and for Carthage binary
// specs, written for this project. Serves the repositories of its data file (github-data.json beside it, or
// --data PATH) in the JSON fields Octokit reads:
//   GET /repos/{owner}/{name}                              repository {id, name, full_name, default_branch}
//   GET /repositories/{id}/tags, /branches                 [{name, commit{sha}}]
//   GET /repositories/{id}/releases                        [{id, tag_name, published_at}], one per tag
//   GET /repositories/{id}/contents/?ref=REF               the files at a branch or tag [{name, path, type}]
//   GET /repos/{owner}/{name}/contents/{path}?ref=REF      a file's bytes (the raw media type)
//   GET /binaries/{name}.json                              a binary spec, "{base}" standing for this server
// Unknown things are 404 {"message":"Not Found"}. Listens on 127.0.0.1 only: --urls http://127.0.0.1:PORT
// (default http://127.0.0.1:5083).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5083";
if (urls.Split(';').Any(url => !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1"))
{
    Console.Error.WriteLine($"The GitHub API stand-in listens on 127.0.0.1 only; refused: {urls}");
    return 2;
}

builder.WebHost.UseUrls(urls);
var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "github-data.json");
var data = JsonNode.Parse(File.ReadAllText(dataPath),
    documentOptions: new JsonDocumentOptions {CommentHandling = JsonCommentHandling.Skip})!;
var repositories = data["repositories"]!.AsArray().Select(r => r!.AsObject()).ToList();
var app = builder.Build();

IResult NotFound() => Results.Json(new {message = "Not Found"}, statusCode: StatusCodes.Status404NotFound);
string Sha(JsonObject repository, string reference) =>
    Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes($"{repository["owner"]}/{repository["name"]}@{reference}")));
string[] Branches(JsonObject repository) => repository["branches"]!.AsArray().Select(b => (string) b!).ToArray();
string[] Tags(JsonObject repository) => repository["refs"]!.AsObject().Select(r => r.Key).Except(Branches(repository)).ToArray();
JsonObject ByName(string owner, string name) =>
    repositories.FirstOrDefault(r => string.Equals($"{r["owner"]}/{r["name"]}", $"{owner}/{name}", StringComparison.OrdinalIgnoreCase));
JsonObject ById(long id) => repositories.FirstOrDefault(r => (long) r["id"]! == id);
JsonObject Files(JsonObject repository, string reference) =>
    repository["refs"]![reference ?? (string) repository["defaultBranch"]!]?.AsObject();
object Refs(JsonObject repository, string[] names) => names.Select(name => new {name, commit = new {sha = Sha(repository, name)}});

app.MapGet("/repos/{owner}/{name}", (string owner, string name) => ByName(owner, name) is { } r
    ? Results.Json(new {id = (long) r["id"]!, name = (string) r["name"], full_name = $"{r["owner"]}/{r["name"]}",
        default_branch = (string) r["defaultBranch"]})
    : NotFound());
app.MapGet("/repositories/{id:long}/tags", (long id) =>
    ById(id) is { } r ? Results.Json(Refs(r, Tags(r).Reverse().ToArray())) : NotFound());
app.MapGet("/repositories/{id:long}/branches", (long id) =>
    ById(id) is { } r ? Results.Json(Refs(r, Branches(r))) : NotFound());
app.MapGet("/repositories/{id:long}/releases", (long id) => ById(id) is { } r
    ? Results.Json(Tags(r).Select((tag, index) =>
        new {id = id * 100 + index, tag_name = tag, published_at = new DateTimeOffset(2024, 1, 1 + index, 0, 0, 0, TimeSpan.Zero)}).Reverse())
    : NotFound());
app.MapGet("/repositories/{id:long}/contents/", (long id, string @ref) => ById(id) is { } r && Files(r, @ref) is { } files
    ? Results.Json(files.Select(file => new {name = file.Key, path = file.Key, type = "file"}))
    : NotFound());
app.MapGet("/repos/{owner}/{name}/contents/{path}", (string owner, string name, string path, string @ref) =>
    ByName(owner, name) is { } r && Files(r, @ref)?[path] is { } content
        ? Results.Bytes(Encoding.UTF8.GetBytes((string) content!), "application/vnd.github.v3.raw")
        : NotFound());
app.MapGet("/binaries/{file}", (HttpRequest request, string file) =>
    file.EndsWith(".json") && data["binaries"]?[file[..^5]] is { } spec
    ? Results.Text(spec.ToJsonString().Replace("{base}", $"{request.Scheme}://{request.Host}"), "application/json")
    : NotFound());

app.Run();
return 0;
