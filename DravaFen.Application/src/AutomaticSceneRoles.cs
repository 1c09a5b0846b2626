/*
 * Works out which character-library entries a scene row uses by combining names saved on the row
 * with library names found in the scene text. Resolve then requires each matched entry to be
 * approved ("freigegeben") and to have a primary image whose SHA-256 still equals the stored hash,
 * throwing otherwise, and it allows at most eight entries. Signature joins the resolved entries
 * into one string, so it throws whenever Resolve throws. SingerName chooses among the non-object
 * names for target "1" or "2". Every entry point returns an empty result when Enabled is false.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DravaFen.Domain;
namespace DravaFen.Application;

public static class AutomaticSceneRoles
{
    /// <summary>
    /// The project flag "csharp_auto_all_roles" is passed as the fallback for the row flag
    /// "auto_all_roles", and true is passed as the fallback for the project flag.
    /// </summary>
    public static bool Enabled(ProjectDocument project, Segment row) => JsonValues.Flag(row.Data, "auto_all_roles", JsonValues.Flag(project.Data, "csharp_auto_all_roles", true));
    /// <summary>Gespeicherte Rollen zuerst, danach die in der Szene genannten Rollen.</summary>
    public static IReadOnlyList<string> Names(ProjectDocument project, Segment row)
    {
        if (!Enabled(project, row)) return [];
        bool noPeople = LocationMemory.ExplicitlyNoPeople(row.Scene);
        // A "ROLLEN: keine/ohne referenzrollen" line anywhere in the scene is matched per line and
        // case-insensitively, and it suppresses all roles, including object roles.
        if (Regex.IsMatch(row.Scene, @"(?im)^\s*ROLLEN\s*:\s*(?:keine|ohne)\s+referenzrollen\b")) return [];
        var saved = row.Data["rollen_namen"] as JsonArray ?? [];
        // Non-string array items become "" and are dropped. Saved names come first, so the
        // case-insensitive Distinct keeps their spelling over a mentioned duplicate. With noPeople
        // set, only object roles survive.
        return saved.OfType<JsonValue>().Select(n => n.TryGetValue<string>(out var s) ? s.Trim() : "")
            .Where(n => n.Length > 0).Concat(MentionedNames(project, row.Scene)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => !noPeople || RoleKind.IsObject(project, name)).ToArray();
    }
    public static string? SingerName(ProjectDocument project, Segment row, string target)
    {
        if (target != "1" && target != "2") return null;
        var names = Names(project, row).Where(name => !RoleKind.IsObject(project, name)).ToArray();
        var profile = project.Data["role_profiles"]?[target]; string id = JsonValues.Text(profile, "library_role_id");
        // With a library id, only that entry counts: the result is null if the entry is missing,
        // is an object, or is not named among the scene's person names. Without an id, only target
        // "1" with exactly one person name falls back to that name.
        if (id.Length > 0)
        {
            var assigned = (project.Data["character_library"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(r => JsonValues.Text(r, "id") == id);
            return assigned is null || RoleKind.IsObject(assigned) ? null : names.FirstOrDefault(name => name.Equals(JsonValues.Text(assigned, "name"), StringComparison.OrdinalIgnoreCase));
        }
        return target == "1" && names.Length == 1 ? names[0] : null;
    }
    public static IReadOnlyList<string> MentionedNames(ProjectDocument project, string scene)
    {
        var known = project.Data["character_library"] as JsonArray ?? [];
        return MatchKnownNames(known.OfType<JsonObject>().Select(r => JsonValues.Text(r, "name")), scene);
    }
    internal static IReadOnlyList<string> MatchKnownNames(IEnumerable<string> names, string text)
    {
        // Blank names and case-insensitive duplicates are removed, and the longest names come
        // first, so the result is in that order.
        var candidates = names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(name => name.Length).ToArray();
        var aliases = candidates.ToLookup(n => CanonicalName(n), StringComparer.OrdinalIgnoreCase);
        return candidates.Where(name =>
        {
            string canonical = CanonicalName(name);
            // A single leading article is dropped from the search pattern only when no other
            // candidate shares that form. "Der Bäcker" alone therefore also matches "bäcker", but
            // if "Bäcker" also exists, each name is searched in full.
            string pattern = canonical.Length > 0 && aliases[canonical].Count() == 1 ? canonical : name;
            // Letter/digit lookarounds are used instead of \b so that umlauts count as word
            // characters. "Anna" does not match inside "Annas".
            return Regex.IsMatch(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(pattern) + @"(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }).ToArray();
    }
    internal static string CanonicalName(string name) => Regex.Replace(name, @"^(?:der|die|das)\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public static IReadOnlyList<JsonObject> Resolve(ProjectDocument project, Segment row)
    {
        if (!Enabled(project, row)) return [];
        var rows = (project.Data["character_library"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
        var resolved = new List<JsonObject>();
        foreach (var name in Names(project, row))
        {
            // Names with no library entry, such as stale saved names, are skipped without an
            // error.
            var item = rows.FirstOrDefault(r => string.Equals(JsonValues.Text(r, "name"), name, StringComparison.OrdinalIgnoreCase)); if (item is null) continue;
            if (!string.Equals(JsonValues.Text(item, "review_status"), "freigegeben", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Rolle '{name}' ist noch nicht freigegeben.");
            string path = project.Resolve(JsonValues.Text(item, "primary"));
            if (!File.Exists(path)) throw new FileNotFoundException($"Rollenbild fehlt: {name}", path);
            // The whole file is hashed and compared with the stored hex, ignoring case, so any
            // changed byte throws. The file is read again on every call.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), JsonValues.Text(item, "primary_sha256"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Rollenbild wurde verändert: {name}");
            resolved.Add(item);
        }
        // The limit is checked only after every entry has been validated, so an unapproved or
        // changed role is reported before the count.
        if (resolved.Count > 8) throw new InvalidDataException("Mehr als acht referenzierte Rollen in einer Einstellung. Szene bitte aufteilen.");
        return resolved;
    }
    public static string Signature(ProjectDocument project, Segment row)
    {
        if (!Enabled(project, row)) return "";
        // The kind is left out for "person". The height uses invariant culture, so the string does
        // not depend on the machine's locale.
        return string.Join("|", Resolve(project, row).Select(r => JsonValues.Text(r, "name") + ":"
            + (RoleKind.Of(r) == "person" ? "" : RoleKind.Of(r) + ":")
            + JsonValues.Text(r, "primary_sha256") + ":" + JsonValues.Number(r, "height_cm").ToString(CultureInfo.InvariantCulture)));
    }
}
