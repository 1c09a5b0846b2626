/*
 * Finds the bundled upscaling and frame-interpolation executables by checking a fixed list of
 * paths under the app's base directory and its parent. It returns the first executable that has
 * the required model folder beside it, and throws FileNotFoundException otherwise.
 */
namespace DravaFen.Infrastructure;

public static class BundledVideoTools
{
    public static string RealEsrgan(string? previousPath = null) => Resolve("Real-ESRGAN", "realesrgan-ncnn-vulkan.exe", "models");
    public static string Rife(string? previousPath = null) => Resolve("RIFE", "rife-ncnn-vulkan.exe", "rife-v4.6");

    private static string Resolve(string name, string executable, string requiredDirectory)
    {
        var baseDirectory = AppContext.BaseDirectory;
        // There are six candidates in this order: Tools, ThirdParty, then a tool-specific folder,
        // first under the base directory and then under its parent. If there is no parent, the
        // base directory is checked twice.
        foreach (var candidate in new[] { baseDirectory, Directory.GetParent(Path.TrimEndingDirectorySeparator(baseDirectory))?.FullName ?? baseDirectory }.SelectMany(basePath => new[]
        {
            Path.Combine(basePath, "Tools", name, executable),
            Path.Combine(basePath, "ThirdParty", name, executable),
            name == "RIFE" ? Path.Combine(basePath, "rife-ncnn-vulkan", executable) : Path.Combine(basePath, "realesrgan-ncnn-vulkan-20220424-windows", executable)
        }))
        {
            // An executable without its sibling model folder is skipped, so an incomplete copy
            // falls through to later candidates.
            if (File.Exists(candidate) && Directory.Exists(Path.Combine(Path.GetDirectoryName(candidate)!, requiredDirectory)))
            {
                return Path.GetFullPath(candidate);
            }
        }

        // The message names only the first expected path, not every location that was checked.
        throw new FileNotFoundException($"{name} fehlt im DravaFen-Programmpaket. Erwartet: {Path.Combine(baseDirectory, "Tools", name, executable)} (einschließlich '{requiredDirectory}'). Bitte das vollständige Offline-Setup erneut erstellen und installieren. Es ist keine manuelle EXE-Auswahl erforderlich.");
    }
}
