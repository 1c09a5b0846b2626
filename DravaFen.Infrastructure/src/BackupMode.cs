/*
 * Selects the scope of a backup: Installation, Projects or All.
 */
namespace DravaFen.Infrastructure;

public enum BackupMode
{
    Installation,
    Projects,
    All
}
