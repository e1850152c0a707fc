/*
 * Turns a repository web address into a GitCode API v5 contributors URL, downloads that JSON list
 * and returns contributors with the most contributions first; FetchAsync calls BuildUrl and never
 * throws, answering any failure with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EarthModelStudio.Services;

/// <summary>拉取项目贡献者（GitCode API v5，无需认证）。</summary>
public static class ContributorsService
{
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("EarthModelStudio/1.0");
        h.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return h;
    }

    public static string BuildUrl(string repository)
    {
        string url = string.IsNullOrWhiteSpace(repository) ? "https://gitcode.com/example-owner/example-repo" : repository.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return GitCodeRemote.ApiBase + "/repos/example-owner/example-repo/contributors";

        string[] seg = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (seg.Length < 2)
            return GitCodeRemote.ApiBase + "/repos/example-owner/example-repo/contributors";

        string repo = seg[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? seg[1][..^4]
            : seg[1];
        return $"{GitCodeRemote.ApiBase}/repos/{seg[0]}/{repo}/contributors";
    }

    public static async Task<List<Contributor>> FetchAsync(string repository, CancellationToken ct = default)
    {
        string api = BuildUrl(repository);
        try
        {
            // Ends the request after 10 seconds or on caller cancellation; both land in the catch
            // below and return an empty list.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            string json = await Http.GetStringAsync(api, timeout.Token);
            // An error object or empty body is not a JSON array and yields an empty list instead
            // of a deserialization error.
            if (json.TrimStart().Length == 0 || json.TrimStart()[0] != '[')
                return new List<Contributor>();
            var list = JsonSerializer.Deserialize<List<Contributor>>(json,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            list.Sort((a, b) => b.Contributions.CompareTo(a.Contributions));
            return list;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("读取贡献者失败: " + ex.Message);
            return new List<Contributor>();
        }
    }
}
