/*
 * Hands a folder or web address to the platform's opener (explorer.exe, open or xdg-open). Any
 * failure is logged to standard error instead of thrown.
 */
using System.Diagnostics;

namespace EarthModelStudio.Services;

/// <summary>交给操作系统打开文件夹或网址；失败只记录，不抛出。</summary>
public static class Shell
{
    public static void OpenFolder(string path)
    {
        try
        {
            // Creating the folder first lets a path that does not exist yet still open.
            Directory.CreateDirectory(path);
            Start(path);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("打开文件夹失败 " + path + ": " + ex.Message);
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            Start(url);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("打开链接失败 " + url + ": " + ex.Message);
        }
    }

    private static void Start(string target)
    {
        var tool = OperatingSystem.IsWindows() ? "explorer.exe" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        var psi = new ProcessStartInfo(tool) { UseShellExecute = false };
        // ArgumentList passes the target as a single argument, so spaces in a path do not split
        // it.
        psi.ArgumentList.Add(target);
        Process.Start(psi);
    }
}
