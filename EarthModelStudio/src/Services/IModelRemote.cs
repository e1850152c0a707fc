/*
 * Defines a remote model source that reports a version, lists entries under a root path, and
 * downloads single entries or whole packages as bytes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EarthModelStudio.Services;

public interface IModelRemote
{
    string DisplayName { get; }

    Task<RepoVersion?> GetVersionAsync(CancellationToken ct);

    Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string rootPath, CancellationToken ct);

    Task<byte[]?> DownloadAsync(RepoEntry entry, CancellationToken ct);

    Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct);
}
