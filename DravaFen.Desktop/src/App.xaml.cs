/*
 * The program's start: switches on the interface language before the first window opens, then
 * shows the main window.
 */
using System.Windows;

namespace DravaFen.Desktop;

public partial class App : System.Windows.Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        UiLanguage.Initialize();
        new MainWindow().Show();
    }
}
