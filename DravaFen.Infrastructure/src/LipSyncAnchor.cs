/*
 * Holds one face inspection, the chosen face and an optional region.
 */
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

public sealed record LipSyncAnchor(FaceInspection Inspection, FaceChoice Face, FaceRegion? Region = null);
