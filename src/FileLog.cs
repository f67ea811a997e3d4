/*
 * Appends timestamped lines to nvr.log in the config directory and rotates the file to nvr.log.1
 * once it grows past 2 MB, so at most one older copy is kept. Rotation and writing share one lock,
 * and I/O errors are swallowed.
 */
namespace ParkingNvr;

/// <summary>nvr.log 파일 로그(2MB 마다 nvr.log.1로 회전 보관).</summary>
public static class FileLog
{
    private static readonly string Path = System.IO.Path.Combine(ConfigStore.Dir, "nvr.log");
    private static readonly object _lock = new();

    public static void Write(string msg)
    {
        try
        {
            lock (_lock)
            {
                Roll();
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}");
            }
        }
        catch { }
    }

    private static void Roll()
    {
        try
        {
            var fi = new FileInfo(Path);
            // The threshold is 2,097,152 bytes; rotation is checked before each append, so the
            // file can exceed it by one message.
            if (fi.Exists && fi.Length > 2 * 1024 * 1024) // 2MB
            {
                var old = Path + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(Path, old);
            }
        }
        catch { }
    }
}
