/*
 * Stand-in for the DirectShowLib package (not served by the registry). It holds only what
 * CameraCapture calls: DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice), Name and Dispose. On
 * Linux it lists this machine's video input devices from /sys/class/video4linux, in index order;
 * elsewhere, or with no such device, the list is empty.
 */
using System;
using System.IO;
using System.Linq;

namespace DirectShowLib;

public static class FilterCategory
{
    /// <summary>The video input device category (CLSID_VideoInputDeviceCategory).</summary>
    public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
}

public sealed class DsDevice : IDisposable
{
    private DsDevice(string name) { Name = name; }

    public string Name { get; }

    /// <summary>Holds no native moniker here, so there is nothing to release.</summary>
    public void Dispose() { }

    public static DsDevice[] GetDevicesOfCat(Guid category)
    {
        const string root = "/sys/class/video4linux";
        if (category != FilterCategory.VideoInputDevice || !OperatingSystem.IsLinux() || !Directory.Exists(root))
            return Array.Empty<DsDevice>();
        // video0, video1, … sorted by their number, so the position matches the capture index.
        return Directory.GetDirectories(root, "video*")
            .Select(d => (Dir: d, No: int.TryParse(Path.GetFileName(d)[5..], out var n) ? n : int.MaxValue))
            .OrderBy(x => x.No)
            .Select(x => new DsDevice(ReadName(x.Dir)))
            .ToArray();
    }

    private static string ReadName(string dir)
    {
        try { return File.ReadAllText(Path.Combine(dir, "name")).Trim(); }
        catch { return Path.GetFileName(dir); }
    }
}
