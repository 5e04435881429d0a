// Stand-in for the Google Drive v3 API server, with the userinfo and generate_204 answers. It keeps
// the files in memory and answers what the Google client sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CloudStandIn
{
public class DriveStandIn
{
    private const string FolderType = "application/vnd.google-apps.folder";
    private const int PageSize = 2;

    private class DriveFile
    {
        public string Id, Name, MimeType;
        public List<string> Parents = new List<string> { "root" };
        public bool Trashed;
        public byte[] Content = new byte[0];
    }

    private readonly Dictionary<string, DriveFile> files = new Dictionary<string, DriveFile>();
    private readonly Dictionary<string, (DriveFile file, MemoryStream content)> uploads =
        new Dictionary<string, (DriveFile, MemoryStream)>();
    private int lastId;

    /// <summary>
    /// Serves on url, e.g. "http://127.0.0.1:8080" (port 0 takes a free one), until stopped.
    /// </summary>
    public static WebApplication Start(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Services.AddRequestDecompression();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var gate = new SemaphoreSlim(1);
        app.Use(async (context, next) =>
        {
            // Any text after Bearer is let in; Google's servers check the token and answer 401
            // when it is not valid.
            if (context.Request.Path != "/generate_204" && !context.Request.Headers.Authorization.ToString().StartsWith("Bearer "))
            {
                context.Response.StatusCode = 401;
                return;
            }
            await gate.WaitAsync();
            try
            {
                await next();
            }
            finally
            {
                gate.Release();
            }
        });
        app.UseRequestDecompression();
        new DriveStandIn().Map(app);
        app.Start();
        return app;
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/generate_204", () => Results.StatusCode(204));
        app.MapGet("/oauth2/v2/userinfo", () => Results.Json(new { email = SignInStandIn.Email }));
        // Neither pageSize nor fields is read: a page always holds two files and every answer has
        // the same fields, while the Drive API honours both.
        app.MapGet("/files", (string q, string pageToken) => List(q, pageToken));
        app.MapPost("/files", async (HttpRequest request) => Save(new DriveFile(), await Read(request), null));
        app.MapPatch("/files/{id}", async (string id, HttpRequest request) =>
            files.TryGetValue(id, out var file) ? Save(file, await Read(request), null) : NotFound(id));
        // Only this file goes; the Drive API also deletes the descendants that the user owns when
        // a folder is deleted.
        app.MapDelete("/files/{id}", (string id) => files.Remove(id) ? Results.NoContent() : NotFound(id));
        app.MapGet("/files/{id}", (string id, string alt) =>
            !files.TryGetValue(id, out var file) ? NotFound(id)
            : alt == "media" ? Results.Bytes(file.Content) : Results.Json(Json(file)));
        app.MapPost("/upload/drive/v3/files", async (HttpRequest request) =>
            Save(new DriveFile { MimeType = request.Headers["X-Upload-Content-Type"] }, await Read(request), request));
        app.MapPatch("/upload/drive/v3/files/{id}", async (string id, HttpRequest request) =>
            files.TryGetValue(id, out var file) ? Save(file, await Read(request), request) : NotFound(id));
        app.MapPut("/upload/sessions/{session}", async (string session, HttpRequest request) =>
        {
            if (!uploads.TryGetValue(session, out var upload))
            {
                return NotFound(session);
            }
            await request.Body.CopyToAsync(upload.content);
            // Content-Range: bytes first-last/total. Until the total has come, answer 308 with
            // what has.
            if (upload.content.Length < long.Parse(request.Headers.ContentRange.ToString().Split('/')[1]))
            {
                request.HttpContext.Response.Headers.Range = $"bytes=0-{upload.content.Length - 1}";
                return Results.StatusCode(308);
            }
            uploads.Remove(session);
            upload.file.Content = upload.content.ToArray();
            return Save(upload.file, new JsonObject(), null);
        });
    }

    private static async Task<JsonNode> Read(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        return text.Length > 0 ? JsonNode.Parse(text) : new JsonObject();
    }

    private static IResult NotFound(string id)
    {
        return Results.NotFound(new { error = new { code = 404, message = "File not found: " + id } });
    }

    /// <summary>
    /// Applies the metadata and stores the file. With an upload request, the file is stored only
    /// when its content has come through the session that this answers with.
    /// </summary>
    private IResult Save(DriveFile file, JsonNode metadata, HttpRequest upload)
    {
        file.Name = (string)metadata["name"] ?? file.Name;
        file.MimeType = (string)metadata["mimeType"] ?? file.MimeType ?? "application/octet-stream";
        file.Parents = metadata["parents"]?.AsArray().Select(p => (string)p).ToList() ?? file.Parents;
        file.Trashed = (bool?)metadata["trashed"] ?? file.Trashed;
        var missing = file.Parents.FirstOrDefault(p => p != "root" && !files.ContainsKey(p));
        if (missing != null)
        {
            return NotFound(missing);
        }
        if (upload != null)
        {
            var session = Guid.NewGuid().ToString("N");
            uploads[session] = (file, new MemoryStream());
            upload.HttpContext.Response.Headers.Location = $"{upload.Scheme}://{upload.Host}/upload/sessions/{session}";
            return Results.Ok();
        }
        file.Id ??= (++lastId).ToString();
        files[file.Id] = file;
        return Results.Json(Json(file));
    }

    private IResult List(string q, string pageToken)
    {
        IEnumerable<DriveFile> found = files.Values;
        foreach (var clause in (q ?? "").Split(" and ", StringSplitOptions.RemoveEmptyEntries))
        {
            var filter = Filter(clause.Trim());
            if (filter == null)
            {
                // Clauses other than those Filter knows, such as fullText contains, get 400 here,
                // although the Drive API accepts them.
                return Results.BadRequest(new { error = new { code = 400, message = "Invalid query: " + clause } });
            }
            found = found.Where(filter);
        }
        var all = found.ToList();
        var skip = int.Parse(pageToken ?? "0");
        var next = skip + PageSize;
        return Results.Json(new
        {
            files = all.Skip(skip).Take(PageSize).Select(Json),
            nextPageToken = next < all.Count ? next.ToString() : null,
        });
    }

    // The clauses: 'id' in parents, name or mimeType = or != 'x', trashed = true|false.
    private static Func<DriveFile, bool> Filter(string clause)
    {
        var match = Regex.Match(clause, @"^'(.*)' in parents$");
        if (match.Success)
        {
            return f => f.Parents.Contains(match.Groups[1].Value);
        }
        match = Regex.Match(clause, @"^(name|mimeType) (=|!=) '(.*)'$");
        if (match.Success)
        {
            return f => ((match.Groups[1].Value == "name" ? f.Name : f.MimeType) == match.Groups[3].Value) == (match.Groups[2].Value == "=");
        }
        match = Regex.Match(clause, "^trashed = (true|false)$");
        if (match.Success)
        {
            return f => f.Trashed == (match.Groups[1].Value == "true");
        }
        return null;
    }

    private static object Json(DriveFile file)
    {
        return new
        {
            id = file.Id,
            name = file.Name,
            mimeType = file.MimeType,
            parents = file.Parents,
            md5Checksum = file.MimeType == FolderType ? null : Convert.ToHexString(MD5.HashData(file.Content)).ToLower(),
            trashed = file.Trashed,
        };
    }
}
}
