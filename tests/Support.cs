/*
 * Test helpers: a UI thread that runs the tray app as Program does, reflection into its private
 * members, a loopback HTTP server and a clean settings folder in the temporary HOME that the test
 * command sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Priv
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, All).GetValue(target);

    public static void Set(object target, string field, object value) => target.GetType().GetField(field, All).SetValue(target, value);

    /// <summary>
    /// Calls an instance method, or a static one when the target is a Type.
    /// </summary>
    public static object Call(object target, string method, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        return type.GetMethod(method, All).Invoke(target is Type ? null : target, args);
    }

    public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.Now < deadline)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition(), "condition not reached in time");
    }
}

/// <summary>
/// Starts a BackupTrayApp on its own STA thread with a message loop, as Program.Main does.
/// </summary>
internal sealed class TrayHost : IDisposable
{
    private readonly Thread _thread;
    private SynchronizationContext _ui;

    public BackupTrayApp App { get; private set; }

    public TrayHost()
    {
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_ui);
            App = new BackupTrayApp();
            ready.Set();
            Application.Run();
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait();
    }

    public BackupState State => Priv.Get<BackupState>(App, "_state");

    public string Status => Priv.Get<string>(App, "_statusText");

    public BackupConfig Config => Priv.Get<BackupConfig>(App, "_cfg");

    public T Ui<T>(Func<T> func)
    {
        T result = default;
        _ui.Send(_ => result = func(), null);
        return result;
    }

    public void Ui(Action action) => _ui.Send(_ => action(), null);

    public void Click(string menuItem) => Ui(() => Priv.Get<ToolStripMenuItem>(App, menuItem).PerformClick());

    public bool Ended(int timeoutMs) => _thread.Join(timeoutMs);

    public void Dispose()
    {
        if (_thread.IsAlive)
        {
            Ui(() => Priv.Call(App, "ExitApp"));
            _thread.Join(5000);
        }
    }
}

/// <summary>
/// An HTTP server on a free loopback port that answers every request with the given handler.
/// </summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();

    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public Loopback(Func<HttpListenerContext, Task> handler)
    {
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await handler(ctx); } catch { }
                    try { ctx.Response.Close(); } catch { }
                });
            }
        });
    }

    /// <summary>
    /// A server that sends the body as a backup file named fileName when the bearer token is
    /// "secret", and 401 otherwise.
    /// </summary>
    public static Loopback Backup(byte[] body, string fileName = "backup_erp_2026-12-18.backup") => new Loopback(async ctx =>
    {
        if (ctx.Request.Headers["Authorization"] != "Bearer secret")
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        ctx.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{fileName}\"");
        await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
    });

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

internal static class TestHome
{
    /// <summary>
    /// Removes stored settings and logs, then stores cfg when one is given.
    /// </summary>
    public static void Reset(BackupConfig cfg = null)
    {
        // The test command points HOME at a temporary folder; nothing here touches a real one.
        Assert.StartsWith(Path.GetTempPath(), BackupConfig.ConfigDir);
        if (Directory.Exists(BackupConfig.ConfigDir))
        {
            Directory.Delete(BackupConfig.ConfigDir, true);
        }
        cfg?.Save();
    }

    public static string LogText() => Directory.Exists(Log.LogDir)
        ? string.Concat(Directory.GetFiles(Log.LogDir).Select(File.ReadAllText))
        : "";

    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "erpbackup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
