/*
 * Provides the shared environment for the test collection. On construction it starts the RTSP and
 * parking-server Python scripts on free local ports and waits until each one accepts TCP
 * connections. On Dispose it kills both scripts and restores config.json under ConfigStore.Dir to
 * its earlier contents, or deletes it if there was none. Static helpers pick free ports, create
 * temp folders, poll a condition while pumping window messages, and run UI code on one shared STA
 * thread fed by a queue.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ParkingNvr;

namespace ParkingNvr.Tests;

/// <summary>
/// 테스트 공통 환경: 기존 config.json을 보관했다 되돌리고, 카메라·파킹 서버 대역을 띄운다.
/// 모든 테스트가 ConfigStore.Dir을 함께 쓰므로 한 컬렉션에서 차례로 돈다.
/// </summary>
public sealed class NvrEnv : IDisposable
{
    public static readonly string Stubs = FindStubs();
    private static readonly string ConfigPath = Path.Combine(ConfigStore.Dir, "config.json");
    /// <summary>
    /// Read when the fixture is built, before any test writes the file. null means there is nothing
    /// to restore.
    /// </summary>
    private readonly byte[]? _savedConfig = File.Exists(ConfigPath) ? File.ReadAllBytes(ConfigPath) : null;

    public int RtspPort { get; } = FreePort();
    public int ServerPort { get; } = FreePort();
    public Process Rtsp { get; }
    /// <summary>
    /// Settable so that a test which restarts the server can store the new process here, and
    /// Dispose then kills that one.
    /// </summary>
    public Process Server { get; set; }

    public NvrEnv()
    {
        Rtsp = StartRtsp(RtspPort);
        Server = StartServer(ServerPort);
    }

    public string Camera(int n) => $"rtsp://127.0.0.1:{RtspPort}/cam{n}";
    public string ServerUrl => $"http://127.0.0.1:{ServerPort}";

    public static Process StartRtsp(int port) => Start("/usr/bin/python3", $"\"{Path.Combine(Stubs, "rtsp_cameras.py")}\" --port {port}", port);
    public static Process StartServer(int port) => Start("python3", $"\"{Path.Combine(Stubs, "parking_server.py")}\" --port {port}", port);

    public static Process Start(string exe, string args, int port, string? dir = null)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = dir ?? Stubs,
        })!;
        // Reading both pipes asynchronously drains them, so a script never blocks on a full output
        // buffer.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Returns once a TCP connect to the port succeeds, or after 15 seconds.
        Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } }, 15);
        return p;
    }

    public static void Stop(Process p)
    {
        try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Port 0 lets the OS pick an unused port. The listener is stopped so the caller can bind
        // to that port.
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static readonly BlockingCollection<Action> UiQueue = new();
    private static readonly Thread UiThread = StartUiThread();

    private static Thread StartUiThread()
    {
        // Runs the queued actions one at a time, in the order they were added, for the life of the
        // test process.
        var t = new Thread(() => { foreach (var a in UiQueue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    /// <summary>
    /// 창을 쓰는 테스트는 모두 한 UI 스레드에서 돈다(Mono의 WinForms 동기화 컨텍스트는 처음 만든 스레드로만 보낸다).
    /// </summary>
    public static void OnUiThread(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiQueue.Add(() =>
        {
            try
            {
                // Installed for each action so that awaits inside body post their continuations
                // back to this UI thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                body();
            }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        // Rethrows the body's exception on the calling test thread with its original stack trace,
        // so assertion failures show up normally.
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>조건이 참이 될 때까지 창 메시지를 처리하며 기다린다.</summary>
    public static bool Until(Func<bool> cond, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (cond()) return true;
            // DoEvents lets forms and their callbacks run while waiting. The final check after the
            // deadline catches a condition that became true during the last sleep.
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return cond();
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "pnvr_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    private static string FindStubs()
    {
        // Climbs from the test binary's folder to the first ancestor that contains a stubs folder.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    public void Dispose()
    {
        Stop(Rtsp);
        Stop(Server);
        if (_savedConfig != null) File.WriteAllBytes(ConfigPath, _savedConfig);
        else if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
    }
}

[CollectionDefinition("nvr")]
public sealed class NvrCollection : ICollectionFixture<NvrEnv> { }
