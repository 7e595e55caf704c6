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
/// Runs a BackupTrayApp on a UI thread with a message loop, as Program.Main does. Mono's
/// WindowsFormsSynchronizationContext posts to the first UI thread of the process, so all hosts
/// share one thread, and a test that ends the loop uses an IsolatedLoop.
/// </summary>
internal sealed class TrayHost : IDisposable
{
    private static readonly object StartLock = new object();
    private static SynchronizationContext _uiContext;

    public BackupTrayApp App { get; }

    public TrayHost()
    {
        EnsureUiThread();
        App = Ui(() => new BackupTrayApp());
    }

    /// <summary>
    /// Not a static initializer: Mono would make the new thread wait for it.
    /// </summary>
    private static void EnsureUiThread()
    {
        lock (StartLock)
        {
            _uiContext ??= StartUiThread();
        }
    }

    private static SynchronizationContext StartUiThread()
    {
        SynchronizationContext ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui;
    }

    public BackupState State => Priv.Get<BackupState>(App, "_state");

    public string Status => Priv.Get<string>(App, "_statusText");

    public BackupConfig Config => Priv.Get<BackupConfig>(App, "_cfg");

    public T Ui<T>(Func<T> func)
    {
        T result = default;
        _uiContext.Send(_ => result = func(), null);
        return result;
    }

    public void Ui(Action action) => _uiContext.Send(_ => action(), null);

    public void Click(string menuItem) => Ui(() => Priv.Get<ToolStripMenuItem>(App, menuItem).PerformClick());

    /// <summary>
    /// Disposes the app and closes the windows it left open, which the app itself never does.
    /// </summary>
    public void Dispose() => Ui(() =>
    {
        App.Dispose();
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            form.Close();
        }
    });
}

/// <summary>
/// Runs an app and its message loop as Program.Main does, in an AppDomain of its own: Mono keeps
/// Windows Forms' UI thread in statics, so a loop that ends there leaves the shared one running.
/// </summary>
public sealed class IsolatedLoop : MarshalByRefObject
{
    /// <summary>
    /// Clicks the menu item from the running loop; true when the loop then ended, with the app's
    /// dispose flag.
    /// </summary>
    public static bool EndsAfterClicking(string menuItem, out int disposed)
    {
        AppDomain domain = AppDomain.CreateDomain("loop", null, AppDomain.CurrentDomain.SetupInformation);
        var loop = (IsolatedLoop)domain.CreateInstanceAndUnwrap(typeof(IsolatedLoop).Assembly.FullName, typeof(IsolatedLoop).FullName);
        return loop.Run(menuItem, out disposed);
    }

    public bool Run(string menuItem, out int disposed)
    {
        BackupTrayApp app = null;
        var thread = new Thread(() =>
        {
            app = new BackupTrayApp();
            SynchronizationContext.Current.Post(_ => Priv.Get<ToolStripMenuItem>(app, menuItem).PerformClick(), null);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        bool ended = thread.Join(5000);
        disposed = Priv.Get<int>(app, "_disposed");
        return ended;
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
                    // Mono's client may reuse a connection that its listener has closed.
                    ctx.Response.KeepAlive = false;
                    try { await handler(ctx); } catch { }
                    try { ctx.Response.Close(); } catch { }
                });
            }
        });
    }

    /// <summary>
    /// A backup endpoint that sends the body as a file named fileName when the bearer token is
    /// "secret", 401 for another token and 404 for another path.
    /// </summary>
    public static Loopback Backup(byte[] body, string fileName = "backup_erp_2026-12-18.backup") => new Loopback(async ctx =>
    {
        if (ctx.Request.Url.AbsolutePath != "/api/db/dbbackup.php")
        {
            ctx.Response.StatusCode = 404;
            return;
        }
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
