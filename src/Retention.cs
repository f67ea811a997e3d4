/*
 * Deletes old recordings under the storage root in two passes, then prunes empty folders. Files
 * from all subfolders are ordered oldest-first by last write time. The age pass removes files
 * older than RetentionDays. The size pass then deletes from the oldest end until the remaining
 * total is at or under MaxStorageGB. A file that fails to delete is logged and keeps counting
 * toward the total, so the size pass moves on to the next one.
 */
using System;
using System.IO;
using System.Linq;

namespace ParkingNvr
{
    public static class Retention
    {
        public static void Sweep(NvrConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(cfg.StorageRoot) || !Directory.Exists(cfg.StorageRoot)) return;

            var files = new DirectoryInfo(cfg.StorageRoot)
                .EnumerateFiles("*.*", SearchOption.AllDirectories)
                .Where(f => IsRecording(f.Name))
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToList();

            // A zero or negative value turns the age limit off, and MaxStorageGB below follows the
            // same rule.
            if (cfg.RetentionDays > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-cfg.RetentionDays);
                // Walking backwards keeps the indices valid while RemoveAt shrinks the list.
                for (int i = files.Count - 1; i >= 0; i--)
                    if (files[i].LastWriteTimeUtc < cutoff && TryDelete(files[i]))
                        files.RemoveAt(i);
                files = files.OrderBy(f => f.LastWriteTimeUtc).ToList();
            }

            if (cfg.MaxStorageGB > 0)
            {
                // Gigabytes are 1024³ bytes, so a setting of 1.5 becomes 1,610,612,736 bytes.
                long cap = (long)(cfg.MaxStorageGB * 1024.0 * 1024.0 * 1024.0);
                long total = files.Sum(SafeLen);
                foreach (var f in files)
                {
                    if (total <= cap) break;
                    long len = SafeLen(f);
                    if (TryDelete(f)) total -= len;
                }
            }

            RemoveEmptyDirs(cfg.StorageRoot);
        }

        private static bool IsRecording(string name) =>
            name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".ts", StringComparison.OrdinalIgnoreCase);

        private static long SafeLen(FileInfo f)
        {
            try { return f.Length; } catch { return 0; }
        }

        private static bool TryDelete(FileInfo f)
        {
            try { f.Delete(); return true; }
            catch (Exception ex) { FileLog.Write("삭제 실패 " + f.Name + ": " + ex.Message); return false; }
        }

        private static void RemoveEmptyDirs(string root)
        {
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                             .OrderByDescending(p => p.Length))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                            Directory.Delete(dir);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
