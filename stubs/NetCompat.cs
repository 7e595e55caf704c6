/*
 * Bridge to newer .NET: the members of .NET 5 and later that the program calls and that net48 and
 * Mono lack, each with only what the code calls. Compiled into the program (src/ErpDbBackup.csproj).
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// DPI modes of newer Windows Forms, as Program passes them to Application.SetHighDpiMode.
/// </summary>
internal enum HighDpiMode { SystemAware }

/// <summary>
/// HttpClientHandler that recycles pooled connections after PooledConnectionLifetime.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan PooledConnectionLifetime { get; set; }

    /// <summary>
    /// On net48 the lease time of the endpoint's ServicePoint closes a connection after that time.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ServicePointManager.FindServicePoint(request.RequestUri).ConnectionLeaseTimeout = (int)PooledConnectionLifetime.TotalMilliseconds;
        return base.SendAsync(request, cancellationToken);
    }
}

internal static class NetCompat
{
    extension(Application)
    {
        /// <summary>
        /// Mono has no per-process DPI mode, so the value is accepted and has no effect.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }

    extension(TextBox box)
    {
        /// <summary>
        /// Mono's TextBox draws no placeholder, so the text is accepted and not shown.
        /// </summary>
        public string PlaceholderText { set { } }
    }

    public static async Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return await content.ReadAsStreamAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// net48 reads a body without a token, so the read is awaited beside the token and a fired
    /// token ends the wait with OperationCanceledException; disposing the response ends the read.
    /// </summary>
    public static async Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken ct)
    {
        Task<string> read = content.ReadAsStringAsync();
        await Task.WhenAny(read, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return await read.ConfigureAwait(false);
    }

    public static Task<int> ReadAsync(this Stream stream, Memory<byte> buffer, CancellationToken ct)
    {
        MemoryMarshal.TryGetArray((ReadOnlyMemory<byte>)buffer, out ArraySegment<byte> segment);
        return stream.ReadAsync(segment.Array, segment.Offset, segment.Count, ct);
    }

    public static Task WriteAsync(this Stream stream, ReadOnlyMemory<byte> buffer, CancellationToken ct)
    {
        MemoryMarshal.TryGetArray(buffer, out ArraySegment<byte> segment);
        return stream.WriteAsync(segment.Array, segment.Offset, segment.Count, ct);
    }
}
