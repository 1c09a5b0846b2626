using System.Text.Json.Nodes;

namespace DravaFen.Application;

/// <summary>
/// Result of story-first scene drafting.
/// </summary>
public sealed record StoryFirstResult(IReadOnlyList<JsonObject> Segments, JsonArray Beats, bool UsedLocalAi, string Notice);
