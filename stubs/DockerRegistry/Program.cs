// Stand-in for Docker Hub's token service and image registry, written for this project. At start it builds
// the images of the folder beside it: images/<repository>/<tag>/layer-<n>/ holds the files of layer n (1 is
// the base layer), served as a gzip'd tar blob named by its sha256. It answers what the resolver calls:
//   GET /token?service=S&scope=repository:NAME:ACTIONS   {token, access_token}
//   GET /v2/NAME/manifests/TAG                           schema 1 manifest: fsLayers, newest layer first
//   GET /v2/NAME/blobs/DIGEST                            a layer
// The /v2 calls need "Authorization: Bearer <token>" (401 otherwise); an unknown image or blob gives 404.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
var manifests = new Dictionary<string, object>();
var blobs = new Dictionary<string, byte[]>();
var root = Path.Combine(AppContext.BaseDirectory, "images");
foreach (var image in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Where(folder => Directory.Exists(Path.Combine(folder, "layer-1"))))
{
    var layers = Directory.GetDirectories(image, "layer-*").OrderByDescending(layer => int.Parse(Path.GetFileName(layer)["layer-".Length..]))
        .Select(layer =>
        {
            var blob = Pack(layer);
            var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(blob));
            blobs[digest] = blob;
            return new {blobSum = digest};
        })
        .ToList();
    var name = Path.GetRelativePath(root, Path.GetDirectoryName(image)!).Replace('\\', '/');
    var tag = Path.GetFileName(image);
    manifests[$"{name}:{tag}"] = new {schemaVersion = 1, name, tag, fsLayers = layers};
}

var app = WebApplication.Create(args);
app.MapGet("/token", () => Results.Json(new {token, access_token = token}));
app.MapGet("/v2/{**path}", (HttpContext context, string path) =>
{
    if (!context.Request.Headers.Authorization.ToString().Equals("Bearer " + token, StringComparison.OrdinalIgnoreCase))
    {
        return Results.Json(new {errors = new[] {new {code = "UNAUTHORIZED"}}}, statusCode: 401);
    }

    // NAME may hold slashes (library/debian).
    var parts = path.Split('/');
    var kind = parts.Length > 2 ? parts[^2] : "";
    if (kind == "manifests" && manifests.TryGetValue($"{string.Join('/', parts.SkipLast(2))}:{parts[^1]}", out var manifest))
    {
        return Results.Json(manifest, contentType: "application/vnd.docker.distribution.manifest.v1+json");
    }

    return kind == "blobs" && blobs.TryGetValue(parts[^1], out var blob)
        ? Results.Bytes(blob, "application/octet-stream")
        : Results.Json(new {errors = new[] {new {code = kind == "blobs" ? "BLOB_UNKNOWN" : "MANIFEST_UNKNOWN"}}}, statusCode: 404);
});
app.Run();

// A layer's files as a gzip'd tar, named relative to the layer as image layers name them (etc/os-release).
static byte[] Pack(string layer)
{
    using var output = new MemoryStream();
    using (var tar = new TarWriter(new GZipStream(output, CompressionLevel.Optimal, true), TarEntryFormat.Ustar))
    {
        foreach (var file in Directory.GetFiles(layer, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            tar.WriteEntry(file, Path.GetRelativePath(layer, file).Replace('\\', '/'));
        }
    }

    return output.ToArray();
}
