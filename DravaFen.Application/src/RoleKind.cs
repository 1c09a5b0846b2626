/*
 * Sorts library roles into person, animal, vehicle or object, and derives German labels and
 * identity rules for prompts from that kind. Lookups by name go through the project's character
 * library and ignore case.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>Art einer Rolle aus der Rollenbibliothek: Person, Tier, Fahrzeug oder Objekt.</summary>
public static class RoleKind
{
    public const string Person = "person";
    public const string Animal = "animal";
    public const string Vehicle = "vehicle";
    public const string Object = "object";

    /// <summary>
    /// Builds a new array on every access.
    /// </summary>
    public static string[] Values => new[] { Person, Animal, Vehicle, Object };

    public static string Of(JsonNode? role) =>
        Normalize(JsonValues.Text(role, "role_type", ""));

    /// <summary>
    /// The comparison is case-sensitive, and any unknown or empty type counts as a person.
    /// </summary>
    public static string Normalize(string type) =>
        Values.Contains(type) ? type : Person;

    /// <summary>
    /// Vehicles and objects count as objects; animals do not.
    /// </summary>
    public static bool IsObject(JsonNode? role)
    {
        return Of(role) is Vehicle or Object;
    }

    public static string Label(JsonNode? role) => Of(role) switch
    {
        Animal => "Tier",
        Vehicle => "Fahrzeug",
        Object => "Gegenstand",
        _ => "Person"
    };

    public const string DefaultPersonRules =
        "Gesichtsform, Proportionen, Kleidung und individuelle Merkmale unverändert lassen.";

    /// <summary>
    /// An object role whose rule is empty or still the person default gets the material rule
    /// instead. Otherwise the stored text is returned, which may be empty.
    /// </summary>
    public static string Rules(JsonNode? role) =>
        IsObject(role) && JsonValues.Text(role, "identity_rules", "") is var r
            && r is "" or DefaultPersonRules
            ? "Form, Proportionen, Material, Farbe und charakteristische konstruktive Details aus der Sachreferenz bewahren."
            : JsonValues.Text(role, "identity_rules", "");

    /// <summary>Sucht die Rolle per Name in der Rollenbibliothek, ohne Groß-/Kleinschreibung.</summary>
    public static JsonObject? Find(ProjectDocument p, string name) =>
        p.Data["character_library"] is JsonArray library
            ? library.OfType<JsonObject>().FirstOrDefault(r =>
                JsonValues.Text(r, "name", "").Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;

    public static bool IsObject(ProjectDocument p, string name) =>
        IsObject(Find(p, name));

    public static string ReferenceRule(JsonObject role) => IsObject(role)
        ? $"zeigt ausschließlich das {(Of(role) == Vehicle ? "Fahrzeug" : "Objekt")} '{JsonValues.Text(role, "name", "")}'. "
            + "Form und Design erhalten; keine Person, kein Gesicht, keine Referenzkulisse übernehmen."
        : $"zeigt die Originalidentität der Rolle '{JsonValues.Text(role, "name", "")}'. "
            + "Dieselbe Figur, keine zusätzliche Person; Referenzhintergrund und Gruppenpose nicht übernehmen.";

    /// <summary>
    /// An unknown name still gets a plain reference sentence, so callers always receive text.
    /// </summary>
    public static string ReferenceRule(ProjectDocument p, string name) =>
        Find(p, name) is { } r ? ReferenceRule(r) : $"ist die Identitätsreferenz für '{name}'.";
}
