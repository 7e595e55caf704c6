/*
 * Starts the tray app without a main window and runs the message loop until the app ends it, then
 * disposes the tray object.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// Main entry point for ERP DB Backup Service.
/// Runs as a system tray application (no main window).
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // This must run before any window is created, because text rendering defaults cannot be
        // changed afterwards.
        ApplicationConfiguration.Initialize();
        var trayApp = new BackupTrayApp();
        // Run without a form returns only when Application.Exit or ExitThread is called.
        Application.Run();
        trayApp.Dispose();
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

internal static class AppVersion
{
    public const string Current = "1.0.1";
}
