/*
 * The stored settings of the tray app: one JSON file in the program's folder under the user's
 * application data. Load gives the defaults when no file is stored or it cannot be read.
 */
using System;
using System.IO;
using System.Text.Json;

/// <summary>
/// Settings for ERP DB Backup Service, as the settings dialog edits them.
/// </summary>
internal sealed class BackupConfig
{
    /// <summary>
    /// Folder of the settings file; Log keeps its "logs" folder beside it.
    /// </summary>
    public static string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ErpDbBackup");

    private static string ConfigFile => Path.Combine(ConfigDir, "config.json");

    public static string DefaultBackupPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ERP-Backups");

    public string ServerUrl { get; set; } = "";

    public string Token { get; set; } = "";

    public string BackupPath { get; set; } = DefaultBackupPath;

    /// <summary>
    /// First run of the day as "HH:mm".
    /// </summary>
    public string BackupTimeOfDay { get; set; } = "03:00";

    public double BackupIntervalHours { get; set; } = 24;

    public int MaxBackupsToKeep { get; set; } = 7;

    public bool AutoStartWithWindows { get; set; } = true;

    public static BackupConfig Load()
    {
        try
        {
            if (File.Exists(ConfigFile))
            {
                return JsonSerializer.Deserialize<BackupConfig>(File.ReadAllText(ConfigFile)) ?? new BackupConfig();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Einstellungen nicht lesbar: " + ex.Message);
        }
        return new BackupConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
