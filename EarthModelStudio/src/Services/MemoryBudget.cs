/*
 * Keeps the memory budget in MB and reports managed-heap use against it; Apply, ApplyAuto and
 * Refresh each raise Changed so listeners re-read BudgetMb, UsageRatio and UsageText.
 */
using System;

namespace EarthModelStudio.Services;

/// <summary>
/// 启动器层的内存感知：维护模型可用的内存预算，并上报当前托管堆用量比例。
/// </summary>
public sealed class MemoryBudget
{
    public long BudgetBytes => (long)BudgetMb * 1024 * 1024;

    public int BudgetMb { get; private set; } = 2048;

    public event Action? Changed;

    public void Apply(int mb)
    {
        BudgetMb = Math.Clamp(mb, 256, 16384);
        Changed?.Invoke();
    }

    /// <summary>
    /// 内存 = 系统内存 × 25%，按 256 MB 取整，限制在 512 MB 到 8 GB 之间；
    /// 拿不到总内存时取 2048 MB。
    /// </summary>
    public static int AutoComputeMb()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            var totalMb = info.TotalAvailableMemoryBytes / 1_048_576.0;
            if (totalMb > 0)
                return (int)Math.Clamp(Math.Round(totalMb / 4 / 256) * 256, 512, 8192);
        }
        catch
        {
        }
        return 2048;
    }

    /// <summary>用户切自动开启/关闭（传入手动值）时调用。</summary>
    public void ApplyAuto(bool auto, int manualMb) => Apply(auto ? AutoComputeMb() : manualMb);

    /// <summary>供界面轮询显示当前托管堆与上限。</summary>
    public void Refresh()
    {
        Changed?.Invoke();
    }

    public double UsageRatio
    {
        get
        {
            if (BudgetBytes <= 0) return 0;
            return Math.Clamp((double)ManagedBytes / BudgetBytes, 0, 1);
        }
    }

    public string UsageText
    {
        get
        {
            var used = ModelScanner.HumanSize(ManagedBytes);
            return $"{used} / {BudgetMb} MB";
        }
    }

    /// <summary>
    /// false means no forced collection, so this is the current, possibly stale, heap size.
    /// </summary>
    public long ManagedBytes => GC.GetTotalMemory(false);
}
