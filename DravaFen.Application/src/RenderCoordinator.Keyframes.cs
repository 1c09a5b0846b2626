/*
 * Camera keyframes of a drawn path. CameraKeyframeAsync makes the guide still of one of the four
 * slots (0 = start, 1 = START+1/3, 2 = END-1/3, 3 = END) for review: the schema image of the slot's
 * pose, a keyframe prompt with the target share of the frame (and the reviewer's corrections on a
 * retry), and the image through Comfy, as a FLUX.2 edit of the start image when there is one and
 * the server has the model, else as a Z-Image still; a correction is a FLUX.2 edit of the current
 * still alone. ApprovedKeyframes gives RenderAsync the
 * approved images of the path's video anchor slots.
 */
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public sealed partial class RenderCoordinator
{
    static readonly string[] KeyframeSlots = ["Start", "START+1/3", "ENDE-1/3", "Ende"];

    /// <summary>
    /// A retry passes the reviewer's confirmed criteria (CameraAnchorRetry.Criteria order), notes and
    /// the optionally measured subject size; a first attempt passes null for passed. A correction passes
    /// the current still as edit: it is edited alone (FLUX.2), with the notes as the change, or, when it is
    /// a reframed still, only its transitions are completed.
    /// </summary>
    public async Task<CameraAnchorPreview> CameraKeyframeAsync(ProjectDocument project, int index, int slot, IReadOnlyList<bool>? passed, string notes,
        (double Width, double Height)? measured, IProgress<RenderProgress> progress, CancellationToken token, string edit = "", bool reframed = false)
    {
        var row = project.Segments[index];
        var path = DrawnCameraPath.Read(row.Data["camera_director"]?["drawn_path"] ?? new JsonObject());
        var poses = CameraKeyframePlan.Build(path);
        if (!path.KeyframesEnabled || poses.Count != 4) throw new InvalidDataException("Schlüsselbilder brauchen eine Kamerafahrt mit Blick auf das Motiv und aktivierte Schlüsselbilder.");
        var plan = planner.Build(project, index, true, true);
        string shape = CameraProxyShape.Resolve(path.KeyframeShape, path.Role);
        var pose = poses[slot];
        var visible = CameraKeyframePlan.ProxyView(pose, shape);
        var (width, height) = CameraGuideRaster.ProjectedBounds(pose, plan.Width, plan.Height, shape);
        string name = $"seg_{row.Index:000}_{plan.Attempt}_keyframe{slot}", work = project.WorkDirectory("work");
        string schema = Path.Combine(work, name + "_schema.png"), image = Path.Combine(work, name + ".png");
        CameraGuideRaster.Write(schema, pose, plan.Width, plan.Height, shape);
        // The target share of the frame and, for a spaceplane, its visible parts form the binding frame rule.
        string composition = CameraAnchorRetry.Composition(width, height) + (shape == "spaceplane" ? " " + SpaceplaneStillRules.For(row.Scene, visible).Prompt(slot == 0) : "");
        string correction = passed is null ? "" : CameraAnchorRetry.Build(width, height, measured?.Width, measured?.Height, passed, notes);
        // The start image is <Picture 1> of the edit and the schema <Picture 2>; a retry with corrections describes it as the clean layout (mode 0).
        string prompt = edit.Length > 0 ? (reframed ? CameraStillPrompt.SizeOnlyCompletion(row.Scene, notes) : CameraStillPrompt.EditCurrentImage(notes))
            : CameraStillPrompt.Build(row.Scene, CameraKeyframePlan.ViewInstruction(visible), VisualStyle.Compose(project), path.Role, 2, [],
            PromptComposer.StartImageAvoid(project, row.Scene), slot == 0, composition, correction, cleanLayout: passed is not null && CameraAnchorRetry.UseCleanLayout(0, notes));
        var client = clients(JsonValues.Text(project.Data, "comfy", "http://127.0.0.1:8188"));
        using var lifetime = client as IDisposable;
        string start = project.Resolve(row.StartImage), prefix = "DravaFen_CSharp/" + name;
        var graph = edit.Length > 0 ? workflows.FluxScene(plan, await client.UploadAsync(edit, plan.Attempt + "_" + Path.GetFileName(edit), token), prompt, prefix, true)
            : File.Exists(start) && workflows.SupportsFluxScene(await client.ObjectInfoAsync(token))
            ? workflows.FluxScene(plan, await client.UploadAsync(start, plan.Attempt + "_" + Path.GetFileName(start), token), prompt, prefix, true,
                [await client.UploadAsync(schema, name + "_schema.png", token)])
            : workflows.ZImage(plan, prompt, prefix);
        progress.Report(new("Schlüsselbild", $"Segment {row.Index}: Schlüsselbild {KeyframeSlots[slot]} wird erzeugt …"));
        await client.DownloadAsync(SceneImageWorkflow.Result(await client.ExecuteAsync(graph, plan.Attempt, Timeout(project), progress, token)), image, token);
        progress.Report(new("Schlüsselbild", $"Segment {row.Index}: Schlüsselbild {KeyframeSlots[slot]} bereit.", 1));
        return new CameraAnchorPreview(new CameraAnchorApproval(slot, image, schema), prompt, width, height);
    }

    /// <summary>
    /// The poses and the approved keyframes of the video anchor slots of an enabled drawn path with
    /// keyframes. With required approval a slot without one stops the render.
    /// </summary>
    static (IReadOnlyList<CameraKeyframePlan.Pose> Poses, CameraAnchorApproval[] Approved) ApprovedKeyframes(Segment row)
    {
        var director = row.Data["camera_director"];
        if (!JsonValues.Flag(director, "enabled") || DrawnCameraPath.Read(director?["drawn_path"] ?? new JsonObject()) is not { KeyframesEnabled: true, HasRoute: true, LookAtTarget: true } path)
            return ([], []);
        return (CameraKeyframePlan.Build(path), [.. path.VideoAnchorSlots.Select(slot => path.ApprovedKeyframes.FirstOrDefault(a => a.Slot == slot) ?? (path.RequireApprovedKeyframes
            ? throw new InvalidDataException($"Kamerafahrt mit Freigabepflicht: Das Schlüsselbild {KeyframeSlots[slot]} ist noch nicht freigegeben. Bitte erzeugen und freigeben oder die Freigabepflicht abschalten.")
            : null)).OfType<CameraAnchorApproval>()]);
    }
}
