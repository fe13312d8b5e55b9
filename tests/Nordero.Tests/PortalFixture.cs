using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelroTia.Cloud;
using Xunit;

namespace Nordero.Tests;

/// <summary>
/// Starts two portal stand-ins on free loopback ports: the one NORDERO_PORTAL_URL points at, and one
/// whose access tokens live 30 seconds, so a session from it is always within a minute of expiry.
/// Puts stubs/ first on PATH, so sign-in's browser is stubs/xdg-open.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    public readonly string Url, ShortLivedUrl;
    private readonly Process _main, _shortLived;

    public PortalFixture()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Nordero.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
        var stubs = Path.Combine(root, "stubs");
        // The test project references PortalStub, so it is built in the same bin/<configuration>/<framework>.
        var dll = Path.Combine(stubs, "PortalStub",
            Path.GetRelativePath(Path.Combine(root, "tests", "Nordero.Tests"), AppContext.BaseDirectory), "PortalStub.dll");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        _main = Start(dll, 3600, out var main);
        _shortLived = Start(dll, 30, out var shortLived);
        Url = main.Result;
        ShortLivedUrl = shortLived.Result;
        Environment.SetEnvironmentVariable("NORDERO_PORTAL_URL", Url);
    }

    private static Process Start(string dll, int tokenLifetime, out Task<string> url)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var arg in new[] { dll, "--urls", "http://127.0.0.1:0", "--TokenLifetimeSeconds", tokenLifetime.ToString() })
            psi.ArgumentList.Add(arg);
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var p = Process.Start(psi)!;
        // Port 0 lets the system pick a free port; the stand-in logs the one it got.
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) listening.TrySetException(new InvalidOperationException("PortalStub exited: " + dll));
            else if (e.Data.Contains("Now listening on: ")) listening.TrySetResult(e.Data.Split("Now listening on: ")[1].Trim());
        };
        p.BeginOutputReadLine();
        url = listening.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return p;
    }

    public static async Task SignInAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await NorderoClient.Shared.SignInAsync("nordero-tests", timeout.Token);
    }

    public static Task SignedInAsync() => NorderoClient.Shared.IsSignedIn ? Task.CompletedTask : SignInAsync();

    /// <summary>A loopback port just given back, so nothing listens on it.</summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        foreach (var p in new[] { _main, _shortLived })
        {
            p.Kill();
            p.WaitForExit();
            p.Dispose();
        }
    }
}

/// <summary>The tests that share NorderoClient.Shared and the stand-ins run one at a time.</summary>
[CollectionDefinition("Portal")]
public sealed class PortalCollection : ICollectionFixture<PortalFixture> { }
