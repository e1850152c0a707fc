using System;
using System.IO;
using Avalonia.Controls;
using EarthModelStudio.ModelSdk;

namespace QuabeTec.EarthModels;

/// <summary>
/// Runtime shared by the revolution and rotation models: Prepare reads scene.json off the UI
/// thread into a SceneRuntime, CreateView builds the EarthModelView on it.
/// </summary>
public sealed class EarthModelRuntime : IModelRuntime
{
    private SceneRuntime? _runtime;
    private EarthModelView? _view;

    public void Prepare(IModelContext context)
    {
        context.ReportProgress(0.1, "读取场景");
        var path = Path.Combine(context.DataDirectory, "scene.json");
        var scene = ModelJson.Read<SceneDefinition>(path)
            ?? throw new InvalidOperationException("模型缺少场景数据: " + path);
        context.ReportProgress(0.5, "构建地球与轨道");
        _runtime = new SceneRuntime(scene);
        context.ReportProgress(0.9, "准备界面");
        context.Log($"视图 {string.Join("/", scene.Views)}，节气 {scene.Orbit.Seasons.Count} 个，课程 {scene.Lessons.Count} 节");
    }

    public Control CreateView(IModelContext context)
    {
        // CreateView without Prepare still works: the scene is read here then.
        if (_runtime is null) Prepare(context);
        _view = new EarthModelView(context, _runtime!);
        context.ReportProgress(1.0, "准备就绪");
        return _view;
    }

    public void Dispose()
    {
        _view?.Dispose();
        _view = null;
        _runtime = null;
    }
}
