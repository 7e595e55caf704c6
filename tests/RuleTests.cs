/*
 * The rules and error paths that the jobs rest on, each on a path that no job test takes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class RuleTests
{
    [Fact]
    public void NextOccurrenceSkipsAnExactGridPointAndFallsBackToThreeOClock()
    {
        // 03:00 with a 6-hour step gives the grid 03:00, 09:00, 15:00, 21:00.
        TestHome.Reset(new BackupConfig { ServerUrl = "http://erp.example", Token = "secret", BackupTimeOfDay = "03:00", BackupIntervalHours = 6, AutoStartWithWindows = false });
        using var host = new TrayHost();
        DateTime NextAfter(DateTime time) => (DateTime)Priv.Call(host.App, "NextOccurrence", time);

        // 09:00 is exactly a grid point, yet the result is 15:00: a point equal to the given time
        // is skipped.
        Assert.Equal(new DateTime(2026, 12, 18, 15, 0, 0), NextAfter(new DateTime(2026, 12, 18, 9, 0, 0)));

        // An unreadable time falls back to 03:00; with 24 hours, the next run after 10:00 is 03:00
        // of the following day.
        host.Config.BackupTimeOfDay = "kaputt";
        host.Config.BackupIntervalHours = 24;
        Assert.Equal(new DateTime(2026, 12, 19, 3, 0, 0), NextAfter(new DateTime(2026, 12, 18, 10, 0, 0)));
    }

    [Fact]
    public void RetryDelayStartsAtTenMinutesIsCappedAtSixHoursAndResetsOnSuccess()
    {
        // The server is running, but the config first points at a free port with no listener, so
        // the early runs fail.
        using var server = Loopback.Backup(new byte[] { 1 });
        TestHome.Reset(new BackupConfig { ServerUrl = $"http://127.0.0.1:{Loopback.FreePort()}", Token = "secret", BackupPath = TestHome.NewDir(), AutoStartWithWindows = false });
        using var host = new TrayHost();
        TimeSpan RunScheduled(int failuresBefore)
        {
            // Sets the failure count before the run, so each call checks the delay for that count.
            Priv.Set(host.App, "_consecutiveFailures", failuresBefore);
            // Cleared so that WaitFor only sees the value this run sets.
            Priv.Set(host.App, "_nextBackup", null);
            DateTime start = DateTime.Now;
            Priv.Call(host.App, "RunScheduledBackup");
            Priv.WaitFor(() => Priv.Get<DateTime?>(host.App, "_nextBackup") != null);
            return Priv.Get<DateTime?>(host.App, "_nextBackup").Value - start;
        }

        // With no earlier failures, the first failure retries after 10 minutes, with 0.2 minutes
        // of leeway.
        Assert.InRange(RunScheduled(0).TotalMinutes, 10, 10.2);
        // After 20 earlier failures, the delay is held at the six-hour cap.
        Assert.InRange(RunScheduled(20).TotalHours, 6, 6.01);

        host.Config.ServerUrl = server.Url;
        // With the working server, a success after 3 failures resets the count and returns to the
        // regular schedule.
        RunScheduled(3);
        Assert.Equal(0, Priv.Get<int>(host.App, "_consecutiveFailures"));
        Assert.Equal(Priv.Call(host.App, "NextOccurrence", DateTime.Now), Priv.Get<DateTime?>(host.App, "_nextBackup"));
    }

    [Fact]
    public void SanitizeFileNameKeepsOnlyTheNameAndFallsBackForBadNames()
    {
        string Sanitize(string raw) => (string)Priv.Call(typeof(BackupTrayApp), "SanitizeFileName", raw);

        // Directory parts are stripped: "../x.sql" becomes "x.sql".
        Assert.Equal("x.sql", Sanitize("../x.sql"));
        // "..", a name containing a NUL character and the empty string all fall back to backup_
        // plus the date and time plus .backup.
        Assert.All(new[] { "..", "a\0b", "" }, raw => Assert.Matches(@"^backup_\d{4}-\d\d-\d\d_\d{6}\.backup$", Sanitize(raw)));
    }

    [Fact]
    public async Task ConnectionTestReportsOtherStatusAndUnreachableServer()
    {
        TestHome.Reset();
        using var unavailable = new Loopback(ctx => { ctx.Response.StatusCode = 503; return Task.CompletedTask; });
        using var host = new TrayHost();

        // A status other than success or 401 is reported with its code.
        Assert.Equal((false, "Server antwortete mit HTTP 503."), await host.App.TestConnectionAsync(unavailable.Url, "secret"));
        var (ok, message) = await host.App.TestConnectionAsync($"http://127.0.0.1:{Loopback.FreePort()}", "secret");
        Assert.False(ok);
        // Only the prefix is fixed; the rest of the message varies.
        Assert.StartsWith("Server nicht erreichbar: ", message);
    }

    [Fact]
    public void SettingsFormRefusesEmptyFieldsAndClampsStoredValues()
    {
        // Stored values outside the form's ranges: a 48-hour interval and zero backups kept.
        TestHome.Reset(new BackupConfig { BackupIntervalHours = 48, MaxBackupsToKeep = 0 });
        using var host = new TrayHost();
        host.Click("_miSettings");
        BackupSettingsForm form = host.Ui(() => Priv.Get<BackupSettingsForm>(host.App, "_settingsForm"));
        T Field<T>(string name) => Priv.Get<T>(form, name);

        // The form shows them clamped to 24 and 1.
        Assert.Equal((24m, 1m), host.Ui(() => (Field<NumericUpDown>("_numInterval").Value, Field<NumericUpDown>("_numMaxKeep").Value)));

        host.Ui(() =>
        {
            Field<TextBox>("_tbServer").Text = "http://erp.example";
            // A path made only of a space counts as empty.
            Field<TextBox>("_tbPath").Text = " ";
            Field<Button>("_btnSave").PerformClick();
        });
        Assert.Equal("Backup-Pfad darf nicht leer sein.", host.Ui(() => Field<Label>("_lblResult").Text));
        // The refused save stored nothing: ServerUrl is still the empty value Reset wrote.
        Assert.Equal("", BackupConfig.Load().ServerUrl);

        host.Ui(() =>
        {
            Field<TextBox>("_tbToken").Text = "secret";
            Field<TextBox>("_tbServer").Text = "";
            // The test button is refused as soon as the URL is empty, even with a token filled in.
            Field<Button>("_btnTest").PerformClick();
        });
        Assert.Equal("Server-URL und Token müssen ausgefüllt sein.", host.Ui(() => Field<Label>("_lblResult").Text));
    }

    [Fact]
    public void LoadGivesTheDefaultsForAMissingOrBrokenFile()
    {
        TestHome.Reset();
        string file = Path.Combine(BackupConfig.ConfigDir, "config.json");

        // The first round has no file and the second has invalid JSON; both must give the
        // defaults.
        foreach (bool broken in new[] { false, true })
        {
            if (broken)
            {
                Directory.CreateDirectory(BackupConfig.ConfigDir);
                // Unparseable JSON makes Deserialize throw, and Load catches that and logs it.
                File.WriteAllText(file, "{ kaputt");
            }
            BackupConfig cfg = BackupConfig.Load();
            Assert.Equal(("", "", BackupConfig.DefaultBackupPath, "03:00", 24.0, 7, true),
                (cfg.ServerUrl, cfg.Token, cfg.BackupPath, cfg.BackupTimeOfDay, cfg.BackupIntervalHours, cfg.MaxBackupsToKeep, cfg.AutoStartWithWindows));
        }
    }
}
