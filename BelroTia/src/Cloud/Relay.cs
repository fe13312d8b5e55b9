/*
 * Carries HTTP requests through a child helper process. SendViaHelperAsync takes a process-wide
 * semaphore, starts or reuses the helper through EnsureHelper, and writes five fields to its
 * standard input: method, URL, authorization, content type and body. It then reads a status field
 * and a body field from standard output. Each field is a 4-byte length in host byte order followed
 * by that many bytes. The helper and the semaphore are shared static state. Any pipe failure or
 * cancellation kills the helper, and the next call starts a fresh one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelroTia.Cloud;

/// <summary>An HTTP request handed to the connection helper as raw fields.</summary>
public sealed class RawRequest
{
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = "";
    public string? Authorization { get; set; }
    public string? ContentType { get; set; }
    public byte[]? Body { get; set; }
}

/// <summary>The helper's answer: status code and body bytes.</summary>
public sealed class RawResponse
{
    public int Status { get; set; }
    public byte[] Body { get; set; } = Array.Empty<byte>();
    public bool Ok => Status >= 200 && Status < 300;
    public string Text => Encoding.UTF8.GetString(Body);
}

/// <summary>
/// Sends requests through a separate helper process when the host application itself
/// is blocked from the network. Messages are length-prefixed fields over the helper's
/// standard input and output, one request at a time.
/// </summary>
public static class Relay
{
    /// <summary>
    /// Allows one request on the pipes at a time, so each reply is read by the request that caused
    /// it.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private static Process? _helper;

    public static string HelperPath =>
        Path.Combine(Path.GetDirectoryName(typeof(Relay).Assembly.Location) ?? "", "NorderoNet.exe");

    /// <summary>True when the exception chain holds a socket access-denied error, the
    /// usual sign of a firewall rule against the host process.</summary>
    public static bool IsBlockedByFirewall(Exception ex)
    {
        // Walks the whole InnerException chain, because the socket error is usually wrapped. 10013
        // is also compared as the raw Winsock error code.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is SocketException se && (se.SocketErrorCode == SocketError.AccessDenied || se.ErrorCode == 10013))
                return true;
        return false;
    }

    public static async Task<RawResponse> SendViaHelperAsync(RawRequest request, CancellationToken cancel)
    {
        await _lock.WaitAsync(cancel);
        try
        {
            var helper = EnsureHelper();
            // Cancelling kills the helper, which makes a pending pipe read or write fail and end
            // up in the catch below.
            using (cancel.Register(() => Kill(helper)))
            {
                try
                {
                    await WriteRequestAsync(helper.StandardInput.BaseStream, request);
                    return await ReadResponseAsync(helper.StandardOutput.BaseStream);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // A failed exchange may leave a partial message in the pipes, so this helper
                    // is discarded rather than reused.
                    Kill(helper);
                    // When the failure came from cancellation, the caller gets
                    // OperationCanceledException instead of the connection error below.
                    cancel.ThrowIfCancellationRequested();
                    NorderoLog.Write("NorderoNet: request failed", e);
                    throw new NorderoException("Couldn't reach merlynportal.example. Please try again.");
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private static Process EnsureHelper()
    {
        // Reuses the running helper; one that has exited is released and replaced.
        if (_helper != null && !_helper.HasExited) return _helper;
        if (_helper != null) Kill(_helper);

        var path = HelperPath;
        if (!File.Exists(path))
        {
            NorderoLog.Write("NorderoNet: missing at " + path);
            throw new NorderoException("Rhino is blocked from the internet on this computer, and Nordero's connection helper (NorderoNet.exe) is missing. Please reinstall Nordero from merlynportal.example.");
        }

        // The base URL is passed as one quoted argument, so the helper learns the server address
        // at start-up.
        var psi = new ProcessStartInfo(path, "\"" + NorderoClient.BaseUrl + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        _helper = Process.Start(psi) ?? throw new NorderoException("Couldn't start Nordero's connection helper.");
        NorderoLog.Write("NorderoNet: started (pid " + _helper.Id + ")");
        return _helper;
    }

    private static void Kill(Process p)
    {
        try { if (!p.HasExited) p.Kill(); } catch { }
        // Clears the shared field only when it still refers to this process, so an already
        // replaced helper is left alone.
        if (ReferenceEquals(_helper, p)) _helper = null;
        // Releases the process handle and its pipes; a discarded helper is never used again.
        p.Dispose();
    }

    private static async Task WriteRequestAsync(Stream s, RawRequest r)
    {
        await WriteFieldAsync(s, Encoding.UTF8.GetBytes(r.Method));
        await WriteFieldAsync(s, Encoding.UTF8.GetBytes(r.Url));
        await WriteFieldAsync(s, Encoding.UTF8.GetBytes(r.Authorization ?? ""));
        await WriteFieldAsync(s, Encoding.UTF8.GetBytes(r.ContentType ?? ""));
        await WriteFieldAsync(s, r.Body ?? Array.Empty<byte>());
        await s.FlushAsync();
    }

    private static async Task<RawResponse> ReadResponseAsync(Stream s)
    {
        var response = new RawResponse();
        response.Status = BitConverter.ToInt32(await ReadFieldAsync(s), 0);
        response.Body = await ReadFieldAsync(s);
        return response;
    }

    private static async Task WriteFieldAsync(Stream s, byte[] data)
    {
        // The length is the 4-byte int from BitConverter, in this machine's byte order. The helper
        // must read it the same way.
        await s.WriteAsync(BitConverter.GetBytes(data.Length), 0, 4);
        await s.WriteAsync(data, 0, data.Length);
    }

    private static async Task<byte[]> ReadFieldAsync(Stream s)
    {
        int length = BitConverter.ToInt32(await ReadExactAsync(s, 4), 0);
        // Rejects negative lengths and anything over 200 MiB (209,715,200 bytes). The IOException
        // is caught by SendViaHelperAsync, which then kills the helper.
        if (length < 0 || length > 200 * 1024 * 1024)
            throw new IOException("Bad helper message.");
        return await ReadExactAsync(s, length);
    }

    private static async Task<byte[]> ReadExactAsync(Stream s, int n)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            int read = await s.ReadAsync(buf, got, n - got);
            // A zero-byte read means the helper closed its output, so the message can never be
            // completed.
            if (read == 0) throw new IOException("Helper connection closed.");
            got += read;
        }
        return buf;
    }
}
