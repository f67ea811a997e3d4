/*
 * Disk helpers for the recorder: choosing a default storage folder, reading drive and folder
 * sizes, and formatting byte counts. Methods that touch the disk return zero or a fixed C: path on
 * errors instead of throwing.
 */
using System.IO;
using System.Linq;

namespace ParkingNvr
{
    public static class StorageInfo
    {
        public static string PickDefaultStorageRoot()
        {
            try
            {
                // Picks the ready fixed drive with the most free space. SafeFree ranks a drive
                // that cannot report its free space as 0.
                var d = DriveInfo.GetDrives()
                    .Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
                    .OrderByDescending(x => SafeFree(x))
                    .FirstOrDefault();
                string root = d != null ? d.RootDirectory.FullName : @"C:\";
                return Path.Combine(root, "ParkingNvrRecordings");
            }
            catch { return @"C:\ParkingNvrRecordings"; }
        }

        private static long SafeFree(DriveInfo d)
        {
            try { return d.AvailableFreeSpace; } catch { return 0; }
        }

        public static (long total, long used, long free) DriveUsage(string path)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root)) return (0, 0, 0);
                var d = new DriveInfo(root);
                if (!d.IsReady) return (0, 0, 0);
                long total = d.TotalSize;
                long free = d.AvailableFreeSpace;
                // Used space is total minus the space available to the current user, so quota
                // limits count as used.
                return (total, total - free, free);
            }
            catch { return (0, 0, 0); }
        }

        public static long DirSize(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return 0;
                long sum = 0;
                foreach (var f in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    // An unreadable file adds nothing instead of ending the sum.
                    try { sum += new FileInfo(f).Length; } catch { }
                }
                return sum;
            }
            catch { return 0; }
        }

        public static string Human(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until the value is under 1024 or the unit reaches TB, so 1536
            // becomes "1.5 KB". The "0.#" format drops a zero tenth, so an even two gigabytes
            // prints as "2 GB".
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return $"{v:0.#} {u[i]}";
        }
    }
}
