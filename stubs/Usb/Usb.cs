// Stands in for the USB bus of the PC: the list of devices plugged in, read by the USB library stand-ins.
using System;
using System.Collections.Generic;

namespace Stubs
{
    public static class Usb
    {
        private static readonly object _lock = new object();
        private static readonly List<UsbStandInDevice> _devices = new List<UsbStandInDevice>();

        public static event Action Changed;

        public static IReadOnlyList<UsbStandInDevice> Devices
        {
            get
            {
                lock (_lock)
                {
                    return _devices.ToArray();
                }
            }
        }

        public static void Attach(UsbStandInDevice device)
        {
            lock (_lock)
            {
                if (_devices.Contains(device))
                {
                    return;
                }

                _devices.Add(device);
                device.IsAttached = true;
            }

            Changed?.Invoke();
        }

        public static void Detach(UsbStandInDevice device)
        {
            lock (_lock)
            {
                if (!_devices.Remove(device))
                {
                    return;
                }

                device.IsAttached = false;
            }

            device.OnDetached();
            Changed?.Invoke();
        }

        internal static T Find<T>(string path) where T : UsbStandInDevice
        {
            lock (_lock)
            {
                return (T)_devices.Find(d => d is T && d.Path == path);
            }
        }
    }
}
