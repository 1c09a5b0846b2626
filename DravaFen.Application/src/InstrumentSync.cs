/*
 * Decides when a segment's instrument is synced and whether that forces a separate masked singing
 * pass. It also checks the preconditions for that combined mode. The project's piano_from_vocal2
 * flag is passed as the fallback for the segment's finger_sync flag. ValidateDual throws with a
 * reason when the renderer, voices or cast don't fit.
 */
using System.IO;
using DravaFen.Domain;

namespace DravaFen.Application;
// Optional instrument lock.
public static class InstrumentSync
{
    public const string Key = "finger_sync";
    public static bool Enabled(ProjectDocument project, Segment row)
        => JsonValues.Flag(row.Data, Key, JsonValues.Flag(project.Data, "piano_from_vocal2"));
    public static bool PianoReserved(ProjectDocument project, Segment row)
        => JsonValues.Flag(project.Data, "piano_from_vocal2") || Enabled(project, row);
    /// <summary>
    /// An explicit finger_sync key on the segment demands dual mode on any renderer. An inherited
    /// setting demands it only on Fast H3 or Ref2VA.
    /// </summary>
    public static bool RequiresDual(ProjectDocument project, Segment row, RenderPlan plan)
        => Enabled(project, row) && plan.LipSync
           && (row.Data.ContainsKey(Key) || plan.Renderer is "Fast H3" or "Ref2VA");
    public static void ValidateDual(ProjectDocument project, Segment row, RenderPlan plan)
    {
        if (plan.Renderer is not ("Fast H3" or "Ref2VA")
            || JsonValues.Flag(row.Data, "h3_direct_endpoints"))
            throw new InvalidDataException("FingerSync + LipSync: für den Klavierdurchgang Fast H3 oder Ref2VA wählen (direkte H3-Endpunkte aus). Der separate Gesangsdurchgang benutzt maskiertes LTX 2.3.");
        // Requires exactly one voice, targeting figure 1, plus an existing vocal asset file.
        if (plan.Voices.Count != 1 || plan.Voices[0].Target != "1" || !File.Exists(project.Asset("vocal")))
            throw new InvalidDataException("FingerSync + LipSync benötigt genau eine isolierte Gesangsspur (Vocal Figur 1) und die Klavierspur (Vocal Figur 2).");
        // When automatic scene roles are on, their names set the cast size instead of the plan's
        // cast.
        var castSize = AutomaticSceneRoles.Enabled(project, row)
            ? AutomaticSceneRoles.Names(project, row).Count : plan.Cast.Count;
        if (castSize != 1 || JsonValues.Flag(row.Data, "choir_visible"))
            throw new InvalidDataException("Der maskierte Instrument-/Gesangsmodus unterstützt zunächst einen einzelnen Sänger ohne sichtbaren Chor.");
    }
}
