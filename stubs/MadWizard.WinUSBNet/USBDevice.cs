// Stands in for MadWizard.WinUSBNet's USBDevice: an open WinUSB device of the stand-in bus (Stubs.Usb).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Stubs;

namespace MadWizard.WinUSBNet
{
    public class USBDevice : IDisposable
    {
        private const int PollMs = 20;

        private readonly WinUsbStandInDevice _device;
        private readonly BlockingCollection<byte[]> _replies = new BlockingCollection<byte[]>();
        private bool _disposed;

        public USBDevice(USBDeviceInfo deviceInfo)
        {
            _device = Usb.Find<WinUsbStandInDevice>(deviceInfo.DevicePath);
            if (_device == null)
            {
                throw new IOException($"USB device {deviceInfo.DevicePath} is not connected");
            }

            Descriptor = new USBDeviceDescriptor(_device.Product, _device.Manufacturer);
            Interfaces = new USBInterfaceCollection(new USBInterface(new USBPipe(this, true), new USBPipe(this, false)));
        }

        public USBDeviceDescriptor Descriptor { get; }

        public USBInterfaceCollection Interfaces { get; }

        public static USBDeviceInfo[] GetDevices(Guid guid)
        {
            return Usb.Devices.OfType<WinUsbStandInDevice>()
                .Where(d => d.InterfaceGuid == guid)
                .Select(d => new USBDeviceInfo(d.Path, d.Vid, d.Pid, d.Manufacturer, d.DeviceDescription))
                .ToArray();
        }

        public void Dispose()
        {
            // This stub only marks the object as disposed and releases nothing, unlike WinUSBNet,
            // which frees the device handles it opened.
            _disposed = true;
        }

        internal void Send(byte[] buffer)
        {
            CheckConnected();
            byte[] reply = _device.Exchange((byte[])buffer.Clone());
            if (reply != null)
            {
                _replies.Add(reply);
            }
        }

        internal int Receive(byte[] buffer, int timeoutMs)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                CheckConnected();
                int wait = timeoutMs == 0 ? PollMs : (int)Math.Min(PollMs, Math.Max(0, timeoutMs - stopwatch.ElapsedMilliseconds));
                if (_replies.TryTake(out byte[] reply, wait))
                {
                    int length = Math.Min(reply.Length, buffer.Length);
                    Array.Copy(reply, buffer, length);
                    return length;
                }

                if (timeoutMs != 0 && stopwatch.ElapsedMilliseconds >= timeoutMs)
                {
                    throw new TimeoutException($"USB pipe read timed out after {timeoutMs} ms");
                }
            }
        }

        private void CheckConnected()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_device.IsAttached)
            {
                throw new IOException($"USB device {_device.Path} is no longer connected");
            }
        }
    }
}
