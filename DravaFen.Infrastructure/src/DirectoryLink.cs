/*
 * Recreates a linked folder of a restored installation: a symbolic directory link from link to
 * target.
 */
namespace DravaFen.Infrastructure;

public static class DirectoryLink
{
    public static void Create(string link, string target) => Directory.CreateSymbolicLink(link, target);
}
