/*
 * Describes a credited contributor: the avatar address uses the lower-case hex MD5 of the trimmed,
 * lower-cased email, and the display name maps known names to aliases.
 */
using System.Security.Cryptography;
using System.Text;

namespace EarthModelStudio.Services;

/// <summary>前端署名项：邮箱用于头像（gitcode commit 在 cdn-img.gitcode.com/avatar/md5(email)）</summary>
public sealed class Contributor
{
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public int Contributions { get; set; }

    public string? AvatarUrl => string.IsNullOrWhiteSpace(Email)
        ? null
        : "https://cdn-img.gitcode.com/avatar/" + Convert.ToHexString(
            MD5.HashData(Encoding.UTF8.GetBytes(Email!.Trim().ToLowerInvariant()))).ToLowerInvariant();

    private static readonly Dictionary<string, string> DisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["user_10001"] = "Contributor A",
    };

    /// <summary>
    /// The lookup ignores case and uses the trimmed name, but an unmatched name is returned
    /// untrimmed.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? "匿名"
        : DisplayNames.TryGetValue(Name.Trim(), out var n) ? n : Name;
}
