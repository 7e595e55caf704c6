/*
 * Runs a tray icon that downloads a database backup from a server on a repeating time-of-day
 * schedule and saves it to a local folder. The constructor builds the menu and icon, then starts
 * the schedule if a token and server URL are set. ScheduleAt arms a one-shot timer whose callback
 * runs RunScheduledBackup, which takes the backup gate, calls RunBackupAsync and then schedules
 * either the next regular time or a retry with a growing delay. SetState records state under a
 * lock and posts all tray updates to the UI thread through RunOnUi. Manual backups share the same
 * gate, so only one download runs at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class BackupTrayApp : IDisposable
{
    /// <summary>
    /// First retry delay after a failed run; it doubles with each further consecutive failure.
    /// </summary>
    private static readonly int BaseRetryMs = (int)TimeSpan.FromMinutes(10).TotalMilliseconds;

    /// <summary>
    /// Upper limit for the retry delay, so repeated failures never wait longer than six hours.
    /// </summary>
    private static readonly int MaxBackoffMs = (int)TimeSpan.FromHours(6).TotalMilliseconds;

    /// <summary>
    /// Limit for the whole connection test request in TestConnectionAsync.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Time allowed for the server to begin answering a backup request; this covers the wait while
    /// it starts producing the dump, until the response headers arrive.
    /// </summary>
    private static readonly TimeSpan DumpStartTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Longest wait for a single read, both for an error body and for each chunk of the download,
    /// before it counts as stalled.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Fixed point from which all scheduled times are counted, so each run lands on the same
    /// time-of-day grid and not on one that drifts.
    /// </summary>
    private static readonly DateTime PhaseAnchorDate = new DateTime(2000, 1, 1);

    private readonly NotifyIcon _tray;

    private readonly ContextMenuStrip _menu;

    private readonly ToolStripMenuItem _miStatus;

    private readonly ToolStripMenuItem _miNextBackup;

    private readonly ToolStripMenuItem _miBackupNow;

    private readonly ToolStripMenuItem _miSettings;

    private readonly ToolStripMenuItem _miOpenFolder;

    private readonly ToolStripMenuItem _miOpenLogs;

    private readonly ToolStripMenuItem _miRestart;

    private readonly ToolStripMenuItem _miExit;

    /// <summary>
    /// Cancelled only in Dispose; every background loop and download watches this token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    private readonly HttpClient _http;

    /// <summary>
    /// Allows one backup at a time; scheduled and manual runs both try it with a zero wait and
    /// never queue.
    /// </summary>
    private readonly SemaphoreSlim _backupGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Context of the constructing thread, used by RunOnUi to move tray and menu updates off worker
    /// threads.
    /// </summary>
    private readonly SynchronizationContext _ui;

    private readonly TrayIconCache _icons = new TrayIconCache();

    private readonly System.Windows.Forms.Timer _blinkTimer = new System.Windows.Forms.Timer();

    /// <summary>
    /// Chooses between the bright and dim red icon on each blink tick.
    /// </summary>
    private bool _blinkOn = true;

    /// <summary>
    /// Guards _state, _statusText, _consecutiveFailures and _backupTimer, which are touched from
    /// timer, task and UI threads.
    /// </summary>
    private readonly object _sync = new object();

    private BackupConfig _cfg;

    /// <summary>
    /// One-shot timer, replaced on every ScheduleAt call.
    /// </summary>
    private System.Threading.Timer _backupTimer;

    private BackupState _state;

    private string _statusText = "startet...";

    private DateTime? _lastBackup;

    private DateTime? _nextBackup;

    /// <summary>
    /// The one NextBackupLabelLoop, started by the first StartSchedule call.
    /// </summary>
    private Task _labelLoop;

    /// <summary>
    /// Counts failed scheduled runs in a row; manual runs do not change it.
    /// </summary>
    private int _consecutiveFailures;

    private BackupSettingsForm _settingsForm;

    /// <summary>
    /// Set to 1 by Interlocked.Exchange so that Dispose runs its body only once.
    /// </summary>
    private int _disposed;

    public BackupTrayApp()
    {
        // Connections are recycled after 15 minutes, so a long-running process picks up DNS
        // changes for the server.
        _http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(15.0)
        })
        {
            // Each request sets its own limit through cancellation tokens, so large downloads are
            // not cut off by HttpClient's default timeout.
            Timeout = Timeout.InfiniteTimeSpan
        };
        // If the constructor runs before a WinForms context exists, a new one is created for
        // posting UI work.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _cfg = BackupConfig.Load();
        try
        {
            // An autostart failure is only logged, so the app still starts.
            AutoStart.Apply(_cfg.AutoStartWithWindows);
        }
        catch (Exception ex)
        {
            Log.Error("Autostart: " + ex.Message);
        }
        _menu = new ContextMenuStrip
        {
            ShowImageMargin = true,
            ShowCheckMargin = false,
            BackColor = UiTheme.MenuBack,
            ForeColor = UiTheme.Text,
            Font = UiTheme.FontRegular(9.5f),
            Renderer = new FlatMenuRenderer()
        };
        _miStatus = new ToolStripMenuItem("Status: startet...")
        {
            Enabled = false
        };
        _miNextBackup = new ToolStripMenuItem("Nächstes Backup: –")
        {
            Enabled = false
        };
        _miBackupNow = new ToolStripMenuItem("Backup jetzt starten");
        _miSettings = new ToolStripMenuItem("Einstellungen...");
        _miOpenFolder = new ToolStripMenuItem("Backup-Ordner öffnen");
        _miOpenLogs = new ToolStripMenuItem("Logs öffnen");
        _miRestart = new ToolStripMenuItem("Neu starten");
        _miExit = new ToolStripMenuItem("Beenden");
        _miStatus.Image = SystemIcons.Information.ToBitmap();
        _miNextBackup.Image = SystemIcons.Information.ToBitmap();
        _miBackupNow.Image = SystemIcons.Application.ToBitmap();
        _miSettings.Image = SystemIcons.Shield.ToBitmap();
        _miOpenFolder.Image = SystemIcons.WinLogo.ToBitmap();
        _miOpenLogs.Image = SystemIcons.WinLogo.ToBitmap();
        _miRestart.Image = SystemIcons.Warning.ToBitmap();
        _miExit.Image = SystemIcons.Error.ToBitmap();
        _miBackupNow.Click += delegate
        {
            TriggerManualBackup();
        };
        _miSettings.Click += delegate
        {
            ShowSettingsDialog();
        };
        _miOpenFolder.Click += delegate
        {
            OpenBackupFolder();
        };
        _miOpenLogs.Click += delegate
        {
            OpenLogs();
        };
        _miRestart.Click += delegate
        {
            RestartApp();
        };
        _miExit.Click += delegate
        {
            ExitApp();
        };
        _menu.Items.AddRange(new ToolStripItem[]
        {
            _miStatus,
            _miNextBackup,
            new ToolStripSeparator(),
            _miBackupNow,
            _miSettings,
            new ToolStripSeparator(),
            _miOpenFolder,
            _miOpenLogs,
            new ToolStripSeparator(),
            _miRestart,
            _miExit
        });
        _tray = new NotifyIcon
        {
            Visible = true,
            Icon = _icons.GetIcon(BackupState.Idle),
            Text = "ERP DB Backup",
            ContextMenuStrip = _menu
        };
        _tray.DoubleClick += delegate
        {
            ShowSettingsDialog();
        };
        // The forms timer ticks on the UI thread; it is started only by SetState for the Error
        // state.
        _blinkTimer.Interval = 700;
        _blinkTimer.Tick += delegate
        {
            _blinkOn = !_blinkOn;
            // State is read under the lock because SetState writes it from worker threads.
            BackupState state;
            lock (_sync)
            {
                state = _state;
            }
            if (state == BackupState.Error)
            {
                _tray.Icon = _blinkOn ? _icons.Red : _icons.RedDim;
            }
        };
        Log.Info("ERP DB Backup gestartet.");
        // Without both a token and a server URL no timer is armed; SaveConfig starts the schedule
        // later.
        if (string.IsNullOrWhiteSpace(_cfg.Token) || string.IsNullOrWhiteSpace(_cfg.ServerUrl))
        {
            SetState(BackupState.Idle, "nicht konfiguriert – Einstellungen öffnen");
        }
        else
        {
            StartSchedule();
        }
    }

    private void StartSchedule()
    {
        // A fresh start or a new configuration begins the backoff from zero.
        lock (_sync)
        {
            _consecutiveFailures = 0;
        }
        SetState(BackupState.Ready, BuildReadyText());
        ScheduleAt(NextOccurrence(DateTime.Now));
        // Refreshes the relative text such as "in 12 Min." once a minute, which the timer alone
        // would leave stale. Later calls keep the running loop.
        _labelLoop ??= Task.Run(NextBackupLabelLoop);
    }

    private TimeSpan ParseBackupTimeOfDay()
    {
        // An empty or unparsable setting falls back to 03:00.
        return TimeSpan.TryParse(_cfg.BackupTimeOfDay, out var parsed) ? parsed : new TimeSpan(3, 0, 0);
    }

    /// <summary>
    /// Returns the first grid point strictly after the given time. The grid starts at the anchor
    /// plus the configured time of day and steps by the interval, which is at least 0.1 hours.
    /// Example: time 03:00 and a 6-hour interval give points at 03:00, 09:00, 15:00 and 21:00; for
    /// 10:00 the floor division yields the index of 09:00, adding one gives 15:00. A time exactly
    /// on a point also moves to the next one, because of the +1.
    /// </summary>
    private DateTime NextOccurrence(DateTime after)
    {
        DateTime anchor = PhaseAnchorDate + ParseBackupTimeOfDay();
        TimeSpan step = TimeSpan.FromHours(Math.Max(0.1, _cfg.BackupIntervalHours));
        long k = (long)Math.Floor((after - anchor).TotalSeconds / step.TotalSeconds) + 1;
        return anchor + TimeSpan.FromSeconds(k * step.TotalSeconds);
    }

    /// <summary>
    /// Timer callback. The work is moved to a task so that the await-based gate and download do not
    /// run on the timer thread.
    /// </summary>
    private void RunScheduledBackup()
    {
        _ = Task.Run(async delegate
        {
            if (_cts.Token.IsCancellationRequested)
            {
                return;
            }
            // Zero wait: if a manual backup holds the gate, the scheduled run is retried five
            // minutes later and not skipped.
            if (!await _backupGate.WaitAsync(0))
            {
                ScheduleAt(DateTime.Now.AddMinutes(5.0));
                return;
            }
            bool ok;
            try
            {
                ok = await RunBackupAsync(_cts.Token);
            }
            finally
            {
                // The gate is released before rescheduling, so a manual run can start as soon as
                // the download ends.
                _backupGate.Release();
            }
            // After shutdown nothing is rescheduled, so no new timer outlives Dispose.
            if (!_cts.Token.IsCancellationRequested)
            {
                int failures;
                lock (_sync)
                {
                    _consecutiveFailures = ok ? 0 : _consecutiveFailures + 1;
                    failures = _consecutiveFailures;
                }
                if (failures == 0)
                {
                    ScheduleAt(NextOccurrence(DateTime.Now));
                }
                else
                {
                    // Delay is BaseRetryMs times 2^(failures-1), capped at six hours. Example: 1
                    // failure gives 10 min, 2 give 20, 3 give 40, 4 give 80, 5 give 160, 6 give
                    // 320, and 7 would give 640 min but is cut to 360. The exponent is limited to
                    // 8 so the double stays small before the cap.
                    int delayMs = (int)Math.Min(MaxBackoffMs, BaseRetryMs * Math.Pow(2.0, Math.Min(failures - 1, 8)));
                    DateTime next = DateTime.Now.AddMilliseconds(delayMs);
                    Log.Info($"{failures} Fehlversuch(e) in Folge – nächster Versuch um {next:dd.MM. HH:mm} Uhr (Backoff, Server wird geschont).");
                    ScheduleAt(next);
                }
            }
        });
    }

    /// <summary>
    /// Moves the schedule to the given time, replacing any armed timer, so only one pending run
    /// exists.
    /// </summary>
    private void ScheduleAt(DateTime when)
    {
        _nextBackup = when;
        RunOnUi(delegate
        {
            RefreshNextBackupLabel();
        });
        // Times in the past become 0 and fire at once; the upper clamp keeps the value within int
        // range for the timer's dueTime.
        int dueMs = (int)Math.Max(0.0, Math.Min(2147482647.0, (when - DateTime.Now).TotalMilliseconds));
        lock (_sync)
        {
            StopTimerUnlocked();
            // An infinite period makes the timer fire once; each run schedules the next itself.
            _backupTimer = new System.Threading.Timer(delegate
            {
                RunScheduledBackup();
            }, null, dueMs, Timeout.Infinite);
        }
    }

    private async Task NextBackupLabelLoop()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            RunOnUi(delegate
            {
                RefreshNextBackupLabel();
            });
            try
            {
                // Cancellation by Dispose throws here, which ends the loop.
                await Task.Delay(60000, _cts.Token);
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread. Example: 40 seconds left shows "gleich", 25 minutes shows "in 25
    /// Min.", and more than an hour shows the clock time, with the date added when the run is not
    /// today.
    /// </summary>
    private void RefreshNextBackupLabel()
    {
        if (_nextBackup is DateTime value)
        {
            TimeSpan remaining = value - DateTime.Now;
            string delta = remaining.TotalMinutes < 1.0 ? "gleich"
                : remaining.TotalMinutes < 60.0 ? $"in {(int)remaining.TotalMinutes} Min."
                : value.Date == DateTime.Now.Date ? $"um {value:HH:mm} Uhr"
                : $"am {value:dd.MM.} um {value:HH:mm} Uhr";
            _miNextBackup.Text = "Nächstes Backup: " + delta;
        }
    }

    /// <summary>
    /// Returns true only when the file was fully written. Every failure sets the Error state and
    /// returns false, so RunScheduledBackup can count it. Cancellation through ct returns false
    /// with no state change.
    /// </summary>
    private async Task<bool> RunBackupAsync(CancellationToken ct)
    {
        SetState(BackupState.Running, "Backup läuft...");
        Log.Info("Backup gestartet.");
        try
        {
            string url = _cfg.ServerUrl.TrimEnd('/') + "/api/db/dbbackup.php";
            using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.Token);
            // A linked source cancels on shutdown or after DumpStartTimeout, whichever comes
            // first.
            CancellationTokenSource connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            HttpResponseMessage resp;
            try
            {
                connectCts.CancelAfter(DumpStartTimeout);
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // and not buffered in memory.
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, connectCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Log.Error($"Backup: Server antwortet nicht innerhalb von {DumpStartTimeout.TotalMinutes:0} Min. – abgebrochen.");
                SetState(BackupState.Error, "Server nicht erreichbar (Timeout)");
                return false;
            }
            finally
            {
                connectCts.Dispose();
            }

            try
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Log.Error("Backup: nicht autorisiert.");
                    SetState(BackupState.Error, "nicht autorisiert – Token prüfen");
                    return false;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    // A new linked source gives the error body its own 15-second limit, so a
                    // hanging body cannot block the run.
                    CancellationTokenSource bodyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    try
                    {
                        bodyCts.CancelAfter(StallTimeout);
                        string body;
                        try
                        {
                            body = await resp.Content.ReadAsStringAsync(bodyCts.Token);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            body = "(Antworttext hängt)";
                        }
                        // The body is cut to 300 characters so a large error page does not flood
                        // the log.
                        Log.Error($"Backup HTTP {(int)resp.StatusCode}: {StringExt.Truncate(body, 300)}");
                        SetState(BackupState.Error, $"Server-Fehler {(int)resp.StatusCode}");
                        return false;
                    }
                    finally
                    {
                        bodyCts.Dispose();
                    }
                }
                // The encoded filename* form takes precedence over the plain filename, whose
                // quotes are stripped.
                string raw = resp.Content.Headers.ContentDisposition?.FileNameStar ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"');
                string filename = SanitizeFileName(raw);
                // Creates the target folder if it is missing; an existing folder is left as it is.
                Directory.CreateDirectory(_cfg.BackupPath);
                string savePath = Path.Combine(_cfg.BackupPath, filename);
                if (!(await DownloadWithStallDetectionAsync(resp, savePath, ct)))
                {
                    return false;
                }
                // Size is logged in whole KB, rounded down by integer division.
                long fileSizeKb = new FileInfo(savePath).Length / 1024;
                _lastBackup = DateTime.Now;
                Log.Info($"Backup gespeichert: {filename} ({fileSizeKb} KB)");
                // Old copies are removed only after a successful save, so a failed run never
                // reduces the number of backups kept.
                CleanupOldBackups();
                SetState(BackupState.Ready, BuildReadyText());
                return true;
            }
            finally
            {
                resp.Dispose();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            Log.Error("Backup: Zeitüberschreitung (Server hat nicht rechtzeitig geantwortet).");
            SetState(BackupState.Error, "Zeitüberschreitung – Server antwortet nicht");
            return false;
        }
        catch (HttpRequestException ex)
        {
            Log.Error("Verbindungsfehler: " + ex.Message);
            SetState(BackupState.Error, "Server nicht erreichbar");
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Backup-Fehler: " + ex.Message);
            SetState(BackupState.Error, "Backup fehlgeschlagen");
            return false;
        }
    }

    /// <summary>
    /// Keeps only the last path segment of a server-supplied name, so a value like "../x.sql"
    /// becomes "x.sql" and the file stays inside the backup folder. Empty names, "." or "..", and
    /// names with invalid characters get a time-stamped fallback, which begins with "backup_" so
    /// that CleanupOldBackups counts it.
    /// </summary>
    private static string SanitizeFileName(string raw)
    {
        string fallback = $"backup_{DateTime.Now:yyyy-MM-dd_HHmmss}.backup";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }
        // On .NET Framework GetFileName throws for invalid path characters, so those names are
        // turned into the empty candidate that gets the fallback.
        string candidate = raw.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ? "" : Path.GetFileName(raw.Trim());
        return string.IsNullOrWhiteSpace(candidate) || candidate == "." || candidate == ".." || candidate.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? fallback : candidate;
    }

    /// <summary>
    /// Copies the body in 80 KB chunks and gives each read its own 15-second limit, so a slow but
    /// steady download may take any time while a silent connection is stopped. Returns false only
    /// for a stall; shutdown cancellation and other errors propagate as exceptions, after the
    /// partial file is deleted.
    /// </summary>
    private async Task<bool> DownloadWithStallDetectionAsync(HttpResponseMessage resp, string savePath, CancellationToken ct)
    {
        byte[] buffer = new byte[81920];
        bool stalled = false;
        bool created = false;
        try
        {
            using (Stream httpStream = await resp.Content.ReadAsStreamAsync(ct))
            {
                using FileStream fs = File.Create(savePath);
                created = true;
                while (true)
                {
                    using CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    readCts.CancelAfter(StallTimeout);
                    int n;
                    try
                    {
                        n = await httpStream.ReadAsync(buffer, readCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        stalled = true;
                        break;
                    }
                    if (n == 0)
                    {
                        break;
                    }
                    await fs.WriteAsync(buffer.AsMemory(0, n), ct);
                }
            }
        }
        catch when (created)
        {
            // A dropped connection, a failed write or shutdown leaves a partial file that
            // CleanupOldBackups would count as a backup, so it is deleted before the error goes on.
            try
            {
                File.Delete(savePath);
            }
            catch
            {
            }
            throw;
        }
        // The check comes after both streams are closed, so the partial file is no longer open
        // when it is deleted.
        if (!stalled)
        {
            return true;
        }
        Log.Error($"Backup: keine Daten mehr seit {StallTimeout.TotalSeconds:0}s – abgebrochen (Server liefert nicht weiter).");
        SetState(BackupState.Error, "Download hängt – abgebrochen");
        // A failed delete is ignored; the result is false either way.
        try
        {
            File.Delete(savePath);
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the newest MaxBackupsToKeep files named "backup_*", ordered by last write time; a
    /// value of 0 or less turns deletion off. Example: keep 7 with 10 files deletes the three
    /// oldest, indexes 7 to 9. Files with other names are never counted or deleted.
    /// </summary>
    private void CleanupOldBackups()
    {
        int maxBackupsToKeep = _cfg.MaxBackupsToKeep;
        if (maxBackupsToKeep <= 0 || !Directory.Exists(_cfg.BackupPath))
        {
            return;
        }
        try
        {
            FileInfo[] backups = (from f in new DirectoryInfo(_cfg.BackupPath).GetFiles("backup_*")
                                  orderby f.LastWriteTime descending
                                  select f).ToArray();
            for (int i = maxBackupsToKeep; i < backups.Length; i++)
            {
                FileInfo fileInfo = backups[i];
                fileInfo.Delete();
                Log.Info("Altes Backup gelöscht: " + fileInfo.Name);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Cleanup-Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs a backup outside the schedule; it does not change the failure count or the next
    /// scheduled time.
    /// </summary>
    private void TriggerManualBackup()
    {
        _ = Task.Run(async delegate
        {
            // If a backup is already running, a balloon tells the user and the request is dropped.
            if (!await _backupGate.WaitAsync(0))
            {
                RunOnUi(delegate
                {
                    _tray.ShowBalloonTip(2000, "ERP DB Backup", "Ein Backup läuft bereits.", ToolTipIcon.Info);
                });
            }
            else
            {
                try
                {
                    await RunBackupAsync(_cts.Token);
                }
                finally
                {
                    _backupGate.Release();
                }
            }
        });
    }

    private string BuildReadyText()
    {
        // Shows the time of the last backup from this session only; after a restart it reads
        // "bereit".
        return _lastBackup.HasValue ? $"OK – letztes Backup: {_lastBackup:HH:mm:ss}" : "bereit";
    }

    /// <summary>
    /// Callable from any thread: the fields are set under the lock and the tray update is posted to
    /// the UI thread.
    /// </summary>
    private void SetState(BackupState state, string text)
    {
        lock (_sync)
        {
            _state = state;
            _statusText = text;
        }
        RunOnUi(delegate
        {
            _miStatus.Text = "Status: " + text;
            // Keeps the tray tooltip within 63 characters.
            _tray.Text = StringExt.Truncate("ERP DB Backup – " + text, 63);
            // Blinking is stopped first and started again only for Error, so leaving Error shows
            // the steady icon.
            _blinkTimer.Stop();
            _tray.Icon = _icons.GetIcon(state);
            if (state == BackupState.Error)
            {
                _blinkTimer.Start();
            }
        });
    }

    /// <summary>
    /// Keeps a single settings window: a second request brings the open one forward, and closing it
    /// clears the reference so the next request creates a new one.
    /// </summary>
    private void ShowSettingsDialog()
    {
        if (_settingsForm != null && !_settingsForm.IsDisposed)
        {
            _settingsForm.BringToFront();
            _settingsForm.Activate();
            return;
        }
        _settingsForm = new BackupSettingsForm(_cfg, this);
        _settingsForm.FormClosed += delegate
        {
            _settingsForm = null;
        };
        _settingsForm.Show();
    }

    /// <summary>
    /// Applies a new configuration at once: it saves it, updates autostart, and restarts the
    /// schedule from the new time and interval, or goes Idle if the token or URL is empty.
    /// </summary>
    public void SaveConfig(BackupConfig cfg)
    {
        _cfg = cfg;
        _cfg.Save();
        try
        {
            AutoStart.Apply(_cfg.AutoStartWithWindows);
        }
        catch (Exception ex)
        {
            Log.Error("Autostart: " + ex.Message);
        }
        if (!string.IsNullOrWhiteSpace(_cfg.Token) && !string.IsNullOrWhiteSpace(_cfg.ServerUrl))
        {
            StartSchedule();
        }
        else
        {
            StopTimer();
            SetState(BackupState.Idle, "nicht konfiguriert – Einstellungen öffnen");
        }
    }

    /// <summary>
    /// Uses the same endpoint with test=1 and returns a success flag with a message for the caller.
    /// Without ResponseHeadersRead the five-second limit covers reading the whole body as well.
    /// </summary>
    public async Task<(bool ok, string message)> TestConnectionAsync(string serverUrl, string token)
    {
        try
        {
            string url = serverUrl.TrimEnd('/') + "/api/db/dbbackup.php?test=1";
            using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using CancellationTokenSource connectCts = new CancellationTokenSource(ConnectTimeout);
            using HttpResponseMessage resp = await _http.SendAsync(req, connectCts.Token);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (ok: false, message: "Ungültiger Token – Zugriff verweigert.");
            }
            return resp.IsSuccessStatusCode ? (ok: true, message: "Verbindung erfolgreich.") : (ok: false, message: $"Server antwortete mit HTTP {(int)resp.StatusCode}.");
        }
        catch (OperationCanceledException)
        {
            return (ok: false, message: $"Server antwortet nicht innerhalb von {ConnectTimeout.TotalSeconds:0}s.");
        }
        catch (HttpRequestException ex)
        {
            return (ok: false, message: "Server nicht erreichbar: " + ex.Message);
        }
        catch (Exception ex)
        {
            return (ok: false, message: "Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates the folder first so that Explorer opens the backup path even before the first
    /// backup.
    /// </summary>
    private void OpenBackupFolder()
    {
        try
        {
            Directory.CreateDirectory(_cfg.BackupPath);
            System.Diagnostics.Process.Start("explorer.exe", _cfg.BackupPath);
        }
        catch
        {
        }
    }

    private void OpenLogs()
    {
        try
        {
            System.Diagnostics.Process.Start("explorer.exe", Log.LogDir);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts a new instance before disposing this one; if the start fails, the app still exits.
    /// </summary>
    private void RestartApp()
    {
        try
        {
            System.Diagnostics.Process.Start(AutoStart.GetExePath());
        }
        catch
        {
        }
        ExitApp();
    }

    private void ExitApp()
    {
        Dispose();
        System.Windows.Forms.Application.Exit();
    }

    private void StopTimer()
    {
        lock (_sync)
        {
            StopTimerUnlocked();
        }
    }

    /// <summary>
    /// The caller must hold _sync. Change with infinite times stops a pending callback before the
    /// timer is disposed.
    /// </summary>
    private void StopTimerUnlocked()
    {
        try
        {
            _backupTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _backupTimer?.Dispose();
        }
        catch
        {
        }
        _backupTimer = null;
    }

    /// <summary>
    /// Post queues the action and returns without waiting; errors in posting or in the action are
    /// swallowed so UI updates never affect the backup logic.
    /// </summary>
    private void RunOnUi(Action a)
    {
        try
        {
            _ui.Post(delegate
            {
                try
                {
                    a();
                }
                catch
                {
                }
            }, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stops the timer and cancels _cts first, so no new run starts and a running download ends.
    /// Tray, blink timer and menu are then disposed on the UI thread; the other resources are
    /// disposed at once on the calling thread.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        StopTimer();
        try
        {
            _cts.Cancel();
        }
        catch
        {
        }
        RunOnUi(delegate
        {
            try
            {
                _blinkTimer.Stop();
                _blinkTimer.Dispose();
            }
            catch
            {
            }
            try
            {
                _tray.Visible = false;
                _tray.Dispose();
            }
            catch
            {
            }
            try
            {
                _menu.Dispose();
            }
            catch
            {
            }
        });
        try
        {
            _icons.Dispose();
        }
        catch
        {
        }
        try
        {
            _backupGate.Dispose();
        }
        catch
        {
        }
        try
        {
            _http.Dispose();
        }
        catch
        {
        }
        try
        {
            _cts.Dispose();
        }
        catch
        {
        }
    }
}
