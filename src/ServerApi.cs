/*
 * Talks to the parking server over HTTP. DTOs map its snake_case JSON, and NvrServerClient sends
 * form or JSON requests with a bearer token through one shared HttpClient. Check turns a 401 into
 * UnauthorizedException and other failures into an Exception carrying the server's detail text.
 * ServerSession sits on top, keeping the token in memory and keeping the account, with its
 * password protected by Secrets, in the saved config. Each session call obtains a token lazily
 * and, on a 401, logs in again and retries once.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ParkingNvr;

/// <summary>서버가 내려주는 카메라 한 대.</summary>
public sealed class ServerCameraDto
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("lot_name")] public string LotName { get; set; } = "";
    [JsonPropertyName("zone_name")] public string ZoneName { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("rtsp_url")] public string RtspUrl { get; set; } = "";
    [JsonPropertyName("rtsp_enabled")] public bool RtspEnabled { get; set; }
    /// <summary>현재 이 카메라를 맡은 NVR 라벨(미사용이면 null).</summary>
    [JsonPropertyName("nvr_label")] public string? NvrLabel { get; set; }
    [JsonPropertyName("claimed_by_me")] public bool ClaimedByMe { get; set; }
    [JsonPropertyName("claimed_by_other")] public bool ClaimedByOther { get; set; }

    /// <summary>
    /// Trimming spaces and dots drops separators left by empty parts: LotName "", ZoneName "B",
    /// Name "C" gives " · B · C", trimmed to "B · C"; all empty gives "".
    /// </summary>
    public string Display => $"{LotName} · {ZoneName} · {Name}".Trim(' ', '·');
}

public sealed class ClaimConflictDto
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("nvr_label")] public string? NvrLabel { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

public sealed class ClaimResultDto
{
    [JsonPropertyName("claimed")] public List<long> Claimed { get; set; } = new();
    [JsonPropertyName("conflicts")] public List<ClaimConflictDto> Conflicts { get; set; } = new();
    [JsonPropertyName("skipped")] public List<long> Skipped { get; set; } = new();
}

public sealed class UnauthorizedException : Exception { }

/// <summary>파킹 서버와 주고받는 요청.</summary>
public sealed class NvrServerClient
{
    /// <summary>
    /// Shared by all instances; each request times out after 30 seconds.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public async Task<string> LoginAsync(string baseUrl, string kind, string id, string pw)
    {
        // Any kind other than "admin" uses the user login path.
        var path = kind == "admin" ? "/api/admin/login" : "/api/user/login";
        var form = new FormUrlEncodedContent(new[] {
            new KeyValuePair<string, string>("username", id),
            new KeyValuePair<string, string>("password", pw) });
        using var resp = await _http.PostAsync(baseUrl.TrimEnd('/') + path, form);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // Server detail text is preferred. A failed login throws a plain Exception, even on
            // 401, so Retry does not loop on bad credentials.
            var msg = Detail(body) ?? (resp.StatusCode == HttpStatusCode.Unauthorized
                ? "아이디 또는 비밀번호가 올바르지 않습니다."
                : $"로그인 실패 (오류 {(int)resp.StatusCode})");
            throw new Exception(msg);
        }
        // A missing access_token property throws; a JSON null becomes the message below.
        return JsonDocument.Parse(body).RootElement.GetProperty("access_token").GetString()
            ?? throw new Exception("토큰 응답이 없습니다.");
    }

    public async Task<List<ServerCameraDto>> GetCamerasAsync(string baseUrl, string token, string nvrId)
    {
        using var r = new HttpRequestMessage(HttpMethod.Get,
            baseUrl.TrimEnd('/') + "/api/nvr/cameras?nvr_id=" + Uri.EscapeDataString(nvrId));
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(r);
        var body = await Check(resp, "카메라 목록 불러오기");
        // A JSON null body yields an empty list.
        return JsonSerializer.Deserialize<List<ServerCameraDto>>(body, JsonOpts) ?? new();
    }

    public async Task<ClaimResultDto> ClaimAsync(string baseUrl, string token, string nvrId, string label, IEnumerable<long> ids)
    {
        var body = await PostJson(baseUrl, "/api/nvr/claim", token,
            new { nvr_id = nvrId, nvr_label = label, camera_ids = ids.ToArray() }, "카메라 등록");
        return JsonSerializer.Deserialize<ClaimResultDto>(body, JsonOpts) ?? new();
    }

    public Task ReleaseAsync(string baseUrl, string token, string nvrId, IEnumerable<long> ids) =>
        PostJson(baseUrl, "/api/nvr/release", token,
            new { nvr_id = nvrId, camera_ids = ids.ToArray() }, "카메라 해제");

    public Task HeartbeatAsync(string baseUrl, string token, string nvrId, IEnumerable<long> ids) =>
        PostJson(baseUrl, "/api/nvr/heartbeat", token,
            new { nvr_id = nvrId, camera_ids = ids.ToArray() }, "녹화 상태 보고");

    private async Task<string> PostJson(string baseUrl, string path, string token, object payload, string action)
    {
        using var r = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(r);
        return await Check(resp, action);
    }

    private static async Task<string> Check(HttpResponseMessage resp, string action)
    {
        // The body is read before any status check so Detail can quote it; 401 is separated out
        // for Retry.
        var body = await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedException();
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"{action} 실패 ({(int)resp.StatusCode})" + (Detail(body) is { } d ? ": " + d : ""));
        return body;
    }

    private static string? Detail(string body)
    {
        // Any parse failure, missing key or non-string detail gives null.
        try { return JsonDocument.Parse(body).RootElement.GetProperty("detail").GetString(); }
        catch { return null; }
    }
}

/// <summary>
/// 서버 인증·토큰을 관리한다. 토큰 만료를 미리 알 수 없어 보내보고 401이면
/// 저장된 계정으로 다시 로그인해 한 번만 재시도한다.
/// </summary>
public sealed class ServerSession
{
    private readonly NvrConfig _cfg;
    private readonly NvrServerClient _client = new();
    private string? _token;

    public ServerSession(NvrConfig cfg) => _cfg = cfg;

    /// <summary>
    /// Only checks the stored kind and id, not whether a token is cached.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(_cfg.AuthKind) && !string.IsNullOrEmpty(_cfg.AuthId);
    public string Who => IsLoggedIn ? $"{_cfg.AuthId} ({(_cfg.AuthKind == "admin" ? "매니저" : "소유자")})" : "미로그인";

    public async Task LoginAsync(string kind, string id, string pw)
    {
        // The config fields change only after the server accepts the credentials, so a failed
        // login leaves the stored ones untouched.
        _token = await _client.LoginAsync(_cfg.ServerBaseUrl, kind, id, pw);
        _cfg.AuthKind = kind; _cfg.AuthId = id;
        _cfg.AuthPasswordEnc = Secrets.Protect(pw);
        ConfigStore.Save(_cfg);
    }

    /// <summary>저장된 자격을 지운다(로그아웃). 이미 등록한 카메라는 해제되지 않는다.</summary>
    public void Logout()
    {
        _token = null;
        _cfg.AuthKind = "";
        _cfg.AuthId = "";
        _cfg.AuthPasswordEnc = "";
        ConfigStore.Save(_cfg);
    }

    private async Task<string> TokenAsync()
    {
        // The token is cached in memory only; a new session starts with none and logs in on first
        // use.
        if (_token != null) return _token;
        if (!IsLoggedIn) throw new Exception("로그인이 필요합니다.");
        var pw = Secrets.Unprotect(_cfg.AuthPasswordEnc);
        if (string.IsNullOrEmpty(pw)) throw new Exception("저장된 자격을 복호화할 수 없습니다(다른 계정/서비스).");
        _token = await _client.LoginAsync(_cfg.ServerBaseUrl, _cfg.AuthKind, _cfg.AuthId, pw);
        return _token;
    }

    /// <summary>401이면 재로그인 후 한 번만 재시도한다.</summary>
    private async Task<T> Retry<T>(Func<string, Task<T>> op)
    {
        try
        {
            return await op(await TokenAsync());
        }
        catch (UnauthorizedException)
        {
            // Clearing the token forces a fresh login, and a second 401 propagates. The ids are
            // enumerated again on the retry.
            _token = null;
            return await op(await TokenAsync());
        }
    }

    public Task<List<ServerCameraDto>> GetCamerasAsync() =>
        Retry(t => _client.GetCamerasAsync(_cfg.ServerBaseUrl, t, _cfg.NvrId));

    public Task<ClaimResultDto> ClaimAsync(IEnumerable<long> ids) =>
        Retry(t => _client.ClaimAsync(_cfg.ServerBaseUrl, t, _cfg.NvrId, _cfg.NvrLabel, ids));

    public Task ReleaseAsync(IEnumerable<long> ids) =>
        Retry<object?>(async t => { await _client.ReleaseAsync(_cfg.ServerBaseUrl, t, _cfg.NvrId, ids); return null; });

    public Task HeartbeatAsync(IEnumerable<long> ids) =>
        Retry<object?>(async t => { await _client.HeartbeatAsync(_cfg.ServerBaseUrl, t, _cfg.NvrId, ids); return null; });
}
