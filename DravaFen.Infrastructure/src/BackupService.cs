/*
 * Captures a set of source files and folders into a content-addressed store, then reads the store
 * back to list, verify, export or restore snapshots. CreateAsync first walks every source into
 * lists of roots, files, directories and directory links, adding further roots that it discovers
 * along the way. It then hashes each file, writes each new hash once as a gzip blob under Objects,
 * and publishes a JSON manifest under Snapshots with a SHA-256 sidecar. Every reader goes through
 * Read, which checks the store marker, the sidecar hash and the manifest structure before any blob
 * is touched. RestoreAsync builds everything in a staging folder and moves it into place only as
 * the last step.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DravaFen.Infrastructure;

/// <summary>
/// Stateless apart from its static regexes and options, so one instance can serve several calls;
/// concurrent writers to one store are kept apart by the lock file that CreateAsync holds.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Written into both the store marker and every manifest; CheckStore and Read reject anything
    /// that carries a different value.
    /// </summary>
    private const string Format = "DravaFen.Backup/1";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Matches the ids that CreateAsync builds: a UTC timestamp in yyyyMMdd_HHmmss form, an
    /// underscore, then a GUID as 32 lowercase hex digits. Ids are also used as file names, so the
    /// pattern keeps them free of separators.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9]{8}_[0-9]{6}_[a-f0-9]{32}$");
    /// <summary>
    /// Matches a lowercase hex SHA-256 digest, which is the form produced by ToHexString followed
    /// by ToLowerInvariant everywhere in this class.
    /// </summary>
    private static readonly Regex HashPattern = new("^[a-f0-9]{64}$");

    /// <summary>
    /// Runs two passes. The first pass only records metadata and discovers further roots. The
    /// second pass opens each file, checks it against that metadata, hashes it and stores it. The
    /// manifest is written last, so a snapshot becomes visible only after all of its blobs exist.
    /// </summary>
    public Task<BackupResult> CreateAsync(string store, IReadOnlyList<BackupSource> sources, bool optimal, IProgress<BackupProgress>? progress, CancellationToken token, BackupMode mode = BackupMode.All, IReadOnlyList<string>? excludedPaths = null) =>
        Task.Run(async () =>
        {
            store = Path.GetFullPath(store);
            if (sources.Count == 0) throw new InvalidDataException("Mindestens eine Quelle auswählen.");
            // Rejects a store that lies inside or equals any source, because enumerating that
            // source would otherwise pick up the backup's own blobs.
            if (sources.Any(s => Inside(store, s.Path))) throw new InvalidDataException("Die Sicherung muss außerhalb aller ausgewählten Quellen liegen.");
            Directory.CreateDirectory(store);
            var marker = Path.Combine(store, "backup-format.json");
            // The marker is created only in an empty folder; an existing non-empty folder without
            // a marker is refused, so unrelated files never become part of a store.
            if (!File.Exists(marker))
            {
                if (Directory.EnumerateFileSystemEntries(store).Any()) throw new InvalidDataException("Für die erste Sicherung einen leeren Zielordner verwenden.");
                await File.WriteAllTextAsync(marker, new System.Text.Json.Nodes.JsonObject { ["format"] = Format, ["scope"] = (int)mode }.ToJsonString(), token);
            }
            CheckStore(store);
            // FileShare.None makes a second CreateAsync on the same store fail while this one
            // runs; the lock lasts until the method returns.
            using var writeLock = new FileStream(Path.Combine(store, ".write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // A marker without a scope is treated as 2. Each store accepts only the one mode that
            // was recorded when it was first used.
            var scope = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(marker, token))!["scope"]?.GetValue<int>() ?? 2;
            if (scope != (int)mode) throw new InvalidDataException("Sicherungsarten nicht im selben Ordner mischen. Für Installation ohne persönliche Projektdaten einen eigenen Sicherungsordner wählen.");
            var roots = new List<BackupRoot>();
            var files = new List<BackupFile>();
            var links = new List<BackupLink>();
            var directories = new List<BackupDirectory>();

            // Adds a root unless the policy excludes its tag or it is already covered. Because
            // sources are processed shortest path first, a parent folder is registered before any
            // folder nested in it, and the nested one is then skipped. For example, C:\A is added
            // and C:\A\B is dropped. Settings sources are exempt from the nesting rule and are
            // skipped only as exact duplicates.
            void AddReference(BackupSource source)
            {
                if (!BackupPolicy.Eligible(source.Tag, mode)) return;
                var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source.Path));
                var isDir = Directory.Exists(path);
                if (!isDir && !File.Exists(path)) throw new FileNotFoundException("Sicherungsquelle fehlt.", path);
                if (Inside(store, path)) throw new InvalidDataException("Verknüpfungsziel enthält den Sicherungsordner: " + path);
                if (roots.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)) ||
                    source.Tag != "settings" && roots.Any(r => r.Directory && Inside(path, r.Path))) return;
                // The 1000-root cap keeps ids within s0000 to s0999, which is exactly what Read's
                // s plus four digits check accepts.
                if (roots.Count >= 1000) throw new InvalidDataException("Zu viele verknüpfte Sicherungsquellen.");
                roots.Add(new BackupRoot("s" + roots.Count.ToString("0000"), path, source.Label, source.Tag, isDir));
            }

            foreach (var source in sources.OrderBy(s => Path.GetFullPath(s.Path).Length))
                AddReference(source);
            if (roots.Count == 0) throw new InvalidDataException("Keine Quelle passt zur gewählten Sicherungsart.");
            // Indexes rather than foreach because roots grows during the loop: links, pyvenv.cfg
            // and model path files append new roots, and those are enumerated in later iterations.
            for (var i = 0; i < roots.Count; i++)
            {
                var root = roots[i];
                progress?.Report(new BackupProgress("Erfassen: " + root.Path, 0, 0));
                if (root.Directory) Enumerate(root.Path);
                else AddFile(root.Path, Path.GetFileName(root.Path));

                // Records the file with an empty hash; the second pass fills the hash in. Length
                // and last write time are kept so that the second pass can detect changes.
                void AddFile(string path, string relative)
                {
                    if (!BackupPolicy.Include(relative, root.Tag, false, mode) ||
                        mode == default(BackupMode) && excludedPaths?.Any(p => Inside(path, p)) == true) return;
                    var file = new FileInfo(path);
                    // The result is discarded; the call only throws when the relative name could
                    // not be restored safely.
                    SafePath(store, relative);
                    files.Add(new BackupFile(root.Id, relative, file.Length, file.LastWriteTimeUtc, ""));
                    // For a small pyvenv.cfg, a line such as home = C:\Py makes that folder a root
                    // of its own, provided the folder exists, so the base interpreter that the
                    // environment depends on is captured too.
                    if (mode != BackupMode.Projects && file.Length < 1048576 && file.Name.Equals("pyvenv.cfg", StringComparison.OrdinalIgnoreCase))
                        foreach (var line in File.ReadLines(path))
                        {
                            var kv = line.Split('=', 2);
                            if (kv.Length == 2 && kv[0].Trim() == "home" && Directory.Exists(kv[1].Trim()))
                                AddReference(new BackupSource(kv[1].Trim(), "Python-Basis einer Umgebung", "python"));
                        }
                    // Scans a small model paths file line by line. Known keys give a path
                    // directly. A value of | opens a block in which bare lines (or drive-letter
                    // paths that contain a colon) count as paths until the next known key. A
                    // base_path entry becomes the base for the relative paths that follow it.
                    // Every existing target folder becomes a data root.
                    if (mode != BackupMode.Projects && file.Length < 1048576 && file.Name.Equals("extra_model_paths.yaml", StringComparison.OrdinalIgnoreCase))
                    {
                        var baseDir = file.DirectoryName!;
                        var inInclude = false;
                        foreach (var raw in File.ReadLines(path))
                        {
                            // Drops everything after #, which also cuts any path that contains
                            // that character.
                            var line = raw.Split('#', 2)[0].Trim();
                            if (line.Length == 0) continue;
                            var keyed = Regex.Match(line, @"^(base_path|checkpoints|diffusion_models|text_encoders|clip|clip_vision|vae|loras|controlnet|upscale_models|embeddings|audio_encoders|geometry_estimation)\s*:\s*(.*)$");
                            var value = keyed.Success ? keyed.Groups[2].Value.Trim().Trim('"', '\'') :
                                inInclude && (!line.Contains(':') || Regex.IsMatch(line, @"^[A-Za-z]:[\\/]")) ? line.Trim('"', '\'') : "";
                            if (value == "|") { inInclude = true; continue; }
                            if (keyed.Success) inInclude = false;
                            if (value.Length == 0) continue;
                            value = Environment.ExpandEnvironmentVariables(value);
                            // Relative values resolve against the file's own folder, or against
                            // the latest base_path seen above them.
                            var target = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(baseDir, value));
                            if (keyed.Success && keyed.Groups[1].Value == "base_path") baseDir = target;
                            if (Directory.Exists(target)) AddReference(new BackupSource(target, "Externer Comfy-Modellpfad", "data"));
                        }
                    }
                }

                // Recurses through real folders. Directory links are not followed; each one is
                // recorded as a link, and its resolved target is added as a separate root, so the
                // target's content is stored once under that root.
                void Enumerate(string dir)
                {
                    token.ThrowIfCancellationRequested();
                    foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        token.ThrowIfCancellationRequested();
                        // Stored relative paths always use forward slashes, which is the only
                        // separator that SafePath accepts on the way back.
                        var rel = Path.GetRelativePath(root.Path, entry.FullName).Replace('\\', '/');
                        if (!BackupPolicy.Include(rel, root.Tag, entry.Attributes.HasFlag(FileAttributes.Directory), mode) ||
                            mode == default(BackupMode) && excludedPaths?.Any(p => Inside(entry.FullName, p)) == true) continue;
                        if (entry.Attributes.HasFlag(FileAttributes.Directory))
                        {
                            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                            {
                                var target = entry.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? throw new IOException("Verknüpfungsziel nicht auflösbar: " + entry.FullName);
                                // A target that equals its own path root, such as D:\ (both sides
                                // trim to D:), is refused so that a link can never pull in a whole
                                // drive.
                                if (string.Equals(Path.GetPathRoot(target)?.TrimEnd('\\','/'), target.TrimEnd('\\','/'), StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidDataException("Verknüpfung auf eine gesamte Festplatte nicht automatisch sichern: " + target);
                                AddReference(new BackupSource(target, "Verknüpft: " + entry.Name, mode == BackupMode.Projects ? "project_asset" : "data"));
                                links.Add(new BackupLink(root.Id, rel, target));
                            }
                            else { directories.Add(new BackupDirectory(root.Id, rel)); Enumerate(entry.FullName); }
                        }
                        else AddFile(entry.FullName, rel);
                    }
                }
            }
            // Second pass. total is the uncompressed byte count for progress reporting, and added
            // counts only the compressed bytes of blobs this run created.
            var total = files.Sum(f => f.Length);
            long done = 0, added = 0;
            var byId = roots.ToDictionary(r => r.Id);
            for (var i = 0; i < files.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var f = files[i];
                var root = byId[f.Root];
                // A directory root joins the root path and the validated relative path; for a file
                // root, the root path is itself the file.
                var source = root.Directory ? SafePath(root.Path, f.Relative) : root.Path;
                progress?.Report(new BackupProgress($"Prüfen und sichern ({i + 1}/{files.Count}): {source}", done, total));
                await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                // The file must still match the length and write time captured during enumeration;
                // otherwise the manifest would describe a different file.
                if (input.Length != f.Length || File.GetLastWriteTimeUtc(source) != f.ModifiedUtc) throw new IOException("Quelldatei hat sich verändert; Comfy und andere schreibende Programme schließen: " + source);
                // The blob name is the content hash, so identical files in any root or snapshot
                // share one blob, and an existing blob is not written again.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token)).ToLowerInvariant();
                var blob = Blob(store, hash);
                if (!File.Exists(blob))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
                    // Writes to a uniquely named temp file next to the blob and renames it only
                    // after verification. A cancelled or failed write therefore never leaves a
                    // partial blob, and the finally block removes the leftover temp file.
                    var temporary = blob + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        // Rewinds because hashing consumed the stream.
                        input.Position = 0;
                        await using var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true);
                        await using (var gzip = new GZipStream(output, optimal ? CompressionLevel.Optimal : CompressionLevel.Fastest))
                        {
                            // Rehashes the bytes as they are compressed, so the blob is proven to
                            // hold exactly the content whose hash names it, even if the file
                            // changed between the two reads.
                            using var secondHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                            var buffer = new byte[1024 * 1024]; int n;
                            while ((n = await input.ReadAsync(buffer, token)) != 0)
                            {
                                secondHash.AppendData(buffer, 0, n);
                                await gzip.WriteAsync(buffer.AsMemory(0, n), token);
                            }
                            if (Convert.ToHexString(secondHash.GetHashAndReset()).ToLowerInvariant() != hash)
                                throw new IOException("Datei während der Sicherung verändert: " + source);
                        }
                        token.ThrowIfCancellationRequested();
                        File.Move(temporary, blob);
                        added += new FileInfo(blob).Length;
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                // Checked again after reading, including the case where the blob already existed
                // and the file was hashed only once.
                if (input.Length != f.Length || File.GetLastWriteTimeUtc(source) != f.ModifiedUtc) throw new IOException("Datei während der Sicherung verändert: " + source);
                // The records are immutable, so the entry in the list is replaced with a copy that
                // carries the hash.
                files[i] = f with { Hash = hash };
                done += f.Length;
                progress?.Report(new BackupProgress("Gesichert: " + source, done, total));
            }
            // The leading timestamp makes ordinal ordering chronological, and the GUID keeps two
            // snapshots taken in the same second distinct.
            var id = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N");
            // UtcNow is read a second time here, so the stored creation time can differ slightly
            // from the timestamp in the id.
            var snapshot = new BackupSnapshot(Format, id, DateTime.UtcNow, Environment.MachineName,
                optimal ? "gzip-optimal" : "gzip-fast", roots, files, links, directories) { Mode = mode };
            var snapshots = Path.Combine(store, "Snapshots");
            Directory.CreateDirectory(snapshots);
            var manifest = Path.Combine(snapshots, id + ".json");
            var temp = manifest + ".tmp";
            // The sidecar hash is written before the manifest is renamed into place, so a manifest
            // under its final name always has its sidecar. The .tmp and .sha256 names never match
            // IdPattern, so Snapshots ignores them.
            try
            {
                var data = JsonSerializer.SerializeToUtf8Bytes(snapshot, Json);
                await File.WriteAllBytesAsync(temp, data, token);
                await File.WriteAllTextAsync(manifest + ".sha256", Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), token);
                token.ThrowIfCancellationRequested();
                File.Move(temp, manifest);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return new BackupResult(id, files.Count, total, added);
        }, token);

    /// <summary>
    /// Because ids start with the timestamp, descending string order lists the newest snapshot
    /// first.
    /// </summary>
    public static IReadOnlyList<string> Snapshots(string store)
    {
        using var access = new BackupAccess(store);
        CheckStore(access);
        return access.SnapshotNames().Where(s => IdPattern.IsMatch(s)).OrderDescending().ToArray();
    }

    /// <summary>
    /// Performs the full Read validation even though only the mode is needed.
    /// </summary>
    public static BackupMode SnapshotMode(string store, string id)
    {
        using var access = new BackupAccess(store);
        return Read(access, id).Mode;
    }

    /// <summary>
    /// Builds a zip that mirrors the store layout (marker, one manifest, its sidecar and every blob
    /// it references), written to a temp file and renamed at the end. Blobs are already gzip, so
    /// entries use NoCompression.
    /// </summary>
    public Task ExportArchiveAsync(string store, string id, string destination, IProgress<BackupProgress>? progress, CancellationToken token) =>
        Task.Run(async () =>
        {
            using var access = new BackupAccess(store);
            var snapshot = Read(access, id);
            destination = Path.GetFullPath(destination);
            // The rename at the end does not overwrite, so an existing archive is refused up
            // front.
            if (File.Exists(destination)) throw new IOException("Archivdatei existiert bereits. Einen neuen Dateinamen wählen.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    // Distinct removes repeated blob names, since several files can share one hash
                    // and a zip must not receive the same entry twice.
                    var names = new[] { "backup-format.json", "Snapshots/" + id + ".json", "Snapshots/" + id + ".json.sha256" }
                        .Concat(snapshot.Files.Select(f => "Objects/" + f.Hash[..2] + "/" + f.Hash + ".gz").Distinct()).ToArray();
                    for (var i = 0; i < names.Length; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        progress?.Report(new BackupProgress($"Archivdatei schreiben ({i + 1}/{names.Length})", i, names.Length));
                        using var input = access.Open(names[i]);
                        using var entry = archive.CreateEntry(names[i], CompressionLevel.NoCompression).Open();
                        await input.CopyToAsync(entry, token);
                    }
                }
                token.ThrowIfCancellationRequested();
                File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }, token);

    /// <summary>
    /// Validates the hash before it becomes part of a path. The first two hex characters form a
    /// subfolder: a hash beginning ab goes to Objects/ab/&lt;hash&gt;.gz.
    /// </summary>
    private static string Blob(string store, string hash)
    {
        if (!HashPattern.IsMatch(hash)) throw new InvalidDataException("Ungültige Dateiprüfsumme.");
        return Path.Combine(store, "Objects", hash[..2], hash + ".gz");
    }

    private static void CheckStore(string store) { using var access = new BackupAccess(store); CheckStore(access); }

    /// <summary>
    /// Any store whose marker lacks the expected format string is refused before snapshots are read
    /// or written.
    /// </summary>
    private static void CheckStore(BackupAccess access)
    {
        var marker = System.Text.Json.Nodes.JsonNode.Parse(access.Bytes("backup-format.json"));
        if (marker?["format"]?.GetValue<string>() != Format) throw new InvalidDataException("Kein DravaFen-Sicherungsordner. Den Ordner mit backup-format.json wählen.");
    }

    /// <summary>
    /// Returns a manifest only if every check passes: the store marker, the sidecar hash, the
    /// header fields, unique root ids of the form sNNNN and unique rooted root paths, safe relative
    /// paths, and no path used twice within a root.
    /// </summary>
    private static BackupSnapshot Read(BackupAccess access, string id)
    {
        CheckStore(access);
        if (!IdPattern.IsMatch(id)) throw new InvalidDataException("Ungültiger Sicherungsstand.");
        var manifestName = "Snapshots/" + id + ".json";
        var manifestBytes = access.Bytes(manifestName);
        var manifestHash = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
        // The sidecar content is trimmed, so a trailing newline does not cause a mismatch.
        if (manifestHash != System.Text.Encoding.UTF8.GetString(access.Bytes(manifestName + ".sha256")).Trim())
            throw new InvalidDataException("Die Beschreibung des Sicherungsstands ist beschädigt.");
        var snapshot = JsonSerializer.Deserialize<BackupSnapshot>(manifestBytes) ?? throw new InvalidDataException("Leere Sicherung.");
        if (snapshot.Format != Format || snapshot.Id != id || snapshot.Roots is null || snapshot.Files is null ||
            snapshot.Links is null || snapshot.Directories is null || snapshot.Roots.Count == 0 ||
            snapshot.Roots.Any(r => !Regex.IsMatch(r.Id, "^s[0-9]{4}$") || !Path.IsPathRooted(r.Path)) ||
            snapshot.Roots.Select(r => r.Id).Distinct().Count() != snapshot.Roots.Count ||
            snapshot.Roots.Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != snapshot.Roots.Count)
            throw new InvalidDataException("Ungültige Sicherungsbeschreibung.");
        var rootIds = snapshot.Roots.Select(r => r.Id).ToHashSet();
        // One set covers directories, files and links together, so the same relative path in one
        // root cannot appear as two different kinds of entry; comparison ignores case.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in snapshot.Directories)
        {
            if (!rootIds.Contains(d.Root) || !paths.Add(d.Root + "/" + d.Relative)) throw new InvalidDataException("Ungültiger Ordnereintrag.");
            // Only the shape of the relative path is validated here; the combined temp path is not
            // used.
            SafePath(Path.GetTempPath(), d.Relative);
        }
        foreach (var f in snapshot.Files)
        {
            if (!rootIds.Contains(f.Root) || f.Length < 0 || !HashPattern.IsMatch(f.Hash) || !paths.Add(f.Root + "/" + f.Relative))
                throw new InvalidDataException("Ungültiger Dateieintrag.");
            SafePath(Path.GetTempPath(), f.Relative);
        }
        foreach (var link in snapshot.Links)
        {
            if (!rootIds.Contains(link.Root) || !Path.IsPathRooted(link.Target) || !paths.Add(link.Root + "/" + link.Relative)) throw new InvalidDataException("Ungültige Ordnerverknüpfung.");
            SafePath(Path.GetTempPath(), link.Relative);
        }
        // Each link target must be a root or lie inside a directory root so that restore can map
        // it. Entries below a link path are refused because the restored link occupies that path.
        foreach (var link in snapshot.Links)
        {
            if (!snapshot.Roots.Any(r => string.Equals(r.Path, link.Target, StringComparison.OrdinalIgnoreCase) || r.Directory && Inside(link.Target, r.Path)))
                throw new InvalidDataException("Verknüpfungsziel fehlt in der Sicherung.");
            if (paths.Any(p => p.StartsWith(link.Root + "/" + link.Relative + "/", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Dateien unterhalb einer Verknüpfung sind nicht zulässig.");
        }
        // Requires one length per hash, because ReadBlob measures each blob against the length of
        // whichever file entry it is given.
        if (snapshot.Files.GroupBy(f => f.Hash).Any(g => g.Select(f => f.Length).Distinct().Count() != 1))
            throw new InvalidDataException("Widersprüchliche Dateigrößen in der Sicherung.");
        return snapshot;
    }

    /// <summary>
    /// Decompresses in 1 MiB chunks. It stops as soon as output exceeds the recorded length, so an
    /// oversized blob cannot run on, and it checks both length and hash at the end. With a null
    /// output it only verifies. Bytes are written before the final check, so a caller has to
    /// discard its output if this throws.
    /// </summary>
    private static async Task ReadBlob(BackupAccess access, BackupFile file, Stream? output, CancellationToken token)
    {
        await using var input = access.Open("Objects/" + file.Hash[..2] + "/" + file.Hash + ".gz");
        await using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024]; long length = 0; int n;
        while ((n = await gzip.ReadAsync(buffer, token)) != 0)
        {
            length += n;
            if (length > file.Length) throw new InvalidDataException("Dateigröße stimmt nicht: " + file.Relative);
            sha.AppendData(buffer, 0, n);
            if (output != null) await output.WriteAsync(buffer.AsMemory(0, n), token);
        }
        if (length != file.Length || Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != file.Hash) throw new InvalidDataException("Beschädigte Sicherungsdatei: " + file.Relative);
    }

    public Task VerifyAsync(string store, string id, IProgress<BackupProgress>? progress, CancellationToken token) =>
        Task.Run(async () =>
        {
            using var access = new BackupAccess(store);
            var snapshot = Read(access, id);
            long done = 0, total = snapshot.Files.Sum(f => f.Length);
            // Each distinct hash is checked once. done therefore grows only by one file length per
            // hash, and the closing report sets it to total.
            foreach (var file in snapshot.Files.GroupBy(f => f.Hash).Select(g => g.First()))
            {
                token.ThrowIfCancellationRequested();
                progress?.Report(new BackupProgress("Prüfen: " + file.Relative, done, total));
                await ReadBlob(access, file, null, token);
                done += file.Length;
            }
            progress?.Report(new BackupProgress("Sicherungsstand vollständig geprüft.", total, total));
        }, token);

    /// <summary>
    /// Restores into a staging folder beside the destination. The steps run in order: create
    /// folders, write files, rewrite paths in text files, create links, write the report and the
    /// start scripts, then move staging to the destination. Any failure deletes staging.
    /// </summary>
    public Task<RestoreResult> RestoreAsync(string store, string id, string destination, IProgress<BackupProgress>? progress, CancellationToken token) =>
        Task.Run(async () =>
        {
            using var access = new BackupAccess(store);
            var snapshot = Read(access, id);
            destination = Path.GetFullPath(destination);
            // The destination must be new, and it must lie outside both the store and every
            // original directory root, so nothing existing is overwritten or mixed in.
            if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("Wiederherstellung benötigt einen neuen, noch nicht vorhandenen Zielordner.");
            if (Inside(destination, store) || snapshot.Roots.Any(r => r.Directory && Inside(destination, r.Path)))
                throw new InvalidDataException("Wiederherstellung außerhalb der Sicherung und der ursprünglichen Quellen anlegen.");
            var parent = Path.GetDirectoryName(destination)!;
            Directory.CreateDirectory(parent);
            var staging = Path.Combine(parent, ".mvf_restore_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                // Wraps a path for cmd and doubles % so that it is not read as a variable.
                static string Quote(string p) => "\"" + p.Replace("%", "%%") + "\"";
                // Each root gets the folder Daten/<id>_<name>: the last path segment, with
                // characters other than letters, digits, _ . - replaced by _, cut to 40
                // characters. For example, C:\Tools\my app with id s0003 becomes
                // Daten\s0003_my_app.
                static string NewRootDir(string baseDir, BackupRoot root) => Path.Combine(baseDir, "Daten", root.Id + "_" + Regex.Replace(Path.GetFileName(root.Path.TrimEnd('\\', '/')), @"[^\p{L}\p{N}_.-]", "_")[..Math.Min(40, Regex.Replace(Path.GetFileName(root.Path.TrimEnd('\\', '/')), @"[^\p{L}\p{N}_.-]", "_").Length)]);
                // A file root gets its own folder, and the file keeps its original name inside it.
                static string NewRootFile(string baseDir, BackupRoot root) => root.Directory ? NewRootDir(baseDir, root) : Path.Combine(NewRootDir(baseDir, root), Path.GetFileName(root.Path));
                // Maps each original root path to its location under the final destination rather
                // than staging, because rewritten files must point to where they will end up.
                var finalPaths = snapshot.Roots.ToDictionary(r => r.Path, r => NewRootFile(destination, r), StringComparer.OrdinalIgnoreCase);
                // Picks the longest root that covers the original path, so a nested root wins over
                // its parent. It throws when no root covers the path or when the mapped path would
                // leave baseDir.
                string NewPath(string original, string baseDir)
                {
                    var root = snapshot.Roots.Where(r => string.Equals(r.Path, original, StringComparison.OrdinalIgnoreCase) || r.Directory && Inside(original, r.Path))
                        .OrderByDescending(r => r.Path.Length).FirstOrDefault() ?? throw new InvalidDataException("Verknüpfungsziel wurde nicht mitgesichert: " + original);
                    var path = root.Directory ? Path.Combine(NewRootDir(baseDir, root), Path.GetRelativePath(root.Path, original)) : Path.Combine(NewRootDir(baseDir, root), Path.GetFileName(root.Path));
                    if (!Inside(path, baseDir)) throw new InvalidDataException("Verknüpfungsziel verlässt den Wiederherstellungsordner.");
                    return path;
                }
                // Turns a staging path into the same path under the final destination.
                string FinalPath(string p) => Path.Combine(destination, Path.GetRelativePath(staging, p));
                foreach (var root in snapshot.Roots) Directory.CreateDirectory(NewRootDir(staging, root));
                long done = 0, total = snapshot.Files.Sum(f => f.Length);
                var roots = snapshot.Roots.ToDictionary(r => r.Id);
                // Folders are created before files, so empty folders from the snapshot exist too.
                foreach (var d in snapshot.Directories) Directory.CreateDirectory(SafePath(NewRootDir(staging, roots[d.Root]), d.Relative));
                foreach (var file in snapshot.Files)
                {
                    token.ThrowIfCancellationRequested();
                    progress?.Report(new BackupProgress("Wiederherstellen: " + file.Relative, done, total));
                    var output = SafePath(NewRootDir(staging, roots[file.Root]), file.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    // CreateNew cannot overwrite, because Read already rejected duplicate paths;
                    // if ReadBlob throws, the whole restore fails and staging is removed.
                    await using (var destinationStream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                        await ReadBlob(access, file, destinationStream, token);
                    File.SetLastWriteTimeUtc(output, file.ModifiedUtc);
                    done += file.Length;
                }
                // Rewrites old absolute paths only in config-like files of at most 8 MiB. Other
                // files remain byte-identical to the verified originals.
                foreach (var file in snapshot.Files)
                {
                    token.ThrowIfCancellationRequested();
                    var extension = Path.GetExtension(file.Relative).ToLowerInvariant();
                    if (file.Length > 8 * 1024 * 1024 ||
                        !new[] { ".json", ".mvfpr", ".mvfdb", ".yaml", ".yml", ".cfg", ".ini", ".pth", ".bat", ".cmd", ".ps1" }.Contains(extension)) continue;
                    var path = SafePath(NewRootDir(staging, roots[file.Root]), file.Relative);
                    try
                    {
                        // A strict UTF-8 decoder throws on invalid bytes. That exception, and
                        // malformed JSON, leave the file as it was restored.
                        var value = await File.ReadAllTextAsync(path, new System.Text.UTF8Encoding(false, true), token);
                        var remapped = false;
                        string Remap(string value)
                        {
                            var original = value;
                            // Longest keys are replaced first, so C:\A\B is mapped before C:\A can
                            // rewrite its prefix. Each root is tried in JSON-escaped form, native
                            // form and forward-slash form.
                            foreach (var oldNew in finalPaths.OrderByDescending(p => p.Key.Length))
                            {
                                value = ReplacePath(value, oldNew.Key.Replace("\\", "\\\\"), oldNew.Value.Replace("\\", "\\\\"));
                                value = ReplacePath(value, oldNew.Key, oldNew.Value);
                                value = ReplacePath(value, oldNew.Key.Replace('\\', '/'), oldNew.Value.Replace('\\', '/'));
                            }
                            remapped |= original != value;
                            return value;
                        }
                        string replacement;
                        if (extension == ".json" || extension == ".mvfpr" || extension == ".mvfdb")
                        {
                            // Rebuilds the tree, remapping property names and string values;
                            // numbers, booleans and nulls are copied unchanged.
                            System.Text.Json.Nodes.JsonNode? Clone(System.Text.Json.Nodes.JsonNode? node)
                            {
                                switch (node)
                                {
                                    case System.Text.Json.Nodes.JsonObject o: return new System.Text.Json.Nodes.JsonObject(o.Select(p => new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(Remap(p.Key), Clone(p.Value))));
                                    case System.Text.Json.Nodes.JsonArray a: return new System.Text.Json.Nodes.JsonArray(a.Select(Clone).ToArray());
                                    case System.Text.Json.Nodes.JsonValue v when v.TryGetValue<string>(out var s): return System.Text.Json.Nodes.JsonValue.Create(Remap(s));
                                    default: return node?.DeepClone();
                                }
                            }
                            var parsed = Clone(System.Text.Json.Nodes.JsonNode.Parse(value));
                            // Applies only to a JSON object that has a segments array, or to
                            // settings.json in the settings root. The .mvfdb files are only
                            // remapped.
                            if (extension != ".mvfdb" && parsed is System.Text.Json.Nodes.JsonObject root &&
                                (root["segments"] is System.Text.Json.Nodes.JsonArray || roots[file.Root].Tag == "settings" && Path.GetFileName(file.Relative) == "settings.json"))
                            {
                                foreach (var (name, executable) in new[] { ("csharp_ffmpeg", "ffmpeg.exe"), ("csharp_ffprobe", "ffprobe.exe") })
                                {
                                    var configured = root[name]?.GetValue<string>() ?? "";
                                    // An absolute tool path that is already set is kept. An empty
                                    // or relative one is replaced by a restored copy of the
                                    // executable, and files from file roots are preferred because
                                    // OrderBy puts false first.
                                    if (configured.Length > 0 && Path.IsPathRooted(configured)) continue;
                                    var replacementTool = snapshot.Files.Where(f => Path.GetFileName(f.Relative).Equals(executable, StringComparison.OrdinalIgnoreCase))
                                        .OrderBy(f => roots[f.Root].Directory).FirstOrDefault();
                                    if (replacementTool is not null)
                                    {
                                        root[name] = SafePath(NewRootDir(destination, roots[replacementTool.Root]), replacementTool.Relative);
                                        remapped = true;
                                    }
                                }
                                var faceSwitch = snapshot.Roots.FirstOrDefault(r => r.Tag == "faceswitch");
                                // Fills the backend folder only when the setting is empty and a
                                // faceswitch root exists, pointing it at that root's final folder.
                                if (faceSwitch is not null && string.IsNullOrEmpty(root["csharp_faceswitch_backend"]?.GetValue<string>()))
                                {
                                    root["csharp_faceswitch_backend"] = NewRootDir(destination, faceSwitch);
                                    remapped = true;
                                }
                            }
                            // Re-serialises only when something changed, because re-serialising
                            // rewrites the file's formatting.
                            replacement = remapped ? parsed?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? value : value;
                        }
                        else replacement = Remap(value);
                        if (replacement != value) await File.WriteAllTextAsync(path, replacement, new System.Text.UTF8Encoding(false), token);
                    }
                    catch (System.Text.DecoderFallbackException) { }
                    catch (JsonException) { }
                }
                // Links are created after content is written, so writing files never follows a
                // link. Targets point to the final destination, and the check against staging
                // confirms that the target's copy lies inside this restore.
                foreach (var link in snapshot.Links)
                {
                    token.ThrowIfCancellationRequested();
                    var linkPath = SafePath(NewRootDir(staging, roots[link.Root]), link.Relative);
                    var target = NewPath(link.Target, destination);
                    _ = NewPath(link.Target, staging); // validates copied target
                    Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
                    DirectoryLink.Create(linkPath, target);
                }
                var report = new System.Text.StringBuilder("DravaFen-Wiederherstellung\n\nOriginale Dateien wurden mit SHA-256 geprüft. Konfigurationspfade wurden auf die neue Ablage angepasst.\n\n");
                foreach (var pair in finalPaths) report.AppendLine(pair.Key + "\n  -> " + pair.Value);
                report.AppendLine("\nWindows, .NET Desktop Runtime, GPU-Treiber und Installationsregistrierung sind nicht Teil einer Dateisicherung. Python-Umgebungen können trotz Pfadanpassung eine Reparatur benötigen. Alte Installationen bleiben unverändert.\n");
                await File.WriteAllTextAsync(Path.Combine(staging, "Wiederherstellung.txt"), report.ToString(), token);
                await File.WriteAllTextAsync(Path.Combine(staging, "Pfade.json"), JsonSerializer.Serialize(finalPaths, Json), token);
                // Writes one numbered start script for each main.py whose folder also holds a
                // comfy subfolder. The Python interpreter is searched from that folder upward, but
                // never above staging.
                var startCounter = 0;
                foreach (var file in snapshot.Files.Where(f => Path.GetFileName(f.Relative) == "main.py"))
                {
                    var path = SafePath(NewRootDir(staging, roots[file.Root]), file.Relative);
                    var comfy = Path.GetDirectoryName(path)!;
                    if (!Directory.Exists(Path.Combine(comfy, "comfy"))) continue;
                    string? python = null;
                    for (var search = comfy; search is not null && Inside(search, staging); search = Path.GetDirectoryName(search))
                    {
                        python = new[] { Path.Combine(search, ".venv", "Scripts", "python.exe"), Path.Combine(search, "venv", "Scripts", "python.exe"), Path.Combine(search, "python_embeded", "python.exe") }.FirstOrDefault(File.Exists);
                        if (python is not null) break;
                    }
                    if (python is null) continue;
                    // A root whose path contains ComfyUI-Shared adds directory options for each of
                    // its user, input and output subfolders that exist.
                    var shared = snapshot.Roots.FirstOrDefault(r => r.Path.Contains("ComfyUI-Shared", StringComparison.OrdinalIgnoreCase));
                    var dirArgs = "";
                    if (shared is not null) foreach (var (name, option) in new[] { ("user", "--user-directory"), ("input", "--input-directory"), ("output", "--output-directory") })
                        if (Directory.Exists(Path.Combine(NewRootDir(staging, shared), name)))
                            dirArgs += " " + option + " " + Quote(Path.Combine(NewRootDir(destination, shared), name));
                    var listenPort = 8188;
                    var settings = snapshot.Roots.FirstOrDefault(r => r.Tag == "settings");
                    if (settings is not null)
                    {
                        var settingsFile = Path.Combine(NewRootDir(staging, settings), "settings.json");
                        if (File.Exists(settingsFile))
                            try
                            {
                                var value = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settingsFile))?["comfy"]?.GetValue<string>();
                                if (Uri.TryCreate(value, UriKind.Absolute, out var uri)) listenPort = uri.Port;
                            }
                            catch (JsonException) { }
                    }
                    // The script is written as UTF-8 without BOM, so chcp 65001 makes cmd read the
                    // paths correctly, and DisableDelayedExpansion keeps ! in paths literal. All
                    // paths in it point to the final destination.
                    await File.WriteAllTextAsync(Path.Combine(staging, $"Comfy_Start_{++startCounter}.cmd"),
                        "@echo off\r\nchcp 65001 >nul\r\nsetlocal DisableDelayedExpansion\r\n" +
                        "cd /d " + Quote(FinalPath(comfy)) + "\r\n" +
                        Quote(FinalPath(python)) + " " + Quote(FinalPath(path)) + " --listen 127.0.0.1 --port " + listenPort + dirArgs + "\r\npause\r\n", new System.Text.UTF8Encoding(false), token);
                }
                token.ThrowIfCancellationRequested();
                // staging and destination share a parent, so the move happens on one volume and
                // the restore appears all at once.
                Directory.Move(staging, destination);
                var copiedSettings = snapshot.Roots.FirstOrDefault(r => r.Tag == "settings");
                // The returned path for the copied settings folder is null when the snapshot has
                // no settings root.
                return new RestoreResult(destination, finalPaths, copiedSettings is null ? null : NewRootDir(destination, copiedSettings));
            }
            catch { if (Directory.Exists(staging)) Directory.Delete(staging, true); throw; }
        }, token);

    /// <summary>
    /// Replaces oldPath only where it is not continued by further name characters, so a sibling
    /// folder whose name starts with the same text is left alone.
    /// </summary>
    private static string ReplacePath(string value, string oldPath, string newPath) =>
        Regex.Replace(value, Regex.Escape(oldPath) + (oldPath.EndsWith('\\') || oldPath.EndsWith('/') ? "" : @"(?![\p{L}\p{N}_.-])"), _ => newPath, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static string Full(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
    /// <summary>
    /// The separator check means C:\AB is not inside C:\A; comparison ignores case, and a path
    /// counts as inside itself.
    /// </summary>
    public static bool Inside(string path, string root) => string.Equals(Full(path), Full(root), StringComparison.OrdinalIgnoreCase) || Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts only non-empty relative paths that use forward slashes and contain no empty, . or ..
    /// segments, no reserved characters, and no segment ending in a dot or space. The combined full
    /// path must then still lie within root, otherwise an exception is thrown.
    /// </summary>
    public static string SafePath(string root, string relative) =>
        string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Split('/').Any(p => p is "" or "." or ".." || p.IndexOfAny([':', '<', '>', '"', '|', '?', '*']) >= 0 || p.EndsWith('.') || p.EndsWith(' '))
            ? throw new InvalidDataException("Unsicherer Pfad in der Sicherung: " + relative)
            : Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))) is var full && Inside(full, root) ? full : throw new InvalidDataException("Pfad verlässt den Wiederherstellungsordner.");
}
