/*
 * Immutable record of one recorded file: its path, start time and size.
 */
using System.IO;

namespace ParkingNvr;

public sealed record Recording(string Path, DateTime Start, long Size)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}
