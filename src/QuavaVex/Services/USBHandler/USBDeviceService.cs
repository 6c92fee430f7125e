/*
 * Scans for devices on a background task and keeps the global device lists in step with what is
 * plugged in. CheckForUsbDevices starts at most one scanning task and turns calls made during a
 * scan into one further pass. Each pass adds new HID pedals and wheelbases, WinUSB displays and
 * bootloader devices, and removes those whose paths vanished. It then asks every wheelbase for its
 * CAN nodes and syncs the CAN steering wheels and the CAN bootloader built on them. New devices
 * are listed as initializing before Initialize runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Assets.Race_Hub_Scripts.SimSportsDevices;
using MadWizard.WinUSBNet;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;
using QuavaVex.SimSportsDevices.Devices.Display;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using QuavaVex.SimSportsDevices.Manager;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;

namespace QuavaVex.Services.USBHandler
{
    public static class USBDeviceService
    {
        /// <summary>
        /// Interface GUID by which bootloader devices are enumerated through WinUSB.
        /// </summary>
        public static readonly Guid BootloaderInterfaceGuid = new Guid("5f1c2a8e-7b3d-4e61-9a0c-2d8f4b6e1c37");

        /// <summary>
        /// A wheelbase reports its CAN nodes by PID. This one marks a steering wheel running its
        /// application, and the next one marks a steering wheel in its bootloader.
        /// </summary>
        private const int SteeringWheelCanPid = 0xF200;
        private const int SteeringWheelCanBootloaderPid = 0xB200;

        /// <summary>
        /// Checked in order: the first class whose ids contain the device's VID and PID builds it,
        /// so a pair listed by two classes goes to the earlier one. The ids are read through a
        /// function on each pass.
        /// </summary>
        private static readonly (Func<PidVidHolder[]> GetIds, Func<USBDeviceInfo, PidVidHolder, SimSportsBootloaderDevice> Create)[] BootloaderClasses =
        {
            (() => SimSportsBootloaderPedal.BootloaderIds, (info, holder) => new SimSportsBootloaderPedal(info, holder)),
            (() => SimSportsBootloaderPedalH503.BootloaderIds, (info, holder) => new SimSportsBootloaderPedalH503(info, holder)),
            (() => SimSportsBootloaderSteeringWheel.BootloaderIds, (info, holder) => new SimSportsBootloaderSteeringWheel(info, holder)),
            (() => SimSportsBootloaderSteeringWheelH503.BootloaderIds, (info, holder) => new SimSportsBootloaderSteeringWheelH503(info, holder)),
            (() => SimSportsBootloaderSteeringWheelWithDisplay.BootloaderIds, (info, holder) => new SimSportsBootloaderSteeringWheelWithDisplay(info, holder)),
            (() => SimSportsBootloaderWheelBase.BootloaderIds, (info, holder) => new SimSportsBootloaderWheelBase(info, holder))
        };

        /// <summary>
        /// Display paths claimed by this service. TryAdd is the claim, so two passes cannot both
        /// build a display for one path. An entry is released when creation fails or the device is
        /// removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> WinUsbDevicePaths = new ConcurrentDictionary<string, byte>();
        private static readonly object ScanLock = new object();
        private static readonly object CanLock = new object();
        /// <summary>
        /// Set when a scan is requested while one is running; read and cleared under ScanLock.
        /// </summary>
        private static bool _scanRequested;
        /// <summary>
        /// Volatile, so IsCheckingForUsbDevices reads the current value without taking the lock.
        /// </summary>
        private static volatile bool _isCheckingForUsbDevices;

        public static bool IsCheckingForUsbDevices => _isCheckingForUsbDevices;

        public static List<SimSportsWheelbase> CanCapableWheelbases => GlobalDeviceManager.GetAllDevicesOfType<SimSportsWheelbase>().ToList();

        public static void CheckForUsbDevices()
        {
            // Device workers stop at once while the scene is not playing (DeviceUsbCommunicator).
            if (!DebugManager.IsPlaying)
            {
                ErrorInformer.AddMessage("USB scan skipped: the scene is not playing");
                return;
            }

            // Only one scanning task exists. A call during a scan just marks a repeat, so three
            // calls during one pass still give a single extra pass.
            lock (ScanLock)
            {
                if (_isCheckingForUsbDevices)
                {
                    _scanRequested = true;
                    return;
                }

                _isCheckingForUsbDevices = true;
            }

            Task.Run(RunScans);
        }

        private static void RunScans()
        {
            var scanAgain = true;
            while (scanAgain)
            {
                try
                {
                    Scan();
                }
                catch (Exception e)
                {
                    ErrorInformer.AddException(e);
                }
                finally
                {
                    lock (ScanLock)
                    {
                        // The running flag stays true when another pass follows, so no second task
                        // starts between passes. The finally block also runs after a pass that
                        // threw.
                        scanAgain = _scanRequested;
                        _scanRequested = false;
                        _isCheckingForUsbDevices = scanAgain;
                    }
                }
            }
        }

        private static void Scan()
        {
            var hidDevices = Win32Native.GetHidDevices();
            foreach (var hidDevice in hidDevices)
            {
                // Devices already connected or initializing under this path's hash are skipped.
                var hashId = hidDevice.DevicePath.GetHashCode();
                if (IsListed(hashId))
                {
                    continue;
                }

                TryAddDevice(() =>
                {
                    var path = hidDevice.DevicePath;
                    var isPedal = IsMatch(SimSportsPedal.PidVidHolders, hidDevice.VendorId, hidDevice.ProductId);
                    // Pedal ids are tried first, and a VID/PID found in neither list is ignored.
                    if (!isPedal && !IsMatch(SimSportsWheelbase.PidVidHolders, hidDevice.VendorId, hidDevice.ProductId))
                    {
                        return null;
                    }

                    // Unplugged since the enumeration: a device built on invalid handles would leave its worker thread running.
                    var writeHandle = Win32Native.OpenHidDevice(path, FileAccess.Write);
                    var readHandle = Win32Native.OpenHidDevice(path, FileAccess.Read);
                    // Both handles are disposed when either is invalid, since the other one may
                    // have opened.
                    if (writeHandle.IsInvalid || readHandle.IsInvalid)
                    {
                        writeHandle.Dispose();
                        readHandle.Dispose();
                        return null;
                    }

                    return isPedal ? new SimSportsPedal(path, writeHandle, readHandle) : new SimSportsWheelbase(path, writeHandle, readHandle);
                });
            }

            // Holds every display path present, matched or not, for the removal step.
            var winUsbPaths = new HashSet<string>();
            var displayHolders = SimSportsDisplayInWheel.PidVidHolders;
            // Each interface GUID is enumerated once, even when several holders share it.
            foreach (var guid in displayHolders.Select(x => x.DeviceInterfaceGuid).Distinct())
            {
                foreach (var info in USBDevice.GetDevices(guid))
                {
                    winUsbPaths.Add(info.DevicePath);
                    var holder = displayHolders.FirstOrDefault(x => x.DeviceInterfaceGuid == guid && x.Vid == info.VID && x.Pid == info.PID);
                    // A display needs a holder with the same GUID, VID and PID, and a path that is
                    // already claimed is skipped.
                    if (holder == null || !WinUsbDevicePaths.TryAdd(info.DevicePath, 0))
                    {
                        continue;
                    }

                    if (!TryAddDevice(() => new SimSportsDisplayInWheel(new USBDevice(info), holder, info.DevicePath)))
                    {
                        // Releasing the claim lets a later pass try this path again.
                        WinUsbDevicePaths.TryRemove(info.DevicePath, out _);
                    }
                }
            }

            var bootloaderInfos = USBDevice.GetDevices(BootloaderInterfaceGuid);
            foreach (var info in bootloaderInfos)
            {
                // Bootloader devices are keyed by path hash, and those already known are skipped.
                if (GlobalDeviceManager.BootloaderDevices.ContainsKey(info.DevicePath.GetHashCode()))
                {
                    continue;
                }

                foreach (var bootloaderClass in BootloaderClasses)
                {
                    var holder = bootloaderClass.GetIds().FirstOrDefault(x => x.Vid == info.VID && x.Pid == info.PID);
                    if (holder != null)
                    {
                        bootloaderClass.Create(info, holder).Initialize();
                        break;
                    }
                }
            }

            // Only the paths and hashes seen in this pass count as present.
            RemoveGoneDevices(new HashSet<string>(hidDevices.Select(x => x.DevicePath)), winUsbPaths, new HashSet<int>(bootloaderInfos.Select(x => x.DevicePath.GetHashCode())));

            // Node lists are refreshed from every wheelbase before the CAN sync reads them.
            foreach (var wheelbase in CanCapableWheelbases)
            {
                wheelbase.CommunicationService.GetConnectedCanDevicesSynchronously();
            }

            DetectConnectedCanDevices();
        }

        private static bool IsListed(int hashId)
        {
            return GlobalDeviceManager.ConnectedSimSportsDevices.ContainsKey(hashId) || GlobalDeviceManager.InitializingSimSportsDevices.ContainsKey(hashId);
        }

        private static bool IsMatch(IEnumerable<PidVidHolder> holders, int vid, int pid)
        {
            return holders.Any(x => x.Vid == vid && x.Pid == pid);
        }

        /// <summary>
        /// Returns false when creation throws, after logging the exception, or when it yields null.
        /// The device is listed as initializing before Initialize runs, so IsListed and
        /// RemoveGoneDevices see it during initialization.
        /// </summary>
        private static bool TryAddDevice(Func<SimSportsDevice> create)
        {
            SimSportsDevice device;
            try
            {
                device = create();
            }
            catch (Exception e)
            {
                ErrorInformer.AddException(e);
                return false;
            }

            if (device == null)
            {
                return false;
            }

            GlobalDeviceManager.InitializingSimSportsDevices[device.GetDeviceHashId()] = device;
            device.Initialize();
            return true;
        }

        private static void RemoveGoneDevices(HashSet<string> hidPaths, HashSet<string> winUsbPaths, HashSet<int> bootloaderHashIds)
        {
            // Distinct keeps a device found in both dictionaries from being handled twice.
            var devices = GlobalDeviceManager.ConnectedSimSportsDevices.Values.Concat(GlobalDeviceManager.InitializingSimSportsDevices.Values).Distinct().ToList();
            foreach (var device in devices)
            {
                var path = device.GetDeviceUSBPath();
                // A device stays when its path is still present for its connection type. HiCan
                // devices always stay in this pass.
                if ((device.UsbConnectionType == SimDeviceUsbConnectionType.Win32 && hidPaths.Contains(path)) ||
                    (device.UsbConnectionType == SimDeviceUsbConnectionType.WinUsb && winUsbPaths.Contains(path)) ||
                    device.UsbConnectionType == SimDeviceUsbConnectionType.HiCan)
                {
                    continue;
                }

                // Gone from the bus: a device plugged back at its path is found, even while this one's dispose still runs.
                device.DiscardDeviceInstance();
                RemoveExistingWinUsbDevice(device);
            }

            // Only non-CAN bootloaders missing from this pass are removed. TryRemove ensures a
            // single caller disposes each one.
            foreach (var entry in GlobalDeviceManager.BootloaderDevices)
            {
                if (!entry.Value.isCanDevice && !bootloaderHashIds.Contains(entry.Key) &&
                    GlobalDeviceManager.BootloaderDevices.TryRemove(entry.Key, out var bootloaderDevice))
                {
                    bootloaderDevice.Dispose();
                }
            }
        }

        public static void DropCanBootloaderDevice(SimSportsWheelbase wheelbase)
        {
            // The wheelbase's reference is cleared first, even when it is already null. The device
            // then leaves the global list and is disposed.
            var bootloaderDevice = wheelbase.ConnectedCanBootloaderDevice;
            wheelbase.ConnectedCanBootloaderDevice = null;
            if (bootloaderDevice == null)
            {
                return;
            }

            GlobalDeviceManager.BootloaderDevices.TryRemove(bootloaderDevice.GetDeviceHashId(), out _);
            bootloaderDevice.Dispose();
        }

        public static void DetectConnectedCanDevices()
        {
            // Serializes CAN syncs coming from the scan task and from the firmware update.
            lock (CanLock)
            {
                foreach (var wheelbase in CanCapableWheelbases)
                {
                    var nodes = wheelbase.CommunicationService.ReportedCanNodes;
                    var applicationNodes = nodes.Where(x => x.Pid == SteeringWheelCanPid).ToList();
                    List<SimSportsDevice> goneDevices;
                    List<CanPidVidHolder> newNodes;
                    // The differences are taken under the wheel list's lock, comparing
                    // CanPidVidHolder values by equality. Gone devices are discarded after the
                    // lock is released.
                    lock (wheelbase.ConnectedCanDevices)
                    {
                        goneDevices = wheelbase.ConnectedCanDevices.Where(x => !applicationNodes.Contains(x.CanPidVidHolder)).ToList();
                        newNodes = applicationNodes.Where(x => !wheelbase.ConnectedCanDevices.Any(device => x.Equals(device.CanPidVidHolder))).ToList();
                        wheelbase.ConnectedCanDevices.RemoveAll(goneDevices.Contains);
                    }

                    foreach (var device in goneDevices)
                    {
                        device.DiscardDeviceInstance();
                    }

                    foreach (var node in newNodes)
                    {
                        // The path joins the wheelbase path and the node id, so node 3 gets the
                        // wheelbase path plus /can/3. The wheel shares the wheelbase's
                        // communicator.
                        var wheel = new SimSportsSteeringWheelWithDisplay(wheelbase.GetDeviceUSBPath() + "/can/" + node.CanNodeId, node, wheelbase.DeviceCommunicator);
                        bool listed;
                        // Holding both locks makes the listing check and the additions one step
                        // relative to other list changes.
                        lock (wheelbase.ConnectedCanDevices)
                        lock (GlobalDeviceManager.ListsLock)
                        {
                            // A wheelbase no longer listed (discarded, or taken by the quit) is not given the wheel.
                            listed = GlobalDeviceManager.ConnectedSimSportsDevices.ContainsKey(wheelbase.GetDeviceHashId());
                            if (listed)
                            {
                                wheelbase.ConnectedCanDevices.Add(wheel);
                                GlobalDeviceManager.InitializingSimSportsDevices[wheel.GetDeviceHashId()] = wheel;
                            }
                        }

                        if (!listed)
                        {
                            wheel.Dispose();
                            // The wheelbase is no longer listed, so its remaining new nodes are
                            // skipped as well.
                            break;
                        }

                        wheel.Initialize();
                    }

                    // With no bootloader node, the current one is dropped. A different node
                    // replaces it, and the same node keeps it.
                    var bootloaderNode = nodes.FirstOrDefault(x => x.Pid == SteeringWheelCanBootloaderPid);
                    if (bootloaderNode == null)
                    {
                        DropCanBootloaderDevice(wheelbase);
                    }
                    else if (wheelbase.ConnectedCanBootloaderDevice == null || !bootloaderNode.Equals(wheelbase.ConnectedCanBootloaderDevice.CanPidVidHolder))
                    {
                        DropCanBootloaderDevice(wheelbase);
                        var bootloaderDevice = new SimSportsBootloaderSteeringWheel(bootloaderNode, wheelbase.DeviceCommunicator);
                        wheelbase.ConnectedCanBootloaderDevice = bootloaderDevice;
                        bootloaderDevice.Initialize();
                    }
                }
            }
        }

        public static void RemoveExistingWinUsbDevice(SimSportsDevice device)
        {
            // The entry stays with a newer instance at the same path (plugged back before this one's dispose ended).
            if (!IsListed(device.GetDeviceHashId()))
            {
                WinUsbDevicePaths.TryRemove(device.GetDeviceUSBPath(), out _);
            }
        }
    }
}
