/*
 * Packages a project's visual-style state into one JSON backup and restores it. ExportAsync
 * gathers custom prompts, preset prompts, the active style's settings and images, and one profile
 * for each other style. It validates the record and writes it through a temporary file. ReadAsync
 * size-checks and deserializes a file, then validates it. RestoreAsync validates again and edits a
 * deep copy of the project data, writing embedded images into a new folder under style_imports. It
 * returns only the ProjectKeys entries and deletes that folder if anything fails; images travel
 * inline as byte arrays, hence the per-image and whole-file caps.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DravaFen.Domain;

namespace DravaFen.Application;

/// <summary>
/// Profiles defaults to null so version 1 files without profiles still deserialize; Validate
/// requires it only for CurrentVersion.
/// </summary>
public sealed record VisualStyleBackup(string Format, int Version,
    Dictionary<string, string> CustomStyles, Dictionary<string, string> PresetPrompts, string ActiveStyle,
    string AutomaticPrompt, int DetailLevel, bool PaletteEnabled, int PaletteColors,
    StyleBackupImage[] StyleImages, StyleBackupImage? PaletteImage,
    Dictionary<string, StyleBackupProfile>? Profiles = null)
{
    public const string FileFormat = "DravaFen Visual Styles";
    public const int CurrentVersion = 2;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// The image cap is checked when reading from disk and again when validating; the file cap is
    /// checked before reading and after writing.
    /// </summary>
    private const int MaxImageBytes = 32 * 1024 * 1024;
    private const long MaxFileBytes = 150L * 1024 * 1024;
    /// <summary>
    /// RestoreAsync copies only these keys into its result, so any other change made on its working
    /// copy is dropped.
    /// </summary>
    public static readonly string[] ProjectKeys =
    [
        "visual_style_custom", "visual_style_profiles", "visual_style_prompts", "look_mode", "style",
        "look_detail_level", "style_reference_images", "art_palette_enabled", "art_palette_colors",
        "art_palette_image"
    ];

    public static async Task ExportAsync(ProjectDocument project, JsonObject globalStyles, string path)
    {
        var custom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Global styles come first, so a project-level entry with the same name, ignoring case,
        // wins; non-string values are skipped.
        foreach (var source in new[] { globalStyles, project.Data["visual_style_custom"] as JsonObject })
        {
            if (source is null) continue;
            foreach (var item in source)
            {
                if (item.Value is JsonValue value && value.TryGetValue(out string? style))
                {
                    // Remove then Add, rather than the indexer, so the later source's key spelling
                    // replaces the earlier one: global "Noir" then project "noir" leaves key
                    // "noir".
                    custom.Remove(item.Key);
                    custom.Add(item.Key, style);
                }
            }
        }
        var presets = VisualStyle.Choices.Where(VisualStyle.HasPreset)
            .ToDictionary(mode => mode, mode => VisualStyle.EditPrompt(project, mode), StringComparer.Ordinal);
        var images = new List<StyleBackupImage>();
        // A missing, empty or oversized image throws here and aborts the export before anything is
        // written.
        foreach (var file in StyleReferences.RequireFiles(project)) images.Add(await ReadImageAsync(file));
        var paletteSource = project.Asset("art_palette_image");
        // An empty asset string means there is no palette image.
        var palette = paletteSource.Length == 0 ? null : await ReadImageAsync(paletteSource);
        ArtPalette.Read(project);
        var profiles = new Dictionary<string, StyleBackupProfile>(StringComparer.OrdinalIgnoreCase);
        var active = JsonValues.Text(project.Data, "look_mode", "Aus Style / Handlung");
        foreach (string name in VisualStyle.Choices.Concat(custom.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The active style is skipped because its settings are stored at the top level;
            // Validate would reject a profile with the active style's name.
            if (string.Equals(name, active, StringComparison.OrdinalIgnoreCase)) continue;
            var data = VisualStyleProfiles.Find(project.Data["visual_style_profiles"] as JsonObject, name)
                ?? VisualStyleProfiles.Default();
            // The profile's stored values are cloned over a minimal document so they can be read
            // through the same helpers as a real project; DeepClone is needed because a JsonNode
            // can have only one parent.
            var profileData = new JsonObject { ["segments"] = new JsonArray(), ["look_mode"] = name };
            foreach (var (key, value) in data) profileData[key] = value?.DeepClone();
            var profileProject = new ProjectDocument(profileData, project.SavePath);
            var profileImages = new List<StyleBackupImage>();
            foreach (string file in StyleReferences.RequireFiles(profileProject))
                profileImages.Add(await ReadImageAsync(file));
            var profilePaletteSource = profileProject.Asset("art_palette_image");
            ArtPalette.Read(profileProject);
            profiles[name] = new StyleBackupProfile(VisualStyle.DetailLevel(profileProject),
                JsonValues.Flag(profileData, "art_palette_enabled", false),
                (int)JsonValues.Number(profileData, "art_palette_colors", 24),
                profileImages.ToArray(), profilePaletteSource.Length == 0 ? null : await ReadImageAsync(profilePaletteSource));
        }
        var backup = new VisualStyleBackup(FileFormat, CurrentVersion, custom, presets,
            JsonValues.Text(project.Data, "look_mode", "Aus Style / Handlung"),
            VisualStyle.EditPrompt(project, "Aus Style / Handlung"), VisualStyle.DetailLevel(project),
            JsonValues.Flag(project.Data, "art_palette_enabled", false),
            (int)JsonValues.Number(project.Data, "art_palette_colors", 24), images.ToArray(), palette,
            profiles);
        // Validating before writing means a backup that ReadAsync would reject never reaches disk.
        backup.Validate();
        // The file is written to a uniquely named sibling and moved over the target only after
        // serialization and the size check succeed; the finally block removes the temporary file
        // when the move did not happen.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, backup, Options);
            }
            // The size is only known after serialization, so it is checked on the written file.
            if (new FileInfo(temporary).Length > MaxFileBytes)
                throw new InvalidDataException("Die Bildstil-Sicherung ist zu groß.");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static async Task<VisualStyleBackup> ReadAsync(string path)
    {
        // Rejecting by length first avoids loading an oversized file into memory.
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new InvalidDataException("Die Bildstil-Sicherung ist zu groß.");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file containing only JSON null deserializes to null and is rejected here.
        var value = await JsonSerializer.DeserializeAsync<VisualStyleBackup>(stream)
            ?? throw new InvalidDataException("Keine Bildstil-Sicherung gefunden.");
        value.Validate();
        return value;
    }

    private static async Task<StyleBackupImage> ReadImageAsync(string path)
    {
        // Only size is checked here; the extension, lowercased so ".PNG" becomes ".png", is judged
        // later by ValidateImage.
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("Bild für die Bildstil-Sicherung fehlt.", path);
        long size = info.Length;
        if (size <= 0 || size > MaxImageBytes)
            throw new InvalidDataException("Ein Stil- oder Palettenbild ist leer oder größer als 32 MB: " + path);
        string extension = info.Extension.ToLowerInvariant();
        byte[] data = await File.ReadAllBytesAsync(path);
        return new StyleBackupImage(extension, data);
    }

    private void Validate()
    {
        // Both version 1 and CurrentVersion are accepted.
        if (Format != FileFormat || Version is not (1 or CurrentVersion) || CustomStyles is null
            || PresetPrompts is null || AutomaticPrompt is null || ActiveStyle is null
            || StyleImages is null)
            throw new InvalidDataException("Unbekanntes oder unvollständiges Bildstil-Sicherungsformat.");
        // known starts with the built-in choices and Add fails on a repeat, so a custom name equal
        // to a built-in or another custom name, ignoring case, is rejected, as is one with
        // surrounding whitespace.
        var known = new HashSet<string>(VisualStyle.Choices, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, prompt) in CustomStyles)
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || prompt is null || !known.Add(name))
                throw new InvalidDataException("Ungültiger oder doppelter Stilname: " + name);
        foreach (var (mode, prompt) in PresetPrompts)
            if (!VisualStyle.HasPreset(mode) || prompt is null)
                throw new InvalidDataException("Unbekannte Bildstil-Vorgabe: " + mode);
        // ActiveStyle must be a built-in or custom name, and an enabled palette needs either a
        // palette image or at least one style image.
        if (!known.Contains(ActiveStyle) || DetailLevel is < 0 or > 100 || PaletteColors is < 4 or > 64
            || StyleImages.Length > StyleReferences.Limit || (PaletteEnabled && PaletteImage is null && StyleImages.Length == 0))
            throw new InvalidDataException("Ungültige Bildstil- oder Paletteneinstellungen.");
        // The top-level settings are checked with the same rules as a profile by wrapping them in
        // a temporary one.
        ValidateProfile(new StyleBackupProfile(DetailLevel, PaletteEnabled, PaletteColors, StyleImages, PaletteImage));
        if (Version == CurrentVersion && Profiles is null)
            throw new InvalidDataException("Bildstil-Sicherung ohne Stilprofile.");
        // Seeding with ActiveStyle rejects a profile for the active style; the case-insensitive
        // set also rejects names like "Noir" and "noir" that the deserialized ordinal dictionary
        // would allow side by side.
        var profileKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ActiveStyle };
        foreach (var (name, profile) in Profiles ?? new Dictionary<string, StyleBackupProfile>())
        {
            if (!known.Contains(name) || !profileKnown.Add(name) || profile is null)
                throw new InvalidDataException("Ungültiges oder doppeltes Stilprofil: " + name);
            ValidateProfile(profile);
        }
    }

    private static void ValidateProfile(StyleBackupProfile profile)
    {
        if (profile.DetailLevel is < 0 or > 100 || profile.PaletteColors is < 4 or > 64
            || profile.StyleImages is null || profile.StyleImages.Length > StyleReferences.Limit
            || profile.PaletteEnabled && profile.PaletteImage is null && profile.StyleImages.Length == 0)
            throw new InvalidDataException("Ungültige Stilprofileinstellungen.");
        foreach (var image in profile.StyleImages) ValidateImage(image, false);
        if (profile.PaletteImage is not null) ValidateImage(profile.PaletteImage, true);
    }

    private static void ValidateImage(StyleBackupImage? image, bool palette)
    {
        // Data must be 1 byte to 32 MB; the extension comparison is case-sensitive, and ".bmp" is
        // allowed only for palette images.
        bool valid = image?.Data is { Length: > 0 } data && data.Length <= MaxImageBytes
            && (image.Extension is ".png" or ".jpg" or ".jpeg" or ".webp"
                || palette && image.Extension == ".bmp");
        if (!valid) throw new InvalidDataException("Ungültiges Bild in der Bildstil-Sicherung.");
    }

    public async Task<JsonObject> RestoreAsync(ProjectDocument project, JsonObject? globalStyles)
    {
        Validate();
        // All edits go to a deep copy, so project.Data itself is not changed by a restore.
        var data = (JsonObject)project.Data.DeepClone();
        var destination = new ProjectDocument(data, project.SavePath);
        // Capture runs on the copy before the backup's settings are applied and again after the
        // new top-level settings and images are set.
        VisualStyleProfiles.Capture(destination);
        var localCustom = JsonValues.Object(data, "visual_style_custom");
        // Global string styles that the project does not already offer are copied into the local
        // custom set, so they stay available next to the restored ones.
        if (globalStyles is not null)
            foreach (var item in globalStyles)
                if (!VisualStyle.ProjectChoices(destination).Contains(item.Key, StringComparer.OrdinalIgnoreCase)
                    && item.Value is JsonValue source && source.TryGetValue(out string? style))
                    localCustom[item.Key] = item.Value!.DeepClone();
        foreach (var (name, prompt) in CustomStyles)
        {
            string? existing = localCustom.Select(pair => pair.Key)
                .FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
            // A case variant is replaced by the backup's spelling: local "noir" plus backup "Noir"
            // leaves only "Noir".
            if (existing is not null && existing != name) localCustom.Remove(existing);
            localCustom[name] = prompt;
        }
        foreach (var (mode, prompt) in PresetPrompts) VisualStyle.SetPrompt(destination, mode, prompt);
        VisualStyle.SetPrompt(destination, "Aus Style / Handlung", AutomaticPrompt);
        // First throws if ProjectChoices has no case-insensitive match; the stored value takes the
        // spelling from ProjectChoices.
        data["look_mode"] = VisualStyle.ProjectChoices(destination)
            .First(name => string.Equals(name, ActiveStyle, StringComparison.OrdinalIgnoreCase));
        data["look_detail_level"] = DetailLevel;
        data["art_palette_enabled"] = PaletteEnabled;
        data["art_palette_colors"] = PaletteColors;

        // A fresh GUID folder keeps earlier imports intact; it is created only when the first
        // image is written.
        string folder = Path.Combine(project.Directory, "style_imports", Guid.NewGuid().ToString("N"));
        try
        {
            var references = new List<string>();
            for (int index = 0; index < StyleImages.Length; index++)
                references.Add(await WriteImageAsync(StyleImages[index], "style_" + (index + 1)));
            data["style_reference_images"] = StyleReferences.ToJson(references);
            // Removing the key when the backup has no palette keeps the project's old palette from
            // surviving the restore.
            if (PaletteImage is null) data.Remove("art_palette_image");
            else data["art_palette_image"] = await WriteImageAsync(PaletteImage, "palette");
            // These run after the new paths are set; any exception reaches the catch and removes
            // the written images.
            StyleReferences.RequireFiles(destination);
            ArtPalette.Read(destination);

            VisualStyleProfiles.Capture(destination);
            var catalogue = JsonValues.Object(data, "visual_style_profiles");
            int profileIndex = 0;
            foreach (var (name, profile) in Profiles ?? new Dictionary<string, StyleBackupProfile>())
            {
                // Numbering keeps file names apart: the second profile's first image becomes
                // "profile_2_style_1" plus its extension.
                string prefix = "profile_" + (++profileIndex) + "_";
                var profileReferences = new List<string>();
                for (int index = 0; index < profile.StyleImages.Length; index++)
                    profileReferences.Add(await WriteImageAsync(profile.StyleImages[index],
                        prefix + "style_" + (index + 1)));
                var values = new JsonObject
                {
                    ["look_detail_level"] = profile.DetailLevel,
                    ["style_reference_images"] = StyleReferences.ToJson(profileReferences),
                    ["art_palette_enabled"] = profile.PaletteEnabled,
                    ["art_palette_colors"] = profile.PaletteColors
                };
                if (profile.PaletteImage is not null)
                    values["art_palette_image"] = await WriteImageAsync(profile.PaletteImage, prefix + "palette");
                VisualStyleProfiles.Put(catalogue, name, values);
            }

            var accepted = new JsonObject();
            foreach (string key in ProjectKeys)
            {
                var value = data[key];
                if (value is not null) accepted[key] = value.DeepClone();
            }
            return accepted;
        }
        catch
        {
            // Only the new folder is deleted; nothing else on disk or in the project data was
            // changed.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            throw;
        }

        async Task<string> WriteImageAsync(StyleBackupImage image, string name)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name + image.Extension);
            await File.WriteAllBytesAsync(path, image.Data);
            // The returned path is relative to the project directory, e.g.
            // "style_imports/<guid>/palette.png".
            return Path.GetRelativePath(project.Directory, path);
        }
    }
}
