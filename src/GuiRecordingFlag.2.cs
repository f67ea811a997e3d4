namespace ParkingNvr;

/// <summary>
/// GUI가 실행 중(녹화 중)임을 드러내는 파일 플래그. 서비스는 이 파일의 갱신을 보고
/// "GUI가 돌고 있으면 대기" — 같은 설정으로 ffmpeg를 이중 실행하지 않게 한다(조율).
/// 녹화 시작/중지/타이머 틱 때 Touch, 실행 중지/종료 때 Clear.
/// </summary>
internal static class GuiRecordingFlag
{
    /// <summary>
    /// Writes the current UTC time in round-trip format so the file content changes on every call;
    /// any I/O failure is swallowed.
    /// </summary>
    public static void Touch() { try { File.WriteAllText(AppPaths.GuiFlagFile, DateTime.UtcNow.ToString("O")); } catch { } }
    /// <summary>
    /// Missing file or a failed delete is silently ignored.
    /// </summary>
    public static void Clear() { try { if (File.Exists(AppPaths.GuiFlagFile)) File.Delete(AppPaths.GuiFlagFile); } catch { } }
}
