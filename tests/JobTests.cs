/*
 * One test a job of the tray app (shared/NOTES.md), each through the program's own classes as
 * Program joins them: a BackupTrayApp on a UI thread, its menu items and its settings form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Every test starts with TestHome.Reset, so settings and logs from an earlier test cannot leak
/// into it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Token "secret" is the bearer token Loopback.Backup accepts; when no path is given, a fresh
    /// temporary folder keeps backup files from other tests apart.
    /// </summary>
    private static BackupConfig Configured(string url, string backupPath = null) => new BackupConfig
    {
        ServerUrl = url,
        Token = "secret",
        BackupPath = backupPath ?? TestHome.NewDir(),
        AutoStartWithWindows = false
    };

    /// <summary>
    /// The form is read back from the app's own field, so the test works on the instance the app
    /// holds.
    /// </summary>
    private static BackupSettingsForm OpenSettings(TrayHost host)
    {
        host.Click("_miSettings");
        return host.Ui(() => Priv.Get<BackupSettingsForm>(host.App, "_settingsForm"));
    }

    /// <summary>
    /// Reads a private control field; callers wrap it in host.Ui because the controls belong to the
    /// UI thread.
    /// </summary>
    private static T Control<T>(BackupSettingsForm form, string field) => Priv.Get<T>(form, field);

    [Fact]
    public void StartWithoutSettingsIsIdleAndLogsTheStart()
    {
        TestHome.Reset();
        using var host = new TrayHost();

        // With no URL or token stored, the app starts in Idle.
        Assert.Equal(BackupState.Idle, host.State);
        // Polled with WaitFor, so a text set after construction still counts.
        Priv.WaitFor(() => host.Ui(() => Priv.Get<ToolStripMenuItem>(host.App, "_miStatus").Text) == "Status: nicht konfiguriert – Einstellungen öffnen");
        // The count covers every ToolStripItem in the menu, separators included.
        Assert.Equal(11, host.Ui(() => Priv.Get<ContextMenuStrip>(host.App, "_menu").Items.Count));
        Assert.Contains("ERP DB Backup gestartet.", TestHome.LogText());
    }

    [Fact]
    public void SettingsMenuOpensOneDialogFilledFromTheStoredSettings()
    {
        TestHome.Reset(Configured("http://erp.example"));
        using var host = new TrayHost();

        BackupSettingsForm form = OpenSettings(host);
        // A second click returns the same instance, and only one BackupSettingsForm is open.
        Assert.Same(form, OpenSettings(host));
        Assert.Equal(1, host.Ui(() => Application.OpenForms.OfType<BackupSettingsForm>().Count()));
        // The fields show the settings that Reset stored before the app was created.
        Assert.Equal("http://erp.example", host.Ui(() => Control<TextBox>(form, "_tbServer").Text));
        Assert.Equal("secret", host.Ui(() => Control<TextBox>(form, "_tbToken").Text));
    }

    [Fact]
    public void BrowseButtonPutsTheChosenFolderIntoThePathBox()
    {
        TestHome.Reset();
        // Created so that the default folder exists when the folder browser opens on it.
        Directory.CreateDirectory(BackupConfig.DefaultBackupPath);
        using var host = new TrayHost();
        BackupSettingsForm form = OpenSettings(host);

        // The folder browser opens on the default folder when the box is empty; OK takes it.
        var accept = new Timer { Interval = 300 };
        // This is a Windows Forms timer, so it ticks on the UI thread inside the dialog's modal
        // loop while PerformClick on the browse button is still blocked.
        accept.Tick += (_, _) =>
        {
            // Any open form other than the settings form is taken as the folder dialog; until it
            // appears this finds nothing and the timer ticks again 300 ms later.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is BackupSettingsForm));
            Button ok = dialog == null ? null : AllControls(dialog).OfType<Button>().FirstOrDefault(b => b.Text == "OK");
            if (ok != null)
            {
                // Stopped before the click, so a later tick cannot press OK a second time.
                accept.Stop();
                ok.PerformClick();
            }
        };
        host.Ui(() =>
        {
            Control<TextBox>(form, "_tbPath").Text = "";
            accept.Start();
            // host.Ui returns only after the dialog has closed.
            Control<Button>(form, "_btnBrowse").PerformClick();
        });

        // OK without choosing another folder puts the default folder into the box.
        Assert.Equal(BackupConfig.DefaultBackupPath, host.Ui(() => Control<TextBox>(form, "_tbPath").Text));
    }

    /// <summary>
    /// Depth-first walk that yields each control and then all of its descendants, so buttons nested
    /// in panels are found too.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

    [Fact]
    public void TestButtonReportsSuccessAndInvalidToken()
    {
        TestHome.Reset();
        // Loopback.Backup answers 401 for any token except "secret", which produces the second
        // expected message.
        using var server = Loopback.Backup(new byte[0]);
        using var host = new TrayHost();
        BackupSettingsForm form = OpenSettings(host);
        Label result = Control<Label>(form, "_lblResult");

        foreach (var (token, expected) in new[] { ("secret", "✓ Verbindung erfolgreich."), ("wrong", "✗ Ungültiger Token – Zugriff verweigert.") })
        {
            host.Ui(() =>
            {
                // With the trailing slash, success is only possible if the app still requests
                // /api/db/dbbackup.php with a single slash, because the server answers 404 to any
                // other path.
                Control<TextBox>(form, "_tbServer").Text = server.Url + "/";
                Control<TextBox>(form, "_tbToken").Text = token;
                Control<Button>(form, "_btnTest").PerformClick();
            });
            // The test runs asynchronously, so the label is polled; the two expected texts differ,
            // so a stale label cannot match.
            Priv.WaitFor(() => host.Ui(() => result.Text) == expected);
        }
    }

    [Fact]
    public void SaveStoresEveryFieldAndRestartsTheSchedule()
    {
        TestHome.Reset();
        string path = TestHome.NewDir();
        using var host = new TrayHost();
        BackupSettingsForm form = OpenSettings(host);

        host.Ui(() =>
        {
            // Padded with spaces: the stored URL must come back trimmed.
            Control<TextBox>(form, "_tbServer").Text = " http://erp.example ";
            Control<TextBox>(form, "_tbToken").Text = "secret";
            Control<TextBox>(form, "_tbPath").Text = path;
            // Only the time of day counts; it is stored as "04:30".
            Control<DateTimePicker>(form, "_dtTime").Value = DateTime.Today.AddHours(4).AddMinutes(30);
            // 2.5 hours is 150 minutes, the grid step checked below.
            Control<NumericUpDown>(form, "_numInterval").Value = 2.5m;
            Control<NumericUpDown>(form, "_numMaxKeep").Value = 12;
            Control<CheckBox>(form, "_cbAutostart").Checked = false;
            Control<Button>(form, "_btnSave").PerformClick();
        });

        BackupConfig saved = BackupConfig.Load();
        Assert.Equal(("http://erp.example", "secret", path, "04:30", 2.5, 12, false),
            (saved.ServerUrl, saved.Token, saved.BackupPath, saved.BackupTimeOfDay, saved.BackupIntervalHours, saved.MaxBackupsToKeep, saved.AutoStartWithWindows));
        Assert.Equal("✓ Einstellungen gespeichert.", host.Ui(() => Control<Label>(form, "_lblResult").Text));
        // Saving with both URL and token set makes the state Ready.
        Assert.Equal(BackupState.Ready, host.State);
        DateTime next = Priv.Get<DateTime?>(host.App, "_nextBackup").Value;
        // The next run lies within one interval of now.
        Assert.InRange(next, DateTime.Now, DateTime.Now.AddHours(2.5));
        // The schedule is checked as one continuous grid of 150-minute steps anchored at 04:30 on
        // 1 Jan 2000 (04:30, 07:00, 09:30, …); the remainder is compared to 3 decimal places of a
        // minute.
        Assert.Equal(0, (next - new DateTime(2000, 1, 1, 4, 30, 0)).TotalMinutes % 150, 3);

        host.Ui(() =>
        {
            // Emptying the token and saving again unconfigures the app: its state is Idle and the
            // backup timer field is null, not just stopped.
            Control<TextBox>(form, "_tbToken").Text = "";
            Control<Button>(form, "_btnSave").PerformClick();
        });
        Assert.Equal((BackupState.Idle, "nicht konfiguriert – Einstellungen öffnen"), (host.State, host.Status));
        Assert.Null(Priv.Get<System.Threading.Timer>(host.App, "_backupTimer"));
    }

    [Fact]
    public void BackupNowSavesTheFileAndKeepsTheNewestBackups()
    {
        string dir = TestHome.NewDir();
        // Old backups dated 9, 8 and 7 days ago (i - 10 days), so backup_old3 is the newest of
        // them.
        for (int i = 1; i <= 3; i++)
        {
            string old = Path.Combine(dir, $"backup_old{i}.backup");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(i - 10));
        }
        // Not a .backup file, so pruning must leave it alone.
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a backup");
        // 5000 bytes appears in the log as "4 KB": 5000 / 1024 = 4.88 is rounded down.
        byte[] dump = Encoding.ASCII.GetBytes(new string('x', 5000));
        using var server = Loopback.Backup(dump, "backup_erp_2026-12-18.backup");
        BackupConfig cfg = Configured(server.Url, dir);
        // With two kept, the new file and backup_old3 remain, while backup_old1 and backup_old2
        // are deleted.
        cfg.MaxBackupsToKeep = 2;
        TestHome.Reset(cfg);
        using var host = new TrayHost();

        host.Click("_miBackupNow");

        // Only the prefix of the status is checked.
        Priv.WaitFor(() => host.Status.StartsWith("OK – letztes Backup: "));
        // The file takes its name from the Content-Disposition header, and its bytes equal the
        // response body.
        Assert.Equal(dump, File.ReadAllBytes(Path.Combine(dir, "backup_erp_2026-12-18.backup")));
        Assert.Equal(new[] { "backup_erp_2026-12-18.backup", "backup_old3.backup", "notes.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Contains("Backup gespeichert: backup_erp_2026-12-18.backup (4 KB)", TestHome.LogText());
    }

    [Fact]
    public void ScheduledRunDownloadsAndArmsTheNextGridPoint()
    {
        using var server = Loopback.Backup(new byte[] { 1, 2, 3 });
        BackupConfig cfg = Configured(server.Url);
        // A grid point about ten minutes ahead keeps the label off "gleich" after the run.
        string at = DateTime.Now.AddMinutes(10).ToString("HH:mm");
        cfg.BackupTimeOfDay = at;
        // A 0.5-hour step puts grid points every 30 minutes on the time in at.
        cfg.BackupIntervalHours = 0.5;
        TestHome.Reset(cfg);
        using var host = new TrayHost();
        Assert.Equal(BackupState.Ready, host.State);

        // Arming the timer for now makes the run happen at once instead of at the grid point.
        host.Ui(() => Priv.Call(host.App, "ScheduleAt", DateTime.Now));

        Priv.WaitFor(() => File.Exists(Path.Combine(cfg.BackupPath, "backup_erp_2026-12-18.backup")));
        // Waits until the label no longer reads "gleich", so the run has armed the next time.
        Priv.WaitFor(() => host.Ui(() => Priv.Get<ToolStripMenuItem>(host.App, "_miNextBackup").Text) != "Nächstes Backup: gleich");
        DateTime next = Priv.Get<DateTime?>(host.App, "_nextBackup").Value;
        // The next run is the grid point about ten minutes ahead: if at is 12:00 and now is 11:50,
        // next is 12:00.
        Assert.InRange(next, DateTime.Now, DateTime.Now.AddMinutes(30));
        Assert.Equal(at, next.ToString("HH:mm"));
    }

    [Fact]
    public async Task FailedBackupsSetTheBlinkingErrorState()
    {
        // Each case below overwrites ServerUrl on the config the app holds, so the stored URL is
        // never requested.
        TestHome.Reset(Configured("http://127.0.0.1:1"));
        using var denied = new Loopback(ctx => { ctx.Response.StatusCode = 401; return Task.CompletedTask; });
        using var broken = new Loopback(async ctx =>
        {
            ctx.Response.StatusCode = 500;
            byte[] body = Encoding.UTF8.GetBytes("pg_dump: error: connection failed");
            await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
        });
        // Sends 100 bytes and then holds the response for 30 s, so the download has to be ended as
        // stalled.
        using var stalled = new Loopback(async ctx =>
        {
            ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"backup_partial.backup\"");
            ctx.Response.SendChunked = true;
            await ctx.Response.OutputStream.WriteAsync(new byte[100], 0, 100);
            await ctx.Response.OutputStream.FlushAsync();
            await Task.Delay(30000);
        });
        // Announces 1000 bytes, sends 100 and then aborts the connection.
        using var dropped = new Loopback(async ctx =>
        {
            ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"backup_dropped.backup\"");
            ctx.Response.ContentLength64 = 1000;
            await ctx.Response.OutputStream.WriteAsync(new byte[100], 0, 100);
            await ctx.Response.OutputStream.FlushAsync();
            ctx.Response.Abort();
        });
        using var host = new TrayHost();
        // The last case uses a free port with no listener left on it, so the connection is
        // refused.
        var cases = new[]
        {
            (denied.Url, "nicht autorisiert – Token prüfen"),
            (broken.Url, "Server-Fehler 500"),
            (stalled.Url, "Download hängt – abgebrochen"),
            (dropped.Url, "Backup fehlgeschlagen"),
            ($"http://127.0.0.1:{Loopback.FreePort()}", "Server nicht erreichbar"),
        };

        foreach (var (url, status) in cases)
        {
            host.Config.ServerUrl = url;
            // RunBackupAsync is called directly through reflection, and its Task<bool> is awaited
            // for the result.
            bool ok = await (Task<bool>)Priv.Call(host.App, "RunBackupAsync", System.Threading.CancellationToken.None);
            Assert.False(ok);
            Assert.Equal((BackupState.Error, status), (host.State, host.Status));
        }
        // The body of the 500 response goes into the log after the status code.
        Assert.Contains("Backup HTTP 500: pg_dump: error: connection failed", TestHome.LogText());
        // A broken download leaves no file under the name the server announced.
        Assert.False(File.Exists(Path.Combine(host.Config.BackupPath, "backup_partial.backup")));
        Assert.False(File.Exists(Path.Combine(host.Config.BackupPath, "backup_dropped.backup")));
        // In the Error state the blink timer is running; it is read on the UI thread.
        Assert.True(host.Ui(() => Priv.Get<Timer>(host.App, "_blinkTimer").Enabled));
    }

    [Fact]
    public void OpenFolderMenusStartExplorerWithTheBackupAndLogFolders()
    {
        string bin = TestHome.NewDir();
        string record = Path.Combine(bin, "opened");
        // A shell script named explorer.exe appends its first argument to the record file, one
        // line per call.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$1\" >> '{record}'\n");
        Process.Start("chmod", $"+x {bin}/explorer.exe").WaitForExit();
        // Put first on PATH, so a process started as explorer.exe finds this script.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The "new" folder does not exist yet; the later Directory.Exists check shows that opening
        // it creates it.
        BackupConfig cfg = Configured("", Path.Combine(TestHome.NewDir(), "new"));
        TestHome.Reset(cfg);
        using var host = new TrayHost();

        host.Click("_miOpenFolder");
        Priv.WaitFor(() => File.Exists(record));
        host.Click("_miOpenLogs");
        // One line per click, the backup folder first and the log folder second.
        Priv.WaitFor(() => File.ReadAllLines(record).Length == 2);

        Assert.True(Directory.Exists(cfg.BackupPath));
        Assert.Equal(new[] { cfg.BackupPath, Log.LogDir }, File.ReadAllLines(record));
    }

    [Fact]
    public void AutostartSettingAddsAndRemovesTheRunEntry()
    {
        TestHome.Reset();
        using var host = new TrayHost();
        BackupSettingsForm form = OpenSettings(host);
        // Returns null when the key or the value is missing.
        string RunEntry()
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return key?.GetValue("ERP DB Backup") as string;
        }

        // False comes first, so the first save removes an entry that does not exist yet; then true
        // writes the quoted exe path.
        foreach (bool on in new[] { false, true })
        {
            host.Ui(() =>
            {
                Control<CheckBox>(form, "_cbAutostart").Checked = on;
                Control<Button>(form, "_btnSave").PerformClick();
            });
            Assert.Equal(on ? $"\"{AutoStart.GetExePath()}\"" : null, RunEntry());
        }
    }

    [Fact]
    public void LogLinesFromManyThreadsAllLandTimeStamped()
    {
        TestHome.Reset();

        // 200 concurrent writes through Log's lock; every line must land whole in the day's single
        // file.
        Parallel.For(0, 200, i => Log.Info($"Zeile {i}"));

        string[] lines = File.ReadAllLines(Directory.GetFiles(Log.LogDir).Single());
        Assert.Equal(200, lines.Length);
        // Two spaces follow INFO because the level is padded to five characters.
        Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d INFO  Zeile \d+$", l));
    }

    [Fact]
    public void RestartStartsTheExeAgainAndEndsThisOne()
    {
        TestHome.Reset();
        try
        {
            // Runs in its own AppDomain through IsolatedLoop; the loop must end and the app must
            // be disposed exactly once.
            Assert.True(IsolatedLoop.EndsAfterClicking("_miRestart", out int disposed));
            Assert.Equal(1, disposed);
            // A second start line comes from the restarted exe, which writes to the same log
            // folder; up to 20 s is allowed for it.
            Priv.WaitFor(() => TestHome.LogText().Split('\n').Count(l => l.Contains("ERP DB Backup gestartet.")) == 2, 20000);
        }
        finally
        {
            // Runs in finally, so the restarted process, matched by the exe path in its command
            // line, is ended even when an assertion fails.
            Process.Start("pkill", $"-f {AutoStart.GetExePath()}").WaitForExit();
        }
    }

    [Fact]
    public void ExitDisposesTheAppAndEndsTheMessageLoop()
    {
        TestHome.Reset();

        // Exit must end the message loop within IsolatedLoop's 5 s join.
        Assert.True(IsolatedLoop.EndsAfterClicking("_miExit", out int disposed));

        Assert.Equal(1, disposed);
    }
}
