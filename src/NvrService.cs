/*
 * Runs a loop every 5 seconds that re-reads the configuration, decides whether recording should
 * run, and starts, rebuilds or stops a RecorderManager to match. After each decision it sends a
 * throttled heartbeat through the ServerSession built alongside the manager, then a throttled
 * update check. Any exception in a pass is logged, and the loop continues until the host cancels
 * it.
 */
using Microsoft.Extensions.Hosting;

namespace ParkingNvr;

/// <summary>
/// 녹화 보조 서비스. 설정(config.json)을 5초마다 확인해 조건이 맞으면 녹화하고, GUI가 녹화 중이면 대기한다.
/// 60초마다 녹화 중인 카메라의 온라인 보고를, 6시간마다 새 버전 확인을 한다.
/// </summary>
public sealed class NvrService : BackgroundService
{
    private RecorderManager? _mgr;
    private ServerSession? _session;
    /// <summary>
    /// Write time of config.json when recorders were last started or idled; a different value
    /// forces a rebuild.
    /// </summary>
    private DateTime _cfgMtime = DateTime.MinValue;
    private DateTime _lastHb = DateTime.MinValue;
    private DateTime _lastUpdate = DateTime.MinValue;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        FileLog.Write("[service] 시작 v" + UpdateChecker.CurrentVersion);
        _lastUpdate = DateTime.UtcNow.AddHours(-6).AddSeconds(30); // 첫 점검은 시작 30초 뒤
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Tick();
                await MaybeHeartbeat();   // 60초마다 녹화 중인 카메라의 온라인 보고
                await MaybeUpdate();      // 6시간마다 새 버전 확인(조용한 설치 → 재시작됨)
            }
            catch (Exception e)
            {
                FileLog.Write("[service] 오류: " + e.Message);
            }
            // Cancellation makes Delay throw, which ends the loop and stops the recorders below.
            try { await Task.Delay(5_000, ct); } catch { break; }
        }
        try { _mgr?.StopAll(); } catch { }
        FileLog.Write("[service] 종료");
    }

    private void Tick()
    {
        var cfg = ConfigStore.Load();
        var mtime = ConfigMtime();
        var reload = mtime != _cfgMtime;
        var guiRecording = GuiRecordingFlag.IsActive();
        var ffmpeg = FfmpegLocator.Find(cfg.FfmpegPath);
        var wantRun = cfg.AutoStartRecording && !guiRecording && ffmpeg != null
            && !string.IsNullOrWhiteSpace(cfg.StorageRoot)
            && cfg.Cameras.Any(c => c.Enabled && c.ServerCameraId > 0 && !string.IsNullOrWhiteSpace(c.RtspUrl));

        if (!wantRun)
        {
            if (_mgr?.Running == true)
            {
                _mgr.StopAll();
                FileLog.Write(guiRecording ? "[service] GUI 녹화 중 → 대기" : "[service] 녹화 조건 미충족 → 대기");
            }
            // The write time is noted even while idle; the stopped manager is rebuilt on the next
            // run regardless.
            _cfgMtime = mtime;
            return;
        }

        // This is a full rebuild: the old manager is stopped and disposed with errors ignored, and
        // a fresh session drops any cached token.
        if (_mgr?.Running != true || reload)
        {
            try { _mgr?.StopAll(); _mgr?.Dispose(); } catch { }
            try { Directory.CreateDirectory(cfg.StorageRoot); } catch { }
            _mgr = new RecorderManager(cfg, ffmpeg!);
            _mgr.StartAll();   // 보관정리 타이머는 RecorderManager가 관리
            _session = new ServerSession(cfg);
            _cfgMtime = mtime;
            // This count skips the ServerCameraId filter that StartAll applies.
            FileLog.Write($"[service] 녹화 시작 — 카메라 {cfg.Cameras.Count(c => c.Enabled && !string.IsNullOrWhiteSpace(c.RtspUrl))}대");
        }
    }

    /// <summary>60초마다 녹화 중인(Recording) 카메라의 온라인을 보고한다.</summary>
    private async Task MaybeHeartbeat()
    {
        if (_mgr == null || !_mgr.Running || _session == null || !_session.IsLoggedIn) return;
        // The timestamp is set before sending, so a failed heartbeat waits for the next 60-second
        // window.
        if ((DateTime.UtcNow - _lastHb).TotalSeconds < 60) return;
        _lastHb = DateTime.UtcNow;
        var cfg = ConfigStore.Load();
        var ids = new List<long>();
        foreach (var cam in cfg.Cameras)
        {
            if (cam.ServerCameraId <= 0 || !cam.Enabled) continue;
            // Recorders are keyed by the local camera Id, while the server receives
            // ServerCameraId.
            if (_mgr.Recorders.TryGetValue(cam.Id, out var r) && r.State == RecorderState.Recording)
                ids.Add(cam.ServerCameraId);
        }
        if (ids.Count == 0) return;
        try { await _session.HeartbeatAsync(ids); } catch { }
    }

    private async Task MaybeUpdate()
    {
        var cfg = ConfigStore.Load();
        if (!cfg.AutoUpdate) return;
        // AutoUpdate is checked first, so disabling it leaves the timer alone; the stamp precedes
        // the network call, so a failed check also waits 6 hours.
        if (DateTime.UtcNow - _lastUpdate < TimeSpan.FromHours(6)) return;
        _lastUpdate = DateTime.UtcNow;
        var info = await UpdateChecker.CheckAsync(cfg.UpdateManifestUrl);
        if (info == null) return;
        FileLog.Write("[update] 새 버전 " + info.Version + " 발견 → 다운로드");
        var path = await UpdateChecker.DownloadAsync(info);
        if (path == null) return;
        FileLog.Write("[update] 조용히 설치 실행(서비스 재시작됨): " + path);
        UpdateChecker.LaunchInstaller(path, true);
    }

    private static DateTime ConfigMtime()
    {
        try { return File.GetLastWriteTimeUtc(Path.Combine(ConfigStore.Dir, "config.json")); }
        catch { return DateTime.MinValue; }
    }
}
