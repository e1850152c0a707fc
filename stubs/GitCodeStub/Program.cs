// Stand-in for GitCode (not the real service): serves one folder of this machine as a GitCode
// repository on 127.0.0.1, answering only what the launcher asks (API v5 tree, raw files,
// releases, contributors, release downloads), all computed from the folder.
//   dotnet run --project stubs/GitCodeStub -- <port> <folder>
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GitCodeStub;

public static class StubServer
{
    public static async Task Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port) || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: GitCodeStub <port> <folder>");
            Environment.ExitCode = 2;
            return;
        }
        var app = Build(Path.GetFullPath(args[1]), port);
        await app.StartAsync();
        Console.WriteLine($"GitCode stand-in: {app.Urls.First()} serves {Path.GetFullPath(args[1])}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>The server for a folder; port 0 takes a free port (read it from app.Urls after start).</summary>
    public static WebApplication Build(string root, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port}");

        // Owner, repo and branch are ignored here, so every request gets the one folder's tree
        // with a fixed "HEAD" sha and truncated always false, whereas GitCode answers for the
        // named repository and branch with real hashes.
        app.MapGet("/api/v5/repos/{owner}/{repo}/git/trees/{branch}", () => Results.Json(new { sha = "HEAD", truncated = false, tree = Tree(root) }));
        app.MapGet("/api/v5/repos/{owner}/{repo}/raw/{**path}", (string path) => FileResult(root, path));
        app.MapGet("/api/v5/repos/{owner}/{repo}/releases", (HttpContext http, string owner, string repo) =>
            Results.Json(Releases(root, $"{http.Request.Scheme}://{http.Request.Host}/{owner}/{repo}")));
        app.MapGet("/api/v5/repos/{owner}/{repo}/contributors", () => Results.Json(Contributors(root)));
        // The tag is ignored, so any tag serves the file of that name from dist/, while GitCode
        // serves the asset attached to that release.
        app.MapGet("/{owner}/{repo}/releases/download/{tag}/{name}", (string name) => FileResult(root, "dist/" + name));
        return app;
    }

    /// <summary>Every file and folder below the root (hidden ones, bin/ and obj/ left out), paths with '/'.</summary>
    private static List<object> Tree(string root)
    {
        var items = new List<object>();
        void Walk(string dir)
        {
            foreach (var sub in Directory.GetDirectories(dir).Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileName(sub);
                if (name.StartsWith('.') || name is "bin" or "obj") continue;
                items.Add(new { path = Rel(root, sub), type = "tree", mode = "040000" });
                Walk(sub);
            }
            foreach (var file in Directory.GetFiles(dir).Order(StringComparer.Ordinal))
            {
                if (Path.GetFileName(file).StartsWith('.')) continue;
                items.Add(new { path = Rel(root, file), type = "blob", mode = "100644", size = new FileInfo(file).Length });
            }
        }
        Walk(root);
        return items;
    }

    private static IResult FileResult(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            return Results.NotFound(new { message = "404 File Not Found" });
        return Results.Bytes(File.ReadAllBytes(full), "application/octet-stream");
    }

    /// <summary>One release: the launcher version of the folder's version.json, its assets dist/*.zip.</summary>
    private static List<object> Releases(string root, string downloadBase)
    {
        var versionFile = Path.Combine(root, "version.json");
        if (!File.Exists(versionFile)) return new List<object>();
        var version = JsonNode.Parse(File.ReadAllText(versionFile))?["launcher"]?["version"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(version)) return new List<object>();
        var dist = Path.Combine(root, "dist");
        var assets = (Directory.Exists(dist) ? Directory.GetFiles(dist, "*.zip").Order(StringComparer.Ordinal) : Enumerable.Empty<string>())
            .Select(zip =>
            {
                var bytes = File.ReadAllBytes(zip);
                var name = Path.GetFileName(zip);
                return (object)new
                {
                    name,
                    size = bytes.LongLength,
                    sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    browser_download_url = $"{downloadBase}/releases/download/v{version}/{Uri.EscapeDataString(name)}",
                    type = "attach",
                };
            }).ToList();
        return new List<object>
        {
            new
            {
                tag_name = "v" + version, name = "v" + version, draft = false, prerelease = false,
                published_at = File.GetLastWriteTimeUtc(versionFile).ToString("O"), assets,
            },
        };
    }

    /// <summary>Authors of the folder's git history with their commit counts; none outside a git repository.</summary>
    private static List<object> Contributors(string root)
    {
        var psi = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-C", root, "log", "--format=%an%x09%ae" }) psi.ArgumentList.Add(a);
        string output;
        try
        {
            using var git = Process.Start(psi)!;
            output = git.StandardOutput.ReadToEnd();
            git.WaitForExit();
            if (git.ExitCode != 0) return new List<object>();
        }
        catch
        {
            return new List<object>();
        }
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .GroupBy(p => (Name: p[0], Email: p.Length > 1 ? p[1] : ""))
            .Select(g => (object)new { name = g.Key.Name, email = g.Key.Email, contributions = g.Count() })
            .ToList();
    }

    private static string Rel(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
}
