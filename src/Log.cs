/*
 * Appends time-stamped lines to one file a day in the "logs" folder beside the settings. Writes
 * come from timer, task and UI threads, so they are serialized, and a failed write is dropped.
 */
using System;
using System.IO;

internal static class Log
{
    private static readonly object Sync = new object();

    public static string LogDir => Path.Combine(BackupConfig.ConfigDir, "logs");

    public static void Info(string message) => Write("INFO ", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, $"{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
