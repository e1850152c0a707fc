/*
 * Loads a model's assembly into a new ModelLoadContext, finds and creates its IModelFactory,
 * checks its contract version, and builds a runtime and a ModelContext. Load and LoadAsync call
 * Prepare, then CreateView. They hand context, runtime and view to a LoadedModel, which from then
 * on owns them. On failure, Session.Dispose releases the runtime and unloads the context.
 * LoadedModel.Dispose releases the view, then the runtime, then the context, and does so only
 * once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Avalonia.Controls;
using EarthModelStudio.Models;
using EarthModelStudio.ModelSdk;

namespace EarthModelStudio.Services;

/// <summary>
/// 加载模型功能程序集并创建它的运行时。模型通过 ModelSdk 契约与启动器通讯，
/// 依赖被限制在模型自己的可卸载加载上下文里，关闭模型才能真正释放依赖。
/// </summary>
public sealed class ModelHost
{
    /// <summary>启动器实现的模型契约版本；与模型入口声明的版本必须一致。</summary>
    public const int SupportedApiVersion = 1;

    private readonly AppPaths _paths;
    private readonly SettingsService _settings;
    private readonly MemoryBudget _memory;

    public ModelHost(AppPaths paths, SettingsService settings, MemoryBudget memory)
    {
        _paths = paths;
        _settings = settings;
        _memory = memory;
    }

    /// <summary>加载模型并转交它创建的界面。</summary>
    public LoadedModel Load(ModelPackage package, Action requestClose,
        Action<double, string>? progress = null)
    {
        var session = CreateSession(package, requestClose, progress);
        try
        {
            // The synchronous path runs Prepare on the caller's thread.
            session.Runtime.Prepare(session.Context);
            var view = session.Runtime.CreateView(session.Context)
                ?? throw new InvalidOperationException("模型没有返回界面");
            return session.Complete(view);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>在线程池里装载并取得模型界面，界面交回 UI 线程。</summary>
    public async Task<LoadedModel> LoadAsync(ModelPackage package, Action requestClose,
        Action<double, string>? progress = null)
    {
        var session = CreateSession(package, requestClose, progress);
        try
        {
            // Resumes on the captured synchronization context, so when called from the UI thread,
            // CreateView and the returned control run there.
            await Task.Run(() => session.Runtime.Prepare(session.Context)).ConfigureAwait(true);
            var view = session.Runtime.CreateView(session.Context)
                ?? throw new InvalidOperationException("模型没有返回界面");
            return session.Complete(view);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    private Session CreateSession(ModelPackage package, Action requestClose, Action<double, string>? progress)
    {
        var assemblyPath = package.AssemblyPath;
        if (!File.Exists(assemblyPath))
            throw new FileNotFoundException("模型缺少功能程序集：" + assemblyPath, assemblyPath);

        // A fresh context per load, so closing one model can unload it independently of others.
        var context = new ModelLoadContext(Path.GetDirectoryName(assemblyPath)!);
        try
        {
            var assembly = context.LoadFromAssemblyPath(assemblyPath);
            // The manifest's type name is tried first, then the first concrete IModelFactory in
            // the assembly.
            var factoryType = ResolveFactoryType(assembly, package.Manifest.Type)
                ?? throw new InvalidOperationException("模型程序集里没有找到 IModelFactory 实现");
            var factory = Activator.CreateInstance(factoryType) as IModelFactory
                ?? throw new InvalidOperationException("无法创建模型入口：" + factoryType.FullName);
            // An exact match is required: both older and newer contract versions are rejected.
            if (factory.ApiVersion != SupportedApiVersion)
                throw new InvalidOperationException($"模型契约版本 {factory.ApiVersion} 与启动器 {SupportedApiVersion} 不一致");
            var runtime = factory.Create();
            // The current language code and budget in MB are passed as values at creation time.
            var modelContext = new ModelContext(package, L.I.Language, _memory.BudgetMb, requestClose, progress);
            return new Session(context, runtime, modelContext);
        }
        catch
        {
            // No runtime exists yet on this path, so unloading the context is the only cleanup.
            context.Unload();
            throw;
        }
    }

    private static Type? ResolveFactoryType(Assembly assembly, string typeName)
    {
        if (!string.IsNullOrWhiteSpace(typeName))
        {
            var named = assembly.GetType(typeName, throwOnError: false);
            if (named != null)
                return named;
        }
        foreach (var type in assembly.GetTypes())
        {
            if (!type.IsAbstract && !type.IsInterface && typeof(IModelFactory).IsAssignableFrom(type))
                return type;
        }
        return null;
    }

    private sealed class Session : IDisposable
    {
        private readonly ModelLoadContext _context;

        public Session(ModelLoadContext context, IModelRuntime runtime, ModelContext modelContext)
        {
            _context = context;
            Runtime = runtime;
            Context = modelContext;
        }

        public IModelRuntime Runtime { get; }
        public ModelContext Context { get; }

        /// <summary>
        /// Ownership moves to LoadedModel; the session is not disposed after this succeeds.
        /// </summary>
        public LoadedModel Complete(Control view) => new(_context, Runtime, view);

        public void Dispose()
        {
            try
            {
                // Each step has its own try, so a failing runtime dispose still lets the context
                // unload.
                Runtime.Dispose();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("释放模型失败: " + e.Message);
            }
            try
            {
                _context.Unload();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("卸载模型程序集失败: " + e.Message);
            }
        }
    }
}

/// <summary>正在显示的模型；关闭模型即释放运行时与依赖的加载上下文。</summary>
public sealed class LoadedModel : IDisposable
{
    private readonly ModelLoadContext _context;
    private readonly IModelRuntime _runtime;
    private bool _disposed;

    public LoadedModel(ModelLoadContext context, IModelRuntime runtime, Control view)
    {
        _context = context;
        _runtime = runtime;
        View = view;
    }

    public Control View { get; }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // View, then runtime, then context, so the model's own code finishes before its assemblies
        // are unloaded.
        try { (View as IDisposable)?.Dispose(); }
        catch (Exception e) { Console.Error.WriteLine("释放模型视图失败: " + e.Message); }
        try { _runtime.Dispose(); }
        catch (Exception e) { Console.Error.WriteLine("释放模型失败: " + e.Message); }
        try { _context.Unload(); }
        catch (Exception e) { Console.Error.WriteLine("卸载模型程序集失败: " + e.Message); }
    }
}
