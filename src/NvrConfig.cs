using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ParkingNvr;

/// <summary>설정 직렬화 옵션(들여쓰기).</summary>
public static class Json
{
    /// <summary>
    /// Shared by every settings read and write, so files keep one shape. Enums are written as their
    /// names, which means renaming a SegmentContainer member makes older files fail to parse. Null
    /// properties are left out on write, so reading them back yields the property default.
    /// </summary>
    public static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>
/// 설정 파일(config.json) 읽기·쓰기. GUI와 서비스가 같은 폴더(ProgramData\ParkingNvr)를 함께 쓴다.
/// </summary>
public static class ConfigStore
{
    public static string Dir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ParkingNvr");

    private static string FilePath => Path.Combine(Dir, "config.json");

    /// <summary>파일이 없거나 읽을 수 없으면 기본값.</summary>
    public static NvrConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<NvrConfig>(File.ReadAllText(FilePath), Json.Opts) ?? new NvrConfig();
        }
        catch (Exception e) { FileLog.Write("설정 읽기 실패(기본값 사용): " + e.Message); }
        return new NvrConfig();
    }

    public static void Save(NvrConfig cfg)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(cfg, Json.Opts));
    }
}

/// <summary>분할 파일 형식(설정 화면의 형식 콤보 순서).</summary>
public enum SegmentContainer { Mp4, Mkv, Ts }

/// <summary>녹화할 카메라 한 대.</summary>
public sealed class NvrCamera
{
    /// <summary>로컬 ID — 처음 만들 때 한 번 정해 설정에 저장된다(녹화기·하트비트 대조용).</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string RtspUrl { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>서버 카메라 ID(서버에서 가져온 카메라만 0보다 크다).</summary>
    public long ServerCameraId { get; set; }
}

/// <summary>NVR 설정 — 등록·자동시작·녹화 설정.</summary>
public sealed class NvrConfig
{
    /// <summary>NVR 게이트웨이 베이스 URL(서버에 NVR 세션을 등록·heartbeat·fetch-clip하는 주소).</summary>
    public string ServerBaseUrl { get; set; } = "https://parking.example";
    /// <summary>
    /// Empty by default.
    /// </summary>
    public string StorageRoot { get; set; } = "";
    /// <summary>연속 녹화 세그먼트 길이(분).</summary>
    public int SegmentMinutes { get; set; } = 30;
    /// <summary>보관 기간(일).</summary>
    public int RetentionDays { get; set; } = 14;
    /// <summary>저장 한도(GB).</summary>
    public double MaxStorageGB { get; set; }
    public bool RecordAudio { get; set; } = true;
    /// <summary>녹화 자동 시작 여부.</summary>
    public bool AutoStartRecording { get; set; } = true;
    /// <summary>
    /// Has no initializer, so it starts as the enum's zero-valued member, which also applies when
    /// the key is absent from the file.
    /// </summary>
    public SegmentContainer Container { get; set; }
    /// <summary>ffmpeg 경로.</summary>
    public string? FfmpegPath { get; set; }
    /// <summary>
    /// Starts as an empty list, so an empty or never-saved config has no cameras rather than null.
    /// </summary>
    public List<NvrCamera> Cameras { get; set; } = new();
    /// <summary>NVR ID</summary>
    public string NvrId { get; set; } = "";
    /// <summary>NVR 라벨</summary>
    public string NvrLabel { get; set; } = "";
    /// <summary>로그인 ID 종류</summary>
    public string AuthKind { get; set; } = "";
    /// <summary>로그인 ID — 저장 원본 (표시용)</summary>
    public string AuthId { get; set; } = "";
    /// <summary>Password, DPAPI 암호화 저장</summary>
    public string AuthPasswordEnc { get; set; } = "";

    /// <summary>자동 업데이트 사용.</summary>
    public bool AutoUpdate { get; set; } = true;
    /// <summary>업데이트 manifest URL.</summary>
    public string UpdateManifestUrl { get; set; } = "https://updates.example/nvr/latest.json";
}
