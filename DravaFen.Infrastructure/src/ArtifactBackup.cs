/*
 * Immutable records with value equality: a BackupSnapshot gathers lists of roots, files, links and
 * directories, and each link or directory is placed by a Root string plus a Relative path.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace DravaFen.Infrastructure;

public sealed record BackupLink(string Root, string Relative, string Target);
public sealed record BackupDirectory(string Root, string Relative);

public sealed record BackupSnapshot(
    string Format, string Id, DateTime CreatedUtc, string Machine, string Compression,
    List<BackupRoot> Roots, List<BackupFile> Files, List<BackupLink> Links,
    List<BackupDirectory> Directories)
{
    /// <summary>
    /// Mode sits outside the constructor parameters, so a snapshot that never sets it gets
    /// BackupMode.All.
    /// </summary>
    public BackupMode Mode { get; init; } = BackupMode.All;
}
/// <summary>
/// Done and Total default to zero, so a report with only a message carries no counts.
/// </summary>
public sealed record BackupProgress(string Message, long Done = 0, long Total = 0);
public sealed record BackupResult(string Id, int Files, long Bytes, long AddedBytes);
public sealed record RestoreResult(string Directory, IReadOnlyDictionary<string, string> Paths, string? SettingsDirectory);
