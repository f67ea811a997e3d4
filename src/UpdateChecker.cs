using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ParkingNvr;

/// <summary>업데이트 manifest 한 건 — 새 버전, 설치 파일 주소, 설치 파일의 SHA-256.</summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>새 버전 확인 → 설치 파일 다운로드·검증 → 설치 실행.</summary>
public static class UpdateChecker
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>이 프로그램의 버전(csproj의 Version, 빌드 해시 꼬리 제외 — 제목 표시와 같은 값).</summary>
    public static string CurrentVersion => MainForm.AppVersion();

    /// <summary>manifest의 버전이 현재보다 새로우면 그 정보, 아니면 null.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string manifestUrl)
    {
        var info = JsonSerializer.Deserialize<UpdateInfo>(await _http.GetStringAsync(manifestUrl));
        if (info == null || !Version.TryParse(info.Version, out var remote) || !Version.TryParse(CurrentVersion, out var mine))
            return null;
        return remote > mine ? info : null;
    }

    /// <summary>임시 폴더에 받아 SHA-256을 확인한다. 실패하면 파일을 지우고 null.</summary>
    public static async Task<string?> DownloadAsync(UpdateInfo info)
    {
        var name = Path.GetFileName(new Uri(info.Url).LocalPath);
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? $"ParkingNvrSetup_{info.Version}.exe" : name);
        try
        {
            var bytes = await _http.GetByteArrayAsync(info.Url);
            File.WriteAllBytes(path, bytes);
            using var sha = SHA256.Create();
            var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            if (string.Equals(hash, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)) return path;
            FileLog.Write($"[update] 해시 불일치: {name}");
        }
        catch (Exception e) { FileLog.Write("[update] 다운로드 실패: " + e.Message); }
        try { File.Delete(path); } catch { }
        return null;
    }

    /// <summary>설치 파일 실행. silent면 일반 설치 프로그램의 조용한 설치 옵션을 붙인다.</summary>
    public static void LaunchInstaller(string path, bool silent)
    {
        FileLog.Write("[update] 설치 실행: " + path + (silent ? " (조용히)" : ""));
        try { Process.Start(new ProcessStartInfo(path, silent ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" : "") { UseShellExecute = false }); }
        catch (Exception e) { FileLog.Write("[update] 설치 실행 실패: " + e.Message); }
    }
}
