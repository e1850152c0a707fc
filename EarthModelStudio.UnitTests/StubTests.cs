/*
 * Runs the launcher's GitCode callers against StubServer, an ASP.NET Core app serving a git
 * repository built inside a TempHome. InitializeAsync writes one model and sets the launcher
 * version in version.json to 99.0.0. It then zips a launcher package under dist, makes three
 * commits, starts the server and points EMS_GITCODE_API at its URL before any test runs.
 * DisposeAsync stops the server and deletes the home. The tests cover tree listing and file
 * download, release metadata with SHA-256 hashes, contributor counts, the launcher download and
 * the cached source index.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using EarthModelStudio.Models;
using EarthModelStudio.Services;
using GitCodeStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace EarthModelStudio.UnitTests;

/// <summary>The launcher's GitCode callers against the stand-in serving a made-up repository.</summary>
public sealed class StubTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own home, repository
    /// and server.
    /// </summary>
    private readonly TempHome _home = new();
    private WebApplication? _server;
    private string _repository = "";
    private string _repoDir = "";

    public async Task InitializeAsync()
    {
        _repoDir = _home.Dir("repo");
        TempHome.WriteRemote(_repoDir, ("alpha", "1.0"));
        var version = Json.Read<RepoVersion>(Path.Combine(_repoDir, "version.json"))!;
        version.Launcher.Version = "99.0.0";
        Json.Write(Path.Combine(_repoDir, "version.json"), version);
        var stage = _home.Dir("stage");
        File.WriteAllText(Path.Combine(stage, "GC-99.0.0-" + LauncherUpdater.PlatformLabel + ".exe"), "new launcher");
        Directory.CreateDirectory(Path.Combine(_repoDir, "dist"));
        // The zip is named after CurrentRid so the release listing offers a package for the
        // running platform.
        ZipFile.CreateFromDirectory(stage, Path.Combine(_repoDir, "dist", "GC-" + UpdateService.CurrentRid + ".zip"));
        // Three commits, two by one author and one by the other, give the contributor counts
        // checked below. The last commit uses -a to pick up the change to the already tracked
        // note.txt.
        Git("init", "-q");
        Git("add", "-A");
        Git("-c", "user.name=Ann", "-c", "user.email=ann@example.com", "commit", "-qm", "one");
        File.WriteAllText(Path.Combine(_repoDir, "note.txt"), "x");
        Git("add", "-A");
        Git("-c", "user.name=Bob", "-c", "user.email=bob@example.com", "commit", "-qm", "two");
        File.AppendAllText(Path.Combine(_repoDir, "note.txt"), "y");
        Git("-c", "user.name=Bob", "-c", "user.email=bob@example.com", "commit", "-qam", "three");

        _server = StubServer.Build(_repoDir, 0);
        await _server.StartAsync();
        var baseUrl = _server.Urls.First();
        // The variable is set for the whole process, so every caller created afterwards sees the
        // server's URL.
        Environment.SetEnvironmentVariable("EMS_GITCODE_API", baseUrl);
        _repository = baseUrl + "/owner/repo";
    }

    public async Task DisposeAsync()
    {
        if (_server != null) await _server.DisposeAsync();
        _home.Dispose();
    }

    /// <summary>
    /// Runs git with the given arguments in the repository folder and waits for it to exit.
    /// </summary>
    private void Git(params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = _repoDir, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var git = Process.Start(psi)!;
        git.WaitForExit();
    }

    [Fact]
    public async Task GitCodeRemote_ListsAndDownloadsAServedModel()
    {
        var remote = new GitCodeRemote(null, _repository);
        Assert.Equal("alpha", Assert.Single((await remote.GetVersionAsync(default))!.Models).Id);
        // ListTreeAsync returns entries relative to the listed root, folders included.
        var entries = await remote.ListTreeAsync("model/alpha", default);
        var scene = Assert.Single(entries, e => e.RelativePath == "alpha.model/scene.json");
        Assert.Contains(entries, e => e.IsDirectory && e.RelativePath == "alpha.model");
        Assert.Equal(File.ReadAllBytes(Path.Combine(_repoDir, "model", "alpha", "alpha.model", "scene.json")), await remote.DownloadAsync(scene, default));
        // Asking for a file that is not in the repository makes DownloadAsync throw
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => remote.DownloadAsync(new RepoEntry { Path = "model/none.json" }, default));

        var settings = new SettingsService(_home.Paths);
        settings.Load();
        var update = await new UpdateService(_home.Paths, settings, remote).RunAsync(true);
        Assert.Equal(new[] { "alpha" }, update.ModelNames);
    }

    [Fact]
    public async Task ReleaseRemote_TakesTheReleaseVersionAndAssets()
    {
        // The release remote reports the release's launcher version and a package URL under
        // /releases/download/v99.0.0/. The package hash is the SHA-256 of the zip as lowercase
        // hex.
        var version = (await new GitCodeReleaseRemote(null!, _repository).GetVersionAsync(default))!;
        Assert.Equal("99.0.0", version.Launcher.Version);
        var package = version.Launcher.Packages[UpdateService.CurrentRid];
        Assert.StartsWith(_repository + "/releases/download/v99.0.0/", package.Url);
        var zip = File.ReadAllBytes(Path.Combine(_repoDir, "dist", "GC-" + UpdateService.CurrentRid + ".zip"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(), package.Sha256);
        Assert.Equal("99.0.0", await LauncherUpdater.CheckAsync(new GitCodeReleaseRemote(null!, _repository)));
    }

    [Fact]
    public async Task Contributors_AreSortedByCommits()
    {
        var list = await ContributorsService.FetchAsync(_repository);
        // Contributors come back sorted by commit count, highest first.
        Assert.Equal(new[] { ("Bob", 2), ("Ann", 1) }, list.Select(c => (c.Name, c.Contributions)));
    }

    [Fact]
    public async Task LauncherDownload_ChecksTheSha256()
    {
        // A good download leaves the new app and the update.txt marker in UpdateRoot.
        var good = await LauncherUpdater.DownloadAsync(_home.Paths, new GitCodeReleaseRemote(null!, _repository));
        Assert.Equal(UpdateRunState.Ready, good.State);
        Assert.True(File.Exists(good.NewAppPath));
        Assert.True(File.Exists(Path.Combine(_home.Paths.UpdateRoot, "update.txt")));
        File.Delete(good.NewAppPath!);

        // The wrapped remote reports a wrong hash for every package, so the download fails and the
        // message names sha256.
        var remote = new TamperedRemote(new GitCodeReleaseRemote(null!, _repository));
        var bad = await LauncherUpdater.DownloadAsync(_home.Paths, remote);
        Assert.Equal(UpdateRunState.Failed, bad.State);
        Assert.Contains("sha256", bad.Message);
    }

    [Fact]
    public async Task GitCodeSource_IsCachedAndUsedWhenTheServerIsGone()
    {
        var client = new ModelSourceClient(_home.Paths);
        var source = new ModelSource { Id = "served", Url = _repository };
        var online = await client.LoadAsync(source, default);
        Assert.Null(online.Error);
        Assert.Equal("alpha", Assert.Single(online.Models).Id);

        // Once the server stops, LoadAsync serves the cached index, sets FromCache and still
        // reports an Error.
        await _server!.StopAsync();
        var offline = await client.LoadAsync(source, default);
        Assert.True(offline.FromCache);
        Assert.NotNull(offline.Error);
        Assert.Equal("alpha", Assert.Single(offline.Models).Id);
    }

    /// <summary>Serves the real version list with a wrong package hash.</summary>
    private sealed class TamperedRemote(IModelRemote inner) : IModelRemote
    {
        public string DisplayName => inner.DisplayName;

        public async Task<RepoVersion?> GetVersionAsync(CancellationToken ct)
        {
            var version = await inner.GetVersionAsync(ct);
            foreach (var package in version!.Launcher.Packages.Values) package.Sha256 = new string('0', 64);
            return version;
        }

        /// <summary>
        /// The other calls pass straight through to the wrapped remote.
        /// </summary>
        public Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string rootPath, CancellationToken ct) => inner.ListTreeAsync(rootPath, ct);
        public Task<byte[]?> DownloadAsync(RepoEntry entry, CancellationToken ct) => inner.DownloadAsync(entry, ct);
        public Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct) => inner.DownloadPackageAsync(package, ct);
    }
}
