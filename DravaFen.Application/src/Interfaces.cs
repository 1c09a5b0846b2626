/*
 * Declares the contracts the application layer calls for project storage, scene rendering, the
 * node-graph client, performance sync, post-production progress and output publishing. Most calls
 * are asynchronous, take a CancellationToken and receive a ProjectDocument.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public interface IProjectRepository
{
    Task<ProjectDocument> OpenAsync(string path, CancellationToken token = default);
    Task SaveAsync(ProjectDocument project, CancellationToken token = default);
}

public interface IRenderService
{
    /// <summary>
    /// The index selects a scene, and fresh asks for a new render rather than reuse.
    /// </summary>
    Task RenderAsync(ProjectDocument project, int index, bool fresh, IProgress<RenderProgress> progress, CancellationToken token);
    Task<string> SceneImageAsync(ProjectDocument project, int index, bool fresh, IProgress<RenderProgress> progress, CancellationToken token);
}

public interface IComfyClient
{
    Task<JsonObject> ObjectInfoAsync(CancellationToken token);
    Task<string> UploadAsync(string localPath, string uniqueName, CancellationToken token);
    /// <summary>
    /// The graph is submitted under the caller's promptId, and the timeout bounds the wait for its
    /// result object.
    /// </summary>
    Task<JsonObject> ExecuteAsync(JsonObject graph, string promptId, TimeSpan timeout, IProgress<RenderProgress> progress, CancellationToken token);
    Task DownloadAsync(ComfyFile file, string destination, CancellationToken token);
}

public interface IPerformanceSyncService
{
    Task CheckAsync(ProjectDocument project, RenderPlan plan, IComfyClient client, IWorkflowBuilder workflows, CancellationToken token);
    Task<string> ProcessAsync(ProjectDocument project, RenderPlan plan, string pianoVideo, string? previewAudio, int h3Frames, IComfyClient client, IWorkflowBuilder workflows, IProgress<RenderProgress> progress, CancellationToken token);
}

/// <summary>
/// Extends plain progress reporting with named phases that carry a total and unit, and with steps
/// sized in those units.
/// </summary>
public interface IPostProductionProgress : IProgress<RenderProgress>
{
    void Phase(string name, double total, string unit);
    void StartStep(double units);
    void EndStep();
}

/// <summary>
/// Separate from IPostProductionProgress, so a reporter can support in-step updates or not.
/// </summary>
public interface IPostProductionRealtimeProgress
{
    // Reports units already finished within the active step.
    void ReportStepProgress(double completedUnits);
}

public interface IOutputStore
{
    /// <summary>
    /// The nullable result lets a publish return no path.
    /// </summary>
    Task<string?> PublishAsync(ProjectDocument project, int index, string candidate, string attempt, CancellationToken token);
}
