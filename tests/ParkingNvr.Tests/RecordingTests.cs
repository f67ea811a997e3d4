/*
 * Tests recording end to end against the RTSP script. The recorder manager and a single
 * CameraRecorder must write real segments, reconnect once the camera appears, and report Error
 * when ffmpeg is missing. Retention is checked with files of set sizes whose write times are moved
 * back. The service is checked to hold off while the GUI recording flag stays fresh.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ParkingNvr;

namespace ParkingNvr.Tests;

[Collection("nvr")]
public class RecordingTests(NvrEnv env)
{
    private static string Probe(string file)
    {
        var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_type:format=duration -of compact \"{file}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var outp = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return outp;
    }

    private static NvrConfig Config(string root, params NvrCamera[] cams) => new()
    {
        StorageRoot = root, FfmpegPath = "/usr/bin/ffmpeg", SegmentMinutes = 1, Cameras = cams.ToList(),
    };

    [Theory]
    [InlineData(SegmentContainer.Mp4, true)]
    [InlineData(SegmentContainer.Ts, false)]
    public void RecorderManager_RecordsCameraIntoItsFolder_CompleteAfterStopAll(SegmentContainer container, bool audio)
    {
        // Only this camera has a ServerCameraId, and StartAll must give the second camera no
        // recorder. Because the name contains a colon, its folder name is built through
        // MainForm.Sanitize.
        var cam = new NvrCamera { Name = "본관: 입구", RtspUrl = env.Camera(1), ServerCameraId = 1 };
        var off = new NvrCamera { Name = "미등록", RtspUrl = env.Camera(2) };
        var cfg = Config(NvrEnv.TempDir(), cam, off);
        cfg.Container = container;
        cfg.RecordAudio = audio;
        // One second of slack, because segment names have whole-second precision and may fall in
        // the same second the test began.
        var started = DateTime.Now.AddSeconds(-1);

        using var mgr = new RecorderManager(cfg, "/usr/bin/ffmpeg");
        mgr.StartAll();
        Assert.False(mgr.Recorders.ContainsKey(off.Id));
        Assert.True(NvrEnv.Until(() => mgr.Recorders[cam.Id].State == RecorderState.Recording, 20));
        // After three seconds, StopAll must leave exactly one file lasting over a second. This
        // shows that stopping finalized the segment.
        Thread.Sleep(3000);
        mgr.StopAll();
        Assert.Equal(RecorderState.Idle, mgr.Recorders[cam.Id].State);

        var file = Assert.Single(Directory.GetFiles(Path.Combine(cfg.StorageRoot, MainForm.Sanitize(cam.Name))));
        var ext = container.ToString().ToLowerInvariant();
        // The extension follows the enum name: Mp4 gives .mp4 and Ts gives .ts.
        Assert.Matches(@"^\d{8}_\d{6}\." + ext + "$", Path.GetFileName(file));
        var start = RecordingIndex.ParseStart(Path.GetFileNameWithoutExtension(file))!.Value;
        Assert.InRange(start, started, DateTime.Now);
        var probe = Probe(file);
        Assert.Contains("codec_type=video", probe);
        Assert.Equal(audio, probe.Contains("codec_type=audio"));
        Assert.True(double.Parse(Regex.Match(probe, @"duration=([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 1);
    }

    [Fact]
    public void CameraRecorder_ReconnectsWhenCameraComesBack_AndErrorWithoutFfmpeg()
    {
        // Nothing listens on this port yet, so ffmpeg fails and the recorder must reach
        // Reconnecting. Starting the script on that port must then lead to Recording on a later
        // attempt.
        var port = NvrEnv.FreePort();
        var cam = new NvrCamera { Name = "재연결", RtspUrl = $"rtsp://127.0.0.1:{port}/cam1", ServerCameraId = 1 };
        var cfg = Config(NvrEnv.TempDir(), cam);
        using var rec = new CameraRecorder(cam, cfg, "/usr/bin/ffmpeg", cfg.StorageRoot);
        rec.Start();
        Assert.True(NvrEnv.Until(() => rec.State == RecorderState.Reconnecting, 10));

        var rtsp = NvrEnv.StartRtsp(port);
        try { Assert.True(NvrEnv.Until(() => rec.State == RecorderState.Recording, 25)); }
        finally { rec.Stop(); NvrEnv.Stop(rtsp); }

        // A nonexistent path makes the launch throw, and the recorder reports that as Error.
        using var broken = new CameraRecorder(cam, cfg, "/nonexistent/ffmpeg", cfg.StorageRoot);
        broken.Start();
        Assert.True(NvrEnv.Until(() => broken.State == RecorderState.Error, 5));
    }

    [Fact]
    public void Retention_DeletesByAgeThenOldestOverCap_AndRemovesEmptyFolders()
    {
        var root = NvrEnv.TempDir();
        string Make(string rel, int mb, double daysOld)
        {
            var p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, new byte[mb * 1024 * 1024]);
            File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddDays(-daysOld));
            return p;
        }
        var ancient = Make("a/20240101_000000.mp4", 1, 30);
        var note = Make("a/readme.txt", 1, 30);
        var old = Make("b/20240301_000000.mkv", 2, 5);
        var mid = Make("b/20240302_000000.ts", 2, 4);
        var fresh = Make("c/20240303_000000.mp4", 2, 1);

        // The cap is 4.5 MB. The 30-day mp4 goes by age, since the limit is 14 days. readme.txt
        // survives despite its age. The remaining 6 MB of recordings is over the cap, so the
        // oldest one, old, goes, and 4 MB is left.
        Retention.Sweep(new NvrConfig { StorageRoot = root, RetentionDays = 14, MaxStorageGB = 4.5 / 1024 });
        Assert.False(File.Exists(ancient));
        Assert.True(File.Exists(note));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(mid) && File.Exists(fresh));

        File.Delete(note);
        // With both limits at 0 nothing is deleted, since mid survives, yet the now-empty folder a
        // is removed.
        Retention.Sweep(new NvrConfig { StorageRoot = root, RetentionDays = 0, MaxStorageGB = 0 });
        Assert.False(Directory.Exists(Path.Combine(root, "a")));
        Assert.True(File.Exists(mid));
    }

    [Fact]
    public async Task NvrService_WaitsWhileGuiFlagIsFresh_ThenRecords()
    {
        var cfg = Config(NvrEnv.TempDir(), new NvrCamera { Name = "서비스", RtspUrl = env.Camera(1), ServerCameraId = 1 });
        cfg.AutoUpdate = false;
        ConfigStore.Save(cfg);
        var log = Path.Combine(ConfigStore.Dir, "nvr.log");
        var from = File.Exists(log) ? new FileInfo(log).Length : 0;
        // Reads only what the log gained since this test began. The file is opened with ReadWrite
        // sharing because the service may be writing to it.
        string Log() { using var s = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); s.Position = from; return new StreamReader(s).ReadToEnd(); }

        GuiRecordingFlag.Touch();
        var svc = new NvrService();
        await svc.StartAsync(CancellationToken.None);
        try
        {
            // Touching the flag every 2 seconds for 8 seconds keeps it fresh, so the service must
            // neither start recording nor create the camera folder.
            for (var i = 0; i < 4; i++) { await Task.Delay(2000); GuiRecordingFlag.Touch(); }
            Assert.DoesNotContain("[service] 녹화 시작", Log());
            Assert.False(Directory.Exists(Path.Combine(cfg.StorageRoot, "서비스")));

            GuiRecordingFlag.Clear();
            Assert.True(NvrEnv.Until(() => Log().Contains("[service] 녹화 시작"), 10));
        }
        finally
        {
            await svc.StopAsync(CancellationToken.None);
        }
        Assert.Contains("[service] 종료", Log());
    }
}
