/*
 * Process-wide registry of devices in three concurrent dictionaries keyed by device hash id:
 * initializing, connected and bootloader. A device moves from initializing to connected at most
 * once, under ListsLock. Removal takes a device from either list, marks it disconnected and
 * announces the change. Announcements go into a queue drained by coroutines started through
 * CoroutineHandler, so handlers run there rather than on the calling thread. The bootloader
 * templates are built with null handles and only answer lookups by firmware identifiers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MadWizard.WinUSBNet;
using QuavaVex.Services;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;

namespace QuavaVex.SimSportsDevices.Manager
{
    public static class GlobalDeviceManager
    {
        /// <summary>
        /// Filled from any thread and drained in FIFO order.
        /// </summary>
        private static readonly ConcurrentQueue<DeviceChangedEventArgs> PendingEvents = new ConcurrentQueue<DeviceChangedEventArgs>();

        // Used only for their firmware identifiers, bootloader ids and start addresses.
        private static readonly SimSportsBootloaderDevice[] BootloaderTemplates =
        {
            new SimSportsBootloaderPedal((USBDeviceInfo)null, null),
            new SimSportsBootloaderPedalH503((USBDeviceInfo)null, null),
            new SimSportsBootloaderSteeringWheel((USBDeviceInfo)null, null),
            new SimSportsBootloaderSteeringWheelH503((USBDeviceInfo)null, null),
            new SimSportsBootloaderSteeringWheelWithDisplay(null, null),
            new SimSportsBootloaderWheelBase(null, null)
        };

        // Held around every move into the device lists and the quit's take-and-clear of them.
        public static readonly object ListsLock = new object();

        /// <summary>
        /// Keyed by GetDeviceHashId, like the other two dictionaries.
        /// </summary>
        public static ConcurrentDictionary<int, SimSportsDevice> ConnectedSimSportsDevices { get; } = new ConcurrentDictionary<int, SimSportsDevice>();

        public static ConcurrentDictionary<int, SimSportsDevice> InitializingSimSportsDevices { get; } = new ConcurrentDictionary<int, SimSportsDevice>();

        public static ConcurrentDictionary<int, SimSportsBootloaderDevice> BootloaderDevices { get; } = new ConcurrentDictionary<int, SimSportsBootloaderDevice>();

        public static event EventHandler<DeviceChangedEventArgs> MediatorDeviceChangedEvent;

        public static void MoveFromInitializingToConnected(SimSportsDevice device)
        {
            var hashId = device.GetDeviceHashId();
            lock (ListsLock)
            {
                // A device no longer listed (discarded, or taken by the quit) is not listed again.
                if (!InitializingSimSportsDevices.TryRemove(hashId, out _))
                {
                    return;
                }
                // The indexer overwrites any connected entry with the same hash.
                ConnectedSimSportsDevices[hashId] = device;
            }
            // Raised after the lock is released.
            RaiseOnMainThread(new DeviceChangedEventArgs(device.GetDeviceIdentifier(), DeviceChangedEventType.Added));
        }

        public static bool TryRemoveDevice(int hashId, out SimSportsDevice device)
        {
            ConnectedSimSportsDevices.TryRemove(hashId, out var connectedDevice);
            InitializingSimSportsDevices.TryRemove(hashId, out var initializingDevice);
            // If both lists held an entry, the connected one wins. If neither did, device is null
            // and false is returned.
            device = connectedDevice ?? initializingDevice;
            if (device == null)
            {
                return false;
            }

            // Its handlers must not find it connected while its dispose has yet to run.
            device.connected = false;
            RaiseOnMainThread(new DeviceChangedEventArgs(device.GetDeviceIdentifier(), DeviceChangedEventType.Removed));
            return true;
        }

        public static IEnumerable<T> GetAllDevicesOfType<T>() where T : SimSportsDevice
        {
            // Only connected devices are returned; initializing ones are not.
            return ConnectedSimSportsDevices.Values.OfType<T>();
        }

        public static void AddBootloaderDevice(SimSportsBootloaderDevice device)
        {
            // Replacing a different older device disposes it; re-adding the same instance does
            // not.
            BootloaderDevices.AddOrUpdate(device.GetDeviceHashId(), device, (_, olderDevice) =>
            {
                if (olderDevice != device)
                {
                    olderDevice.Dispose();
                }

                return device;
            });
        }

        public static BootloaderDeviceInfo GetBootloaderDeviceInfo(List<Enum> firmwareIdentifiers)
        {
            // Matches the identifier lists element by element in order. When several templates
            // match, the first in array order wins.
            var template = BootloaderTemplates.FirstOrDefault(x => x.GetFirmwareIdentifiers().SequenceEqual(firmwareIdentifiers));
            if (template == null)
            {
                return null;
            }

            return new BootloaderDeviceInfo(template.GetBootloaderIds(), template.GetAddressFirmwareStart(), template.GetFirmwareIdentifiers());
        }

        private static void RaiseOnMainThread(DeviceChangedEventArgs args)
        {
            PendingEvents.Enqueue(args);
            // Every raise starts a coroutine. The first to run drains everything queued so far, so
            // later coroutines may find the queue empty.
            CoroutineHandler.StartCoroutineExternal(RaisePendingEvents());
        }

        private static IEnumerator RaisePendingEvents()
        {
            while (PendingEvents.TryDequeue(out var args))
            {
                try
                {
                    // An exception is logged and the remaining events are still delivered. A
                    // throwing subscriber still stops later subscribers for that event.
                    MediatorDeviceChangedEvent?.Invoke(null, args);
                }
                catch (Exception e)
                {
                    ErrorInformer.AddException(e);
                }
            }

            // yield break makes this an iterator, so all delivery happens on the first step.
            yield break;
        }
    }
}
