/*
 * Runs one camera's recording on a background thread. The thread launches ffmpeg, watches its
 * progress output to tell when frames are really being written, and relaunches it after a
 * five-second pause each time it exits on its own. Start and Stop flip the shared _stopped flag
 * under _lock. _proc holds the live process so that Stop can ask it to quit, and _wake lets Stop
 * cut the reconnect pause short. State goes Connecting, then Recording, then Reconnecting. It
 * becomes Error when ffmpeg cannot be launched, and Stop puts it back to Idle.
 */
using System.Diagnostics;

namespace ParkingNvr;

/// <summary>녹화기 상태. Idle은 화면에 '대기'로 보인다.</summary>
public enum RecorderState { Idle, Connecting, Recording, Reconnecting, Error }

/// <summary>
/// 카메라 한 대의 연속 녹화. ffmpeg가 RTSP(TCP)를 받아 영상은 그대로, 오디오는 AAC로 바꿔
/// &lt;저장 폴더&gt;/&lt;카메라&gt;/yyyyMMdd_HHmmss.확장자 분할 파일로 쓴다. ffmpeg가 스스로 끝나면 잠시 뒤 다시 연결한다.
/// </summary>
public sealed class CameraRecorder : IDisposable
{
    /// <summary>재연결 대기(ms).</summary>
    private const int ReconnectDelayMs = 5000;

    private readonly NvrCamera _cam;
    private readonly NvrConfig _cfg;
    private readonly string _ffmpeg;
    private readonly string _root;
    /// <summary>
    /// Guards _stopped together with _proc. Either Run sees the stop before launching ffmpeg, or
    /// Stop sees the process it must quit.
    /// </summary>
    private readonly object _lock = new();
    private readonly ManualResetEventSlim _wake = new();
    private Process? _proc;
    private Thread? _loop;
    private volatile bool _stopped = true;

    public RecorderState State { get; private set; } = RecorderState.Idle;

    public CameraRecorder(NvrCamera cam, NvrConfig cfg, string ffmpegPath, string storageRoot)
    {
        _cam = cam;
        _cfg = cfg;
        _ffmpeg = ffmpegPath;
        _root = storageRoot;
    }

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while running does nothing. Resetting _wake keeps a Set left over
            // from the previous Stop from skipping the first reconnect wait.
            if (!_stopped) return;
            _stopped = false;
            _wake.Reset();
            State = RecorderState.Connecting;
            _loop = new Thread(Run) { IsBackground = true, Name = "녹화 " + _cam.Name };
            _loop.Start();
        }
    }

    /// <summary>ffmpeg에 q를 보내 마지막 파일을 마무리하게 하고, 끝나지 않으면 강제 종료한다.</summary>
    public void Stop()
    {
        Thread? loop;
        Process? p;
        lock (_lock)
        {
            if (_stopped) return;
            _stopped = true;
            loop = _loop;
            p = _proc;
        }
        _wake.Set();
        if (p != null)
        {
            try { p.StandardInput.Write('q'); p.StandardInput.Flush(); } catch { }
            try { if (!p.WaitForExit(8000)) p.Kill(); } catch { }
        }
        // Waits up to 10 seconds for the loop to see _stopped and log its end. State is set to
        // Idle even if the thread has not finished by then.
        loop?.Join(10000);
        State = RecorderState.Idle;
    }

    public void Dispose() => Stop();

    private void Run()
    {
        var ext = _cfg.Container switch { SegmentContainer.Mkv => "mkv", SegmentContainer.Ts => "ts", _ => "mp4" };
        var format = _cfg.Container switch { SegmentContainer.Mkv => "matroska", SegmentContainer.Ts => "mpegts", _ => "mp4" };
        var dir = Path.Combine(_root, MainForm.Sanitize(_cam.Name));
        var audio = _cfg.RecordAudio ? "-map 0:a? -c:a aac" : "-an";
        // Example: SegmentMinutes 30 gives -segment_time 1800, and 0 or less is raised to 1, which
        // is 60 seconds. With -strftime 1, each segment is named after its start time. -progress
        // pipe:1 sends key=value lines to standard output for the loop below.
        var args = $"-hide_banner -nostats -loglevel error -rtsp_transport tcp -i \"{_cam.RtspUrl}\" "
            + $"-map 0:v -c:v copy {audio} -f segment -segment_time {Math.Max(1, _cfg.SegmentMinutes) * 60} "
            + $"-segment_format {format} -reset_timestamps 1 -strftime 1 -progress pipe:1 "
            + $"\"{Path.Combine(dir, "%Y%m%d_%H%M%S." + ext)}\"";

        while (!_stopped)
        {
            Process p;
            var lastError = "";
            try
            {
                Directory.CreateDirectory(dir);
                var psi = new ProcessStartInfo(_ffmpeg, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                lock (_lock)
                {
                    // Checked again under the lock, so a Stop that arrives while the folder is
                    // being created keeps a new ffmpeg from starting.
                    if (_stopped) return;
                    p = Process.Start(psi)!;
                    _proc = p;
                }
            }
            catch (Exception e)
            {
                State = RecorderState.Error;
                FileLog.Write($"[{_cam.Name}] ffmpeg 실행 실패: {e.Message}");
                // A launch failure ends the thread with no retry and leaves State at Error.
                return;
            }
            FileLog.Write($"[{_cam.Name}] 녹화 시작 → {dir}");
            p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lastError = e.Data!; };
            p.BeginErrorReadLine();

            // -progress 출력의 frame= 값이 0보다 커지면 실제로 쓰고 있는 것
            string? line;
            // ReadLine returns null only when ffmpeg closes its output, so this loop lasts for the
            // life of the process.
            while ((line = p.StandardOutput.ReadLine()) != null)
                if (line.StartsWith("frame=") && long.TryParse(line.Substring(6), out var frames) && frames > 0)
                    State = RecorderState.Recording;
            p.WaitForExit();
            var code = p.ExitCode;
            lock (_lock) _proc = null;
            p.Dispose();
            // An exit caused by Stop skips the reconnect pause.
            if (_stopped) break;

            State = RecorderState.Reconnecting;
            FileLog.Write($"[{_cam.Name}] ffmpeg 종료(코드 {code}) {lastError} — {ReconnectDelayMs / 1000}초 뒤 재연결");
            _wake.Wait(ReconnectDelayMs);
        }
        FileLog.Write($"[{_cam.Name}] 녹화 중지");
    }
}
