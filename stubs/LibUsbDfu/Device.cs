// Stands in for LibUsbDfu's Device: a DFU download into a DFU stand-in on the stand-in bus (Stubs.Usb).
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DeviceProgramming.Memory;
using LibUsbDotNet.Main;
using Stubs;

namespace LibUsbDfu
{
    public class Device : IDisposable
    {
        private const int BlocksPerSegment = 4;

        private DfuStandInDevice _device;

        private Device(DfuStandInDevice device)
        {
            _device = device;
        }

        public event EventHandler<ProgressChangedEventArgs> DownloadProgressChanged;

        public static Device OpenFirst(UsbRegDeviceList deviceList, int vid, int pid)
        {
            UsbRegistry registry = deviceList.FirstOrDefault(r => r.Vid == vid && r.Pid == pid);
            if (registry == null)
            {
                throw new ArgumentException($"No DFU device {vid:X4}:{pid:X4} in the list");
            }

            return new Device(registry.Device);
        }

        public void DownloadFirmware(RawMemory memory)
        {
            long total = memory.Segments.Sum(s => (long)s.Data.Length);
            long done = 0;
            ReportProgress(0);
            foreach (Segment segment in memory.Segments)
            {
                int blockSize = Math.Max(1, (segment.Data.Length + BlocksPerSegment - 1) / BlocksPerSegment);
                for (int offset = 0; offset < segment.Data.Length; offset += blockSize)
                {
                    byte[] block = segment.Data.AsSpan(offset, Math.Min(blockSize, segment.Data.Length - offset)).ToArray();
                    GetAttachedDevice().StoreSegment(segment.StartAddress + (ulong)offset, block);
                    done += block.Length;
                    ReportProgress((int)(done * 100 / total));
                }
            }
        }

        public void Manifest()
        {
            GetAttachedDevice().Manifest();
        }

        public void Close()
        {
            _device = null;
        }

        public void Dispose()
        {
            Close();
        }

        private DfuStandInDevice GetAttachedDevice()
        {
            ObjectDisposedException.ThrowIf(_device == null, this);
            if (!_device.IsAttached)
            {
                throw new IOException($"DFU device {_device.Path} is no longer connected");
            }

            return _device;
        }

        private void ReportProgress(int percentage)
        {
            DownloadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percentage, null));
        }
    }
}
