/*
 * Builds one CameraRecorder per eligible camera, keyed by camera Id, and starts or stops them as a
 * group while a timer sweeps old recordings. Running reflects the last StartAll or StopAll call,
 * and recorders persist across stop and start until Dispose.
 */
namespace ParkingNvr;

/// <summary>
/// 등록된 카메라마다 CameraRecorder를 만들고 시작·정지·보관정리를 관리한다.
/// </summary>
public sealed class RecorderManager : IDisposable
{
    private readonly NvrConfig _cfg;
    private readonly string _ffmpeg;
    private readonly Dictionary<string, CameraRecorder> _recorders = new();
    private System.Threading.Timer? _retentionTimer;

    public IReadOnlyDictionary<string, CameraRecorder> Recorders => _recorders;
    public bool Running { get; private set; }

    public RecorderManager(NvrConfig cfg, string ffmpegPath)
    {
        _cfg = cfg;
        _ffmpeg = ffmpegPath;
    }

    public void StartAll()
    {
        Running = true;
        var active = _cfg.Cameras.Where(c => c.Enabled && c.ServerCameraId > 0
            && !string.IsNullOrWhiteSpace(c.RtspUrl)).ToList();
        foreach (var c in active)
        {
            // Existing recorders are reused, so calling StartAll again restarts them instead of
            // duplicating them.
            if (!_recorders.TryGetValue(c.Id, out var rec))
            {
                rec = new CameraRecorder(c, _cfg, _ffmpeg, _cfg.StorageRoot);
                _recorders[c.Id] = rec;
            }
            rec.Start();
        }
        if (_retentionTimer == null)
        {
            // The timer is created once. Its first sweep comes after 1 minute, then one every 30
            // minutes. StopAll leaves it running; only Dispose ends it.
            _retentionTimer = new System.Threading.Timer(_ => RunRetention(),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(30));
        }
        FileLog.Write($"녹화 시작 — 카메라 {_recorders.Count}대");
    }

    public void StopAll()
    {
        Running = false;
        foreach (var rec in _recorders.Values) rec.Stop();
        FileLog.Write("녹화 중지");
    }

    public void RunRetention()
    {
        // Errors are logged so a sweep failure does not escape the timer callback.
        try { Retention.Sweep(_cfg); }
        catch (Exception e) { FileLog.Write("보관정리 오류: " + e.Message); }
    }

    public void Dispose()
    {
        StopAll();
        _retentionTimer?.Dispose();
        foreach (var rec in _recorders.Values) rec.Dispose();
        _recorders.Clear();
    }
}
