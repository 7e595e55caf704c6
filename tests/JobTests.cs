/*
 * One test a job of the tray app (shared/NOTES.md), each through the program's own classes as
 * Program joins them: a BackupTrayApp on a UI thread, its menu items and its settings form.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    [Fact]
    public void StartWithoutSettingsIsIdleAndLogsTheStart()
    {
        TestHome.Reset();
        using var host = new TrayHost();

        Assert.Equal(BackupState.Idle, host.State);
        Priv.WaitFor(() => host.Ui(() => Priv.Get<ToolStripMenuItem>(host.App, "_miStatus").Text) == "Status: nicht konfiguriert – Einstellungen öffnen");
        Assert.Equal(11, host.Ui(() => Priv.Get<ContextMenuStrip>(host.App, "_menu").Items.Count));
        Assert.Contains("ERP DB Backup gestartet.", TestHome.LogText());
    }
}
