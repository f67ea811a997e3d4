/*
 * Finds the edge app's config.json under either the machine-wide or the per-user application-data
 * folder, then pulls out the cameras that have an RTSP address as EdgeCamera records, reading only
 * and never writing back. FindEdgeConfig supplies the path that ReadCameras parses with
 * JsonDocument. The private helpers look up each property first by its given name and then by a
 * lower-camel-case variant, and return null when the value has the wrong JSON kind. A read or
 * parse failure returns an empty list, or a partial one if it happens midway, rather than
 * throwing.
 */
using System.Text.Json;

namespace ParkingNvr;

/// <summary>엣지앱 설정의 카메라 한 대(이름, RTSP 주소, RTSP 사용 여부).</summary>
public sealed record EdgeCamera(string Name, string RtspUrl, bool RtspEnabled);

/// <summary>엣지앱(ParkingCapture)의 config.json에서 RTSP 카메라를 읽어온다(읽기 전용).</summary>
public static class EdgeImport
{
    /// <summary>ParkingCapture가 실제로 쓰는 config.json 경로. 없으면 null.</summary>
    public static string? FindEdgeConfig()
    {
        var cands = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ParkingCapture", "config.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParkingCapture", "config.json"),
        };
        // The machine-wide folder is checked before the per-user one, so when both files exist the
        // common copy is used.
        return cands.FirstOrDefault(File.Exists);
    }

    /// <summary>RTSP 주소가 있는 카메라만 추출한다. 읽기 실패 시 빈 목록.</summary>
    public static List<EdgeCamera> ReadCameras(string configPath)
    {
        var list = new List<EdgeCamera>();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            if (!TryProp(doc.RootElement, "Cameras", out var cams) || cams.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var c in cams.EnumerateArray())
            {
                var u = Str(c, "RtspUrl")?.Trim();
                if (string.IsNullOrWhiteSpace(u)) continue;
                var n = Str(c, "Name");
                // A missing or blank name becomes a fixed default label, and a missing or
                // non-boolean RtspEnabled counts as false, so every entry with a URL is kept.
                if (string.IsNullOrWhiteSpace(n)) n = "카메라";
                var enabled = Bool(c, "RtspEnabled") ?? false;
                list.Add(new EdgeCamera(n!, u!, enabled));
            }
        }
        catch { }
        return list;
    }

    private static bool TryProp(JsonElement el, string name, out JsonElement val)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            if (el.TryGetProperty(name, out val)) return true;
            // For example, "RtspUrl" is retried as "rtspUrl", so keys in either casing match; the
            // name must be non-empty because name[0] is read.
            var alt = char.ToLowerInvariant(name[0]) + name[1..];
            if (el.TryGetProperty(alt, out val)) return true;
        }
        val = default;
        return false;
    }

    private static string? Str(JsonElement el, string name)
        => TryProp(el, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? Bool(JsonElement el, string name)
        => TryProp(el, name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
           ? v.GetBoolean() : null;
}
