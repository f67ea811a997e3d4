/*
 * Indexes recorded video files under a storage root, where each camera has its own subfolder and
 * each file is named by its start time. CameraFolders lists subfolders holding at least one video
 * file directly inside them. DatesFor and ForCameraDate both consume the lazy AllFor scan of one
 * folder, which skips non-video files and names that ParseStart rejects. Each public call rescans
 * the disk, so results follow files added or removed between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ParkingNvr
{
    public static class RecordingIndex
    {
        /// <summary>
        /// Extensions are compared after lowercasing, so ".MP4" also matches.
        /// </summary>
        private static readonly string[] Exts = { ".mp4", ".mkv", ".ts" };

        public static List<string> CameraFolders(string storageRoot)
        {
            var list = new List<string>();
            // Any I/O error ends the scan and keeps whatever folders were found so far.
            try
            {
                if (!Directory.Exists(storageRoot)) return list;
                foreach (var dir in Directory.EnumerateDirectories(storageRoot))
                {
                    var name = Path.GetFileName(dir);
                    if (Directory.EnumerateFiles(dir).Any(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant())))
                        list.Add(name);
                }
            }
            catch { }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        public static List<DateTime> DatesFor(string storageRoot, string cameraFolder)
        {
            var set = new SortedSet<DateTime>();
            foreach (var rec in AllFor(storageRoot, cameraFolder)) set.Add(rec.Start.Date);
            // The SortedSet holds distinct dates in ascending order, so reversing it puts the
            // newest day first.
            return set.Reverse().ToList();
        }

        public static List<Recording> ForCameraDate(string storageRoot, string cameraFolder, DateTime date)
        {
            return AllFor(storageRoot, cameraFolder)
                .Where(r => r.Start.Date == date.Date)
                .OrderBy(r => r.Start)
                .ToList();
        }

        private static IEnumerable<Recording> AllFor(string storageRoot, string cameraFolder)
        {
            string dir = Path.Combine(storageRoot, cameraFolder);
            if (!Directory.Exists(dir)) yield break;
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                if (!Exts.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                var start = ParseStart(Path.GetFileNameWithoutExtension(file));
                if (start == null) continue;
                long len = 0;
                // A file whose length cannot be read is still listed, with a length of 0.
                try { len = new FileInfo(file).Length; } catch { }
                yield return new Recording(file, start.Value, len);
            }
        }

        public static DateTime? ParseStart(string nameNoExt)
        {
            // The whole name must match the pattern exactly, so any extra suffix gives null.
            if (DateTime.TryParseExact(nameNoExt, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt)) return dt;
            return null;
        }
    }
}
