// Stands in for the Windows API calls (kernel32, SetupDi, hid.dll) the project makes, over the stand-in bus (Stubs.Usb).
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using Stubs;

public static class Win32Native
{
    /// <summary>
    /// Unlike the Windows call, which can fail, this always returns true, taking MemTotal from
    /// /proc/meminfo or else the GC's available memory.
    /// </summary>
    public static bool GetPhysicallyInstalledSystemMemory(out long totalMemoryInKilobytes)
    {
        const string MemInfo = "/proc/meminfo";
        string line = File.Exists(MemInfo)
            ? File.ReadLines(MemInfo).FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal))
            : null;
        if (line != null)
        {
            totalMemoryInKilobytes = long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        }
        else
        {
            totalMemoryInKilobytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024;
        }

        return true;
    }

    public static HidDeviceInfo[] GetHidDevices()
    {
        return Usb.Devices.OfType<HidStandInDevice>()
            .Select(d => new HidDeviceInfo(d.Path, d.Vid, d.Pid))
            .ToArray();
    }

    public static SafeFileHandle OpenHidDevice(string devicePath, FileAccess access)
    {
        HidStandInDevice device = Usb.Find<HidStandInDevice>(devicePath);
        if (device == null)
        {
            return new SafeFileHandle(new IntPtr(-1), true);
        }

        return device.Open(access);
    }
}
