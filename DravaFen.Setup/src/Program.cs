/*
 * Runs a WPF message loop, showing an Installer window until the application shuts down.
 */
using System;
using System.Windows;

namespace DravaFen.Setup;

internal static class Program
{
    /// <summary>
    /// WPF windows must be created on a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        var app = new Application();
        app.Run(new Installer());
    }
}
