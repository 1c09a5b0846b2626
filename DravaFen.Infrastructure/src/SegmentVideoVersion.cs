namespace DravaFen.Infrastructure;

/// <summary>A selectable video version of a segment with its display label.</summary>
public sealed record SegmentVideoVersion(string Path, string Label);
