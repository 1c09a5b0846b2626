/*
 * Checks that a scene's roles fit into the nine image slots left after the reserved images, then
 * binds each role name to the reference list that AutomaticRoleReferences selects for it. Select
 * rejects an overfull scene up front instead of trimming roles.
 */
using System.IO;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

public static class H3ReferenceSelection
{
    public const int MaxImages = 9;
    public sealed record BoundImage(string RoleName, IReadOnlyList<AutomaticRoleReferences.Reference> Images)
    {
        /// <summary>
        /// Returns the first of the role's references; the rest stay reachable through Images.
        /// </summary>
        public AutomaticRoleReferences.Reference Image => Images[0];
    }

    public static IReadOnlyList<BoundImage> Select(ProjectDocument project,
        IReadOnlyList<JsonObject> roles, string scene, int reserved, bool preferStyleVariants = false)
    {
        // Example: reserved 3 leaves 6 slots, so seven roles throw and six pass. A reserved count
        // outside 0..9 is rejected as an argument error.
        if (reserved is < 0 or > MaxImages) throw new ArgumentOutOfRangeException(nameof(reserved));
        int available = MaxImages - reserved;
        if (roles.Count > available)
            throw new InvalidDataException(
                $"H3-Referenzlimit: {roles.Count} Rollen und {reserved} Kulissen-/Fortsetzungsbilder " +
                $"benötigen {roles.Count + reserved} Bilder, erlaubt sind {MaxImages}. " +
                "Bitte die Einstellung aufteilen oder weniger feste Rollen gleichzeitig verwenden.");
        // One locked sheet may provide every angle, whole body and face test
        // image for its character. Referencing several sheets after the hard
        // slot cap would silently cut distinct roles away.
        return roles.Select(role => new BoundImage(
            JsonValues.Text(role, "name"),
            AutomaticRoleReferences.Select(project, role, scene, preferStyleVariants))).ToArray();
    }
}
