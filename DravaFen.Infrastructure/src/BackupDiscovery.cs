/*
 * Finds and restores backup content. BackupDiscovery.Find collects existing program, settings,
 * tool, Python and current-project paths into tagged BackupSource records. BackupPolicy combines
 * each tag with a BackupMode to decide which roots and which files beneath them go into a backup.
 * BackupAccess reads a saved backup from either a checked zip archive or a plain folder.
 * ActivateSettings copies restored settings files into the live settings folder, keeps the old
 * copies beside them and puts them back if any copy fails.
 */
using System.Collections;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DravaFen.Application;
using DravaFen.Domain;

namespace DravaFen.Infrastructure;

/// <summary>
/// Reads a backup from a zip archive when the path is an existing file, otherwise from a folder
/// under that path; a null zip marks folder mode.
/// </summary>
internal sealed class BackupAccess : IDisposable
{
    private readonly string root;
    private readonly ZipArchive? zip;
    public BackupAccess(string path)
    {
        // When no file exists at the path, the constructor stops here with zip left null, so every
        // later read goes to the folder.
        root = path; if (!File.Exists(path)) return;
        zip = ZipFile.OpenRead(path);
        try
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only three entry kinds are accepted: the format file, snapshot JSON files named by a
            // timestamp and a 32-hex-digit id (each optionally with a .sha256 companion), and .gz
            // objects named by 64 hex digits inside a two-hex-digit subfolder.
            var csharpAllowed = new System.Text.RegularExpressions.Regex(@"^(backup-format\.json|Snapshots/[0-9]{8}_[0-9]{6}_[a-f0-9]{32}\.json(\.sha256)?|Objects/[a-f0-9]{2}/[a-f0-9]{64}\.gz)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // A single duplicate name (compared case-insensitively) or a single unmatched entry
            // rejects the whole archive. The catch closes the archive, because a throwing
            // constructor hands the caller no object to dispose.
            foreach (var e in zip.Entries) if (!names.Add(e.FullName) || !csharpAllowed.IsMatch(e.FullName)) throw new InvalidDataException("Kein gültiges DravaFen-Projektarchiv.");
        }
        catch { zip.Dispose(); throw; }
    }
    /// <summary>
    /// In zip mode a missing entry throws FileNotFoundException. In folder mode the relative path
    /// is resolved through BackupService.SafePath before the file is opened.
    /// </summary>
    public Stream Open(string relative) => zip == null ? File.OpenRead(BackupService.SafePath(root, relative)) : zip.GetEntry(relative) is { } entry ? entry.Open() : throw new FileNotFoundException("Datei fehlt im Sicherungsarchiv: " + relative);
    /// <summary>
    /// Buffers the whole entry in memory.
    /// </summary>
    public byte[] Bytes(string relative) { using var s = Open(relative); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }
    /// <summary>
    /// In zip mode, .sha256 companions do not end in .json and so are skipped. Names are returned
    /// without the .json extension. A missing Snapshots folder yields an empty sequence.
    /// </summary>
    public IEnumerable<string> SnapshotNames() => zip != null ? zip.Entries.Where(e => e.FullName.StartsWith("Snapshots/") && e.FullName.EndsWith(".json")).Select(e => Path.GetFileNameWithoutExtension(e.FullName)) : !Directory.Exists(Path.Combine(root, "Snapshots")) ? [] : Directory.GetFiles(Path.Combine(root, "Snapshots"), "*.json").Select(Path.GetFileNameWithoutExtension)!;
    public void Dispose() => zip?.Dispose();
}

public static class BackupDiscovery
{
    public static string ResolveProgramDirectory(string programDirectory)
    {
        // A blank argument, or a path that cannot be parsed, falls back to the running program's
        // base directory.
        if (string.IsNullOrWhiteSpace(programDirectory)) return AppContext.BaseDirectory;
        try
        {
            var full = Path.GetFullPath(programDirectory.Trim().Trim('"'));
            // A path to an existing file, or any path ending in .exe, is reduced to its folder;
            // for example, a quoted path to a program .exe becomes the folder that holds it.
            return File.Exists(full) || full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(full) ?? AppContext.BaseDirectory : full;
        }
        catch (ArgumentException) { return AppContext.BaseDirectory; }
        catch (NotSupportedException) { return AppContext.BaseDirectory; }
    }
    /// <summary>
    /// Order matters: the first path added keeps its label and tag, and later duplicates are
    /// dropped.
    /// </summary>
    public static IReadOnlyList<BackupSource> Find(string program, string settings, ProjectDocument? project)
    {
        var result = new List<BackupSource>();
        // Only paths that exist are added, and each is stored as a full path.
        void Add(string? path, string label, string tag = "data") { if (!string.IsNullOrWhiteSpace(path) && (Directory.Exists(path) || File.Exists(path)) && !result.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase))) result.Add(new(Path.GetFullPath(path), label, tag)); }
        Add(program, "DravaFen-Programm", "program"); Add(settings, "DravaFen-Einstellungen", "settings");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Entries whose name contains Python get the Python label; all of these keep the default
        // data tag.
        foreach (var n in new[] { "Comfy-Desktop/ComfyUI-Installs", "Comfy-Desktop/ComfyUI-Shared", "Programs/ComfyUI", "Programs/Comfy", "Programs/@comfyorgcomfyui-electron", "ComfyUI", "Programs/Python", "Python" }) Add(Path.Combine(local, n), n.Contains("Python") ? "Python-Installation" : "Comfy: " + n);
        foreach (var n in new[] { "ComfyUI", "Comfy Desktop", "@comfyorgcomfyui-electron" }) Add(Path.Combine(roaming, n), "Comfy-Einstellungen");
        Add(FaceSwitchService.DefaultBackend, "Face-Switch-Laufzeit", "faceswitch");
        foreach (var tool in new[] { "ffmpeg.exe", "ffprobe.exe" })
        {
            // Only the first PATH directory that holds each tool is used.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                var file = Path.Combine(dir.Trim('"'), tool);
                if (File.Exists(file)) { Add(file, "Videowerkzeug: " + tool); break; }
            }
        }
        if (project != null) 
        {
            Add(project.Directory, "Aktuelles Projekt", "project");
            // Role assets get the project_asset tag, so BackupPolicy counts them as project
            // content.
            foreach (var role in new[] { "song", "hero", "hero2", "vocal", "vocal2", "vocal_choir" }) Add(project.Asset(role), "Projektquelle: " + role, "project_asset");
            foreach (var key in new[] { "csharp_ffmpeg", "csharp_ffprobe", "csharp_faceswitch_backend", "csharp_faceswitch_python" }) Add(project.Asset(key), "Installation: " + key);
            // Empty image references are skipped; the others are resolved through the project
            // before the existence check.
            foreach (var segment in project.Segments) foreach (var image in new[] { segment.StartImage, segment.EndImage, segment.SceneReference }) if (image.Length > 0) Add(project.Resolve(image), "Szenenbild", "project_asset");
            // Only string values of the workflow_paths object are taken; any other value kinds are
            // ignored.
            if (project.Data["workflow_paths"] is System.Text.Json.Nodes.JsonObject wf) foreach (var item in wf) if (item.Value is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var text)) Add(project.Resolve(text), "Workflow: " + item.Key);
        }
        return result;
    }
    public static void ActivateSettings(RestoreResult restored, string target)
    {
        if (restored.SettingsDirectory == null || !Directory.Exists(restored.SettingsDirectory)) throw new InvalidDataException("Die Sicherung enthält keinen erkannten DravaFen-Einstellungsordner.");
        // Only the three known settings files that exist in the restored state are activated.
        var names = new[] { "settings.json", "session.json", "backup-profile.json" }.Where(n => File.Exists(Path.Combine(restored.SettingsDirectory, n))).ToArray();
        if (names.Length == 0) throw new InvalidDataException("Keine DravaFen-Einstellungen im Sicherungsstand.");
        Directory.CreateDirectory(target);
        // The timestamp and GUID make the folder name unique. BackupPolicy.Include leaves out
        // folders with this prefix, so later backups skip these copies.
        var backupDir = Path.Combine(target, "Vor_Wiederherstellung_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backupDir);
        // Whether each file existed is recorded before anything is overwritten; rollback uses this
        // to tell restored files from new ones.
        var existing = names.ToDictionary(n => n, n => File.Exists(Path.Combine(target, n)));
        foreach (var n in names) if (existing[n]) File.Copy(Path.Combine(target, n), Path.Combine(backupDir, n));
        try
        {
            foreach (var n in names)
            {
                var temp = Path.Combine(target, n + "." + Guid.NewGuid().ToString("N") + ".tmp");
                // Each file is copied to a temporary name in the target folder and then moved over
                // the live file, so the live file is replaced by a rename. The finally block
                // deletes the temporary file if the move did not happen.
                try { File.Copy(Path.Combine(restored.SettingsDirectory, n), temp); File.Move(temp, Path.Combine(target, n), true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        catch
        {
            // On any failure, files that existed before are copied back from the saved folder and
            // files that did not exist are deleted, and then the exception is rethrown.
            foreach (var n in names) { if (existing[n]) File.Copy(Path.Combine(backupDir, n), Path.Combine(target, n), true); else File.Delete(Path.Combine(target, n)); }
            throw;
        }
    }
}

public static class BackupPolicy
{
    public static bool Project(string tag) => tag is "project" or "project_asset" or "personal";
    /// <summary>
    /// All takes every tag, Projects takes only project tags, and any other mode takes only
    /// non-project tags.
    /// </summary>
    public static bool Eligible(string tag, BackupMode mode) => mode == BackupMode.All || (mode == BackupMode.Projects ? Project(tag) : !Project(tag));
    public static bool Include(string relative, string tag, bool directory, BackupMode mode)
    {
        // Only the default mode applies the filters below; every other mode includes every path.
        if (mode != default) return true;
        var parts = relative.Replace('\\', '/').Split('/');
        // Anything under site-packages or node_modules is kept before the exclusion list is
        // checked, so a cache folder inside site-packages still stays.
        if (parts.Any(p => p.Equals("site-packages", StringComparison.OrdinalIgnoreCase) || p.Equals("node_modules", StringComparison.OrdinalIgnoreCase))) return true;
        // A path with any excluded folder name is dropped, for example output/a.txt or
        // logs/run.txt.
        if (parts.Any(p => new[] { "input", "output", "inputs", "outputs", "renders", "renders_raw", "csharp_output", "projects", "projekte", "roles", "role_profiles", "user", "workflows", "logs", "temp", "tmp", ".cache", "__pycache__", "local storage", "session storage", "indexeddb", "service worker", "gpucache", "cache", "code cache", "crashpad", "sessions", "network", "vor_wiederherstellung" }.Contains(p.ToLowerInvariant()) || p.StartsWith("Vor_Wiederherstellung_", StringComparison.OrdinalIgnoreCase))) return false;
        // Directories that pass the checks above are kept, except for directories inside the
        // settings root.
        if (directory) return tag != "settings";
        var name = Path.GetFileName(relative).ToLowerInvariant();
        // Browser-profile, credential and .env files are always dropped in this mode.
        if (name is "cookies" or "history" or "login data" or "web data" or "preferences" or "tokens.json" or "secure preferences" or "credentials.json" or "api_keys.json" or "auth.json" or "secrets.json" || name == ".env" || name.StartsWith(".env.")) return false;
        // From the settings root, only a top-level settings.json is kept; sub/settings.json is
        // dropped.
        if (tag == "settings") return name == "settings.json" && parts.Length == 1;
        // Project, session, role and style documents and the project file types are dropped.
        if (name is "project.json" or "session.json" or "backup-profile.json" or "role.json" || name.EndsWith(".csharp.json") || MvfFileTypes.HasExtension(name, ".mvfpr") || MvfFileTypes.HasExtension(name, ".mvfdb") || MvfFileTypes.HasExtension(name, ".mvfst") || name.EndsWith(".mvfstyles.json")) return false;
        var ext = Path.GetExtension(name);
        // Media and subtitle files are dropped unless a folder such as lib or assets lies on their
        // path; lib/icon.png is kept, clip.mp4 is not.
        return !new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff", ".mp4", ".mkv", ".mov", ".avi", ".wav", ".mp3", ".flac", ".aac", ".ogg", ".srt", ".ass" }.Contains(ext) || parts.Any(p => new[] { "site-packages", "node_modules", "resources", "assets", "lib", "libs", "frontend", "web" }.Contains(p.ToLowerInvariant()));
    }
}
public sealed record BackupSource(string Path, string Label, string Tag = "data");
public sealed record BackupRoot(string Id, string Path, string Label, string Tag, bool Directory);
/// <summary>
/// Hash defaults to an empty string when no hash has been computed.
/// </summary>
public sealed record BackupFile(string Root, string Relative, long Length, DateTime ModifiedUtc, string Hash = "");
