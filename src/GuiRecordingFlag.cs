namespace ParkingNvr;

/// <summary>
/// GUI↔서비스 녹화 점유 표시. GUI가 프리뷰/녹화 카메라를 띄운 동안 갱신하면, 서비스(ParkingNVR)는 API로
/// "이 카메라는 GUI가 보고 있다"로 판단해 직접 열지 않고 버퍼+녹화를 GUI에 맡긴다. 같은 카메라를 두 프로세스가
/// 동시에 열면 열 때마다 기존 세션이 끊겨(대화중 상태) GUI 새로고침이 연쇄로 됐기 때문(단일 정책은 유지).
/// GUI가 완전히 죽어 갱신이 끊기면 수 초 뒤 서비스가 복귀해 수집한다.
/// </summary>
public static class GuiRecordingFlag
{
    private static readonly string Path = System.IO.Path.Combine(ConfigStore.Dir, "gui_recording.flag");

    /// <summary>GUI가 살아있는 동안 주기적으로 호출해 신선도를 유지한다.</summary>
    public static void Touch()
    {
        // IsActive never reads these ticks. Freshness comes only from the file's last-write time.
        try { File.WriteAllText(Path, DateTime.UtcNow.Ticks.ToString()); } catch { }
    }

    /// <summary>GUI 종료(녹화 중지/프로그램 종료) 시 점유 해제 — 서비스가 바로 복귀해 수집.</summary>
    public static void Clear()
    {
        try { if (File.Exists(Path)) File.Delete(Path); } catch { }
    }

    /// <summary>GUI 점유 판정 기준 시간(초).</summary>
    private const int FreshSeconds = 12;

    /// <summary>GUI가 최근 12초 내 갱신했으면 true(점유 중).</summary>
    public static bool IsActive()
    {
        try
        {
            if (!File.Exists(Path)) return false;
            // For example, a flag touched 11.9 s ago is active and one touched 12 s ago is not.
            // Touch must run more often than every 12 seconds.
            return (DateTime.UtcNow - File.GetLastWriteTimeUtc(Path)).TotalSeconds < FreshSeconds;
        }
        catch { return false; }
    }
}
