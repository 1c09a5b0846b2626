/*
 * The setup window: shows the target folder (default %LOCALAPPDATA%\Programs\DravaFen) and copies the
 * published DravaFen program, expected in the folder "DravaFen" beside DravaFen.Setup.exe, into it
 * with all subfolders (Tools, Templates, ...), so DravaFen.exe ends up directly in the target folder.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Setup;

public sealed class Installer : Window
{
    /// <summary>
    /// Default target under the user's local application data; the user can edit it in the text box
    /// before pressing the button.
    /// </summary>
    private readonly TextBox target = new() { Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DravaFen") };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public Installer()
    {
        Title = "DravaFen Setup";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        var install = new Button { Content = "Installieren", Margin = new Thickness(0, 8, 0, 0) };
        install.Click += (_, _) => Install();
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = "Zielordner:" });
        panel.Children.Add(target);
        panel.Children.Add(install);
        panel.Children.Add(status);
        Content = panel;
    }

    private void Install()
    {
        var source = Path.Combine(AppContext.BaseDirectory, "DravaFen");
        // Only DravaFen.exe is checked; when it is absent nothing is copied and the expected path
        // appears in the status line instead.
        if (!File.Exists(Path.Combine(source, "DravaFen.exe")))
        {
            status.Text = "Programmdateien fehlen: " + Path.Combine(source, "DravaFen.exe");
            return;
        }
        try
        {
            // Whitespace is trimmed first and then surrounding quotes, so a pasted quoted path
            // works; a relative entry resolves against the current directory, and an unusable path
            // throws into the catch below.
            var destination = Path.GetFullPath(target.Text.Trim().Trim('"'));
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(destination, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // Existing files are overwritten, so a second run updates an installation; files
                // in the target that the source lacks are left as they are.
                File.Copy(file, copy, true);
            }
            status.Text = "DravaFen wurde installiert: " + Path.Combine(destination, "DravaFen.exe");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Files copied before the failure stay in the target folder.
            status.Text = "Zielordner nicht beschreibbar: " + e.Message;
        }
    }
}
