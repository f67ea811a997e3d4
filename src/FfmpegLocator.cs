/*
 * Resolves the ffmpeg executable. It first accepts a configured path that exists, then tries fixed
 * locations beside the app and in common install folders, and finally checks the output of the
 * `where` command. It returns null when nothing is found.
 */
namespace ParkingNvr;

public static class FfmpegLocator
{
    public static string? Find(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured!)) return configured;
        var baseDir = AppContext.BaseDirectory;
        string[] candidates =
        {
            Path.Combine(baseDir, "ffmpeg.exe"),
            Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe"),
            Path.Combine(baseDir, "ffmpeg", "bin", "ffmpeg.exe"),
            @"C:\ffmpeg\bin\ffmpeg.exe",
            @"C:\Program Files\ffmpeg\bin\ffmpeg.exe",
        };
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("where", "ffmpeg")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            var outp = p!.StandardOutput.ReadToEnd();
            // ReadToEnd has already waited for the output to close, so this only bounds the exit
            // wait; trimming removes the carriage returns left by splitting on '\n'.
            p.WaitForExit(3000);
            var first = outp.Split('\n').Select(s => s.Trim())
                .FirstOrDefault(s => s.EndsWith("ffmpeg.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(s));
            if (first != null) return first;
        }
        catch { }
        return null;
    }
}
