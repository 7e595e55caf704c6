/*
 * Builds a fixed-size dialog that shows the stored backup settings and lets the user edit them,
 * test the server connection and save them. The constructor lays out every control first and then
 * fills them from the config it was given. Saving does not write to that config: it reloads the
 * stored settings with BackupConfig.Load(), copies every field from the controls into them and
 * passes the result to the tray app's SaveConfig. The connection test sends the trimmed server URL
 * and token to the tray app. Validation messages, test results and the save confirmation all
 * appear in one result label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Settings dialog for ERP DB Backup Service.
/// Lets the user configure server URL, API token, backup path, schedule, and autostart.
/// </summary>
internal sealed class BackupSettingsForm : Form
{
    /// <summary>
    /// Only LoadValues reads this to fill the controls; saving builds a new config from
    /// BackupConfig.Load(), so this object is never written back from here.
    /// </summary>
    private readonly BackupConfig _cfg;
    /// <summary>
    /// Receives both the connection test and the save, so the form itself neither contacts the
    /// server nor persists anything.
    /// </summary>
    private readonly BackupTrayApp _app;

    private readonly TextBox _tbServer = new();
    private readonly TextBox _tbToken = new();
    private readonly TextBox _tbPath = new();
    private readonly DateTimePicker _dtTime = new();
    private readonly NumericUpDown _numInterval = new();
    private readonly NumericUpDown _numMaxKeep = new();
    private readonly CheckBox _cbAutostart = new();
    private readonly Button _btnBrowse = new();
    private readonly Button _btnTest = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnClose = new();
    private readonly Label _lblResult = new();

    public BackupSettingsForm(BackupConfig cfg, BackupTrayApp app)
    {
        _cfg = cfg;
        _app = app;
        Text = "ERP DB Backup – Einstellungen";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        Font = UiTheme.FontRegular();
        BackColor = UiTheme.WindowBack;
        ClientSize = new Size(580, 500);
        Icon = IconUtil.GetAppIconOrFallback();

        // BuildUi must run first because it sets Minimum and Maximum on the number fields.
        // LoadValues then assigns their Value, which throws if it falls outside the range. With
        // the default 0–100 range, a stored limit of 500 backups would fail.
        BuildUi();
        LoadValues();
    }

    private void BuildUi()
    {
        // The card is inset 18 px on every side, so it is 544 px wide inside the 580 px client
        // area.
        var card = new Panel { Left = 18, Top = 18, Width = ClientSize.Width - 36, Height = ClientSize.Height - 36, BackColor = UiTheme.CardBack, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(card);

        var header = new Panel { Left = 0, Top = 0, Width = card.Width, Height = 72, BackColor = UiTheme.HeaderBack };
        card.Controls.Add(header);
        header.Controls.Add(new Label { Text = "ERP DB Backup", AutoSize = true, Left = 22, Top = 14, Font = UiTheme.FontBold(15f), ForeColor = Color.White });
        header.Controls.Add(new Label { Text = "Automatische PostgreSQL-Datenbanksicherung nach Zeitplan.", AutoSize = true, Left = 24, Top = 44, Font = UiTheme.FontRegular(9.0f), ForeColor = Color.FromArgb(200, 225, 255) });
        var versionLbl = new Label { Text = $"v{AppVersion.Current}", AutoSize = true, Top = 14, Font = UiTheme.FontRegular(8.5f), ForeColor = Color.FromArgb(200, 225, 255) };
        // PreferredWidth gives the text's rendered width, so the label ends 16 px before the
        // header's right edge whatever the version text is.
        versionLbl.Left = header.Width - versionLbl.PreferredWidth - 16;
        header.Controls.Add(versionLbl);

        // Rows are 34 px apart. With a 544 px card, input fields start at x=192 and are 330 px
        // wide. Inputs sit 3 px above their caption's Top so the texts line up.
        int y = header.Bottom + 22;
        int labelWidth = 170;
        int fieldLeft = labelWidth + 22;
        int fieldWidth = card.Width - fieldLeft - 22;

        card.Controls.Add(MakeLabel("Server-URL:", labelWidth, y));
        _tbServer.Left = fieldLeft; _tbServer.Top = y - 3; _tbServer.Width = fieldWidth;
        _tbServer.BorderStyle = BorderStyle.FixedSingle; _tbServer.Font = UiTheme.FontRegular();
        _tbServer.PlaceholderText = "https://mein-server.example";
        card.Controls.Add(_tbServer);

        y += 34;
        card.Controls.Add(MakeLabel("API-Token:", labelWidth, y));
        // The box is shortened by 100 px to make room for the test button. It is 230 px wide, the
        // button starts at 430 and ends at 518, inside the 522 px right margin.
        _tbToken.Left = fieldLeft; _tbToken.Top = y - 3; _tbToken.Width = fieldWidth - 100;
        _tbToken.BorderStyle = BorderStyle.FixedSingle; _tbToken.Font = UiTheme.FontRegular();
        // The bullet only masks the token on screen; Text still holds the plain value used for
        // testing and saving.
        _tbToken.PasswordChar = '●'; _tbToken.PlaceholderText = "Token eingeben";
        card.Controls.Add(_tbToken);

        _btnTest.Left = _tbToken.Right + 8; _btnTest.Top = y - 3; _btnTest.Width = 88; _btnTest.Height = 26;
        _btnTest.Text = "Testen"; _btnTest.FlatStyle = FlatStyle.Flat;
        _btnTest.BackColor = Color.FromArgb(230, 235, 245); _btnTest.ForeColor = UiTheme.Text;
        _btnTest.FlatAppearance.BorderColor = UiTheme.Border; _btnTest.Font = UiTheme.FontRegular(9f);
        _btnTest.Click += OnTestClick;
        card.Controls.Add(_btnTest);

        y += 34;
        card.Controls.Add(MakeLabel("Backup-Pfad:", labelWidth, y));
        _tbPath.Left = fieldLeft; _tbPath.Top = y - 3; _tbPath.Width = fieldWidth - 100;
        _tbPath.BorderStyle = BorderStyle.FixedSingle; _tbPath.Font = UiTheme.FontRegular();
        card.Controls.Add(_tbPath);

        _btnBrowse.Left = _tbPath.Right + 8; _btnBrowse.Top = y - 3; _btnBrowse.Width = 88; _btnBrowse.Height = 26;
        _btnBrowse.Text = "Auswählen"; _btnBrowse.FlatStyle = FlatStyle.Flat;
        _btnBrowse.BackColor = Color.FromArgb(230, 235, 245); _btnBrowse.ForeColor = UiTheme.Text;
        _btnBrowse.FlatAppearance.BorderColor = UiTheme.Border; _btnBrowse.Font = UiTheme.FontRegular(9f);
        _btnBrowse.Click += (_, _) => BrowsePath();
        card.Controls.Add(_btnBrowse);

        y += 34;
        card.Controls.Add(MakeLabel("Start-Uhrzeit:", labelWidth, y));
        _dtTime.Left = fieldLeft; _dtTime.Top = y - 3; _dtTime.Width = 90;
        // Time format with up/down arrows edits only the clock time; the date part is ignored when
        // saving.
        _dtTime.Format = DateTimePickerFormat.Time; _dtTime.ShowUpDown = true;
        _dtTime.Font = UiTheme.FontRegular();
        card.Controls.Add(_dtTime);
        card.Controls.Add(new Label { Text = "(erster Lauf des Tages)", AutoSize = true, Left = _dtTime.Right + 8, Top = y, Font = UiTheme.FontRegular(8.75f), ForeColor = UiTheme.TextMuted });

        y += 34;
        card.Controls.Add(MakeLabel("Intervall (Stunden):", labelWidth, y));
        _numInterval.Left = fieldLeft; _numInterval.Top = y - 3; _numInterval.Width = 80;
        // One decimal place allows intervals such as 0.5 hours. The 0.1–24 range is the same one
        // LoadValues clamps to.
        _numInterval.DecimalPlaces = 1; _numInterval.Minimum = 0.1m; _numInterval.Maximum = 24m;
        _numInterval.Increment = 0.5m; _numInterval.Font = UiTheme.FontRegular();
        card.Controls.Add(_numInterval);
        card.Controls.Add(new Label { Text = "(danach im Takt, z.B. Start 03:00 + 4h → 03:00, 07:00, 11:00, ...)", AutoSize = true, Left = _numInterval.Right + 8, Top = y, Font = UiTheme.FontRegular(8.75f), ForeColor = UiTheme.TextMuted });

        y += 34;
        card.Controls.Add(MakeLabel("Max. Backups:", labelWidth, y));
        _numMaxKeep.Left = fieldLeft; _numMaxKeep.Top = y - 3; _numMaxKeep.Width = 80;
        // Whole numbers from 1 to 999, matching the clamp in LoadValues.
        _numMaxKeep.Minimum = 1; _numMaxKeep.Maximum = 999;
        _numMaxKeep.Font = UiTheme.FontRegular();
        card.Controls.Add(_numMaxKeep);
        card.Controls.Add(new Label { Text = "(ältere Dateien werden automatisch gelöscht)", AutoSize = true, Left = _numMaxKeep.Right + 8, Top = y, Font = UiTheme.FontRegular(8.75f), ForeColor = UiTheme.TextMuted });

        y += 34;
        _cbAutostart.Left = fieldLeft; _cbAutostart.Top = y;
        _cbAutostart.Text = "Mit Windows starten"; _cbAutostart.AutoSize = true;
        _cbAutostart.Font = UiTheme.FontRegular(); _cbAutostart.ForeColor = UiTheme.Text;
        card.Controls.Add(_cbAutostart);

        y += 34;
        var sep = new Panel { Left = 22, Top = y, Width = card.Width - 44, Height = 1, BackColor = UiTheme.Border };
        card.Controls.Add(sep);

        y += 16;
        _lblResult.Left = 22; _lblResult.Top = y; _lblResult.Width = card.Width - 44; _lblResult.Height = 22;
        _lblResult.Font = UiTheme.FontRegular(9.25f); _lblResult.ForeColor = UiTheme.TextMuted;
        card.Controls.Add(_lblResult);

        y += 32;
        _btnSave.Left = fieldLeft; _btnSave.Top = y; _btnSave.Width = 120; _btnSave.Height = 32;
        _btnSave.Text = "Speichern"; _btnSave.FlatStyle = FlatStyle.Flat;
        _btnSave.BackColor = UiTheme.Success; _btnSave.ForeColor = Color.White;
        _btnSave.FlatAppearance.BorderSize = 0; _btnSave.Font = UiTheme.FontRegular(9.5f);
        _btnSave.Click += OnSaveClick;
        card.Controls.Add(_btnSave);

        _btnClose.Left = _btnSave.Right + 10; _btnClose.Top = y; _btnClose.Width = 100; _btnClose.Height = 32;
        _btnClose.Text = "Schließen"; _btnClose.FlatStyle = FlatStyle.Flat;
        _btnClose.BackColor = Color.FromArgb(230, 235, 245); _btnClose.ForeColor = UiTheme.Text;
        _btnClose.FlatAppearance.BorderColor = UiTheme.Border; _btnClose.Font = UiTheme.FontRegular(9.5f);
        // Closes without saving, so any unsaved edits in the fields are discarded.
        _btnClose.Click += (_, _) => Close();
        card.Controls.Add(_btnClose);
    }

    /// <summary>
    /// Fixed-width, non-autosizing labels at x=22 keep every caption in the same 170 px column,
    /// vertically centered.
    /// </summary>
    private static Label MakeLabel(string text, int width, int top)
    {
        return new Label
        {
            Text = text, Width = width, Left = 22, Top = top,
            AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.FontRegular(), ForeColor = UiTheme.LabelText
        };
    }

    private void LoadValues()
    {
        _tbServer.Text = _cfg.ServerUrl;
        _tbToken.Text = _cfg.Token;
        _tbPath.Text = _cfg.BackupPath;
        // A missing or unparsable time falls back to 03:00 today. Only the time of day matters,
        // since saving keeps just hours and minutes.
        _dtTime.Value = TimeSpan.TryParse(_cfg.BackupTimeOfDay, out var ts)
            ? DateTime.Today + ts
            : DateTime.Today.AddHours(3);
        // The value is clamped before assignment because a Value outside Minimum/Maximum throws.
        // For example, 48 becomes 24 and 0 becomes 0.1.
        _numInterval.Value = (decimal)Math.Max(0.1, Math.Min(24, _cfg.BackupIntervalHours));
        // The kept count is clamped the same way: 0 becomes 1 and 5000 becomes 999.
        _numMaxKeep.Value = Math.Max(1, Math.Min(999, _cfg.MaxBackupsToKeep));
        _cbAutostart.Checked = _cfg.AutoStartWithWindows;
    }

    private void BrowsePath()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Backup-Zielordner auswählen",
            SelectedPath = _tbPath.Text.Length > 0 ? _tbPath.Text : BackupConfig.DefaultBackupPath,
            ShowNewFolderButton = true
        };
        // Cancelling leaves the box unchanged.
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _tbPath.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// This is async void because it is an event handler. The button is disabled while the test is
    /// awaited, so a second click cannot start another request.
    /// </summary>
    private async void OnTestClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_tbServer.Text) || string.IsNullOrWhiteSpace(_tbToken.Text))
        {
            ShowResult("Server-URL und Token müssen ausgefüllt sein.", false);
            return;
        }

        _btnTest.Enabled = false;
        _lblResult.Text = "Verbinde...";
        _lblResult.ForeColor = UiTheme.TextMuted;
        // Both values are trimmed before sending. The returned flag picks the check or cross
        // prefix and the label color.
        var (ok, msg) = await _app.TestConnectionAsync(_tbServer.Text.Trim(), _tbToken.Text.Trim());
        ShowResult(ok ? $"✓ {msg}" : $"✗ {msg}", ok);
        _btnTest.Enabled = true;
    }

    private void OnSaveClick(object? sender, EventArgs e)
    {
        // Only the path is required. Server URL and token can be saved empty; the test button is
        // the only place that checks them.
        if (string.IsNullOrWhiteSpace(_tbPath.Text))
        {
            ShowResult("Backup-Pfad darf nicht leer sein.", false);
            return;
        }

        // Starting from the currently stored settings rather than _cfg means every field shown
        // here is overwritten from the controls before saving.
        var cfg = BackupConfig.Load();
        cfg.ServerUrl = _tbServer.Text.Trim();
        cfg.Token = _tbToken.Text.Trim();
        cfg.BackupPath = _tbPath.Text.Trim();
        // The time is stored as 24-hour hours and minutes, dropping seconds and the date, which is
        // the form TimeSpan.TryParse reads back in LoadValues.
        cfg.BackupTimeOfDay = _dtTime.Value.ToString("HH:mm");
        cfg.BackupIntervalHours = (double)_numInterval.Value;
        // DecimalPlaces is 0 for this field, so the cast drops no fraction.
        cfg.MaxBackupsToKeep = (int)_numMaxKeep.Value;
        cfg.AutoStartWithWindows = _cbAutostart.Checked;

        // The dialog stays open after saving; only the close button or window frame closes it.
        _app.SaveConfig(cfg);
        ShowResult("✓ Einstellungen gespeichert.", true);
    }

    /// <summary>
    /// Green for success and red otherwise, for validation, test and save messages alike.
    /// </summary>
    private void ShowResult(string msg, bool ok)
    {
        _lblResult.Text = msg;
        _lblResult.ForeColor = ok ? UiTheme.Success : UiTheme.Danger;
    }
}
