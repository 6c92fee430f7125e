/*
 * Models devices that are in bootloader mode and hands them to the firmware updater. Each instance
 * is built either from a WinUSB device entry with its id pair (USB mode) or from a CAN id holder
 * plus the communicator of its CAN host (CAN mode), and that choice decides the branch taken by
 * hashing, update and checking. Each concrete class supplies fixed static data: a name, a device
 * identifier, firmware identifiers, accepted bootloader ids and a start address. Initialize
 * registers the instance with GlobalDeviceManager, and UpdateFirmware forwards the instance's data
 * to SoftwareUpdateService. The first pedal class checks the USB descriptor before registering and
 * records the result in UnsafeFlag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuavaVex.Services;
using QuavaVex.Services.DAO;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices.Devices.Display;
using QuavaVex.SimSportsDevices.Manager;

using QuavaVex.SimSportsDevices.Devices.Wheel;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using QuavaVex.SimSportsDevices.SharedResources;
using MadWizard.WinUSBNet;
using CanPidVidHolder = Race_Hub_Scripts.SimSportsDevices.DataObjects.CanPidVidHolder;
using PidVidHolder = Race_Hub_Scripts.SimSportsDevices.DataObjects.PidVidHolder;

namespace QuavaVex.SimSportsDevices.Devices.BootloaderDevices
{
    /// <summary>
    /// Base for all bootloader devices. Subclasses return their static data through the abstract
    /// getters, and UpdateFirmware combines those values in USB mode.
    /// </summary>
    public abstract class SimSportsBootloaderDevice : IDisposable
    {
        /// <summary>
        /// Set to true only by the public Dispose(); a second call returns early at the guard.
        /// </summary>
        public bool Disposed;

        /// <summary>
        /// UsbDeviceInfo and PidVidHolder are set only by the USB constructor, so both are null in
        /// CAN mode.
        /// </summary>
        public readonly USBDeviceInfo UsbDeviceInfo;
        public readonly PidVidHolder PidVidHolder;
        /// <summary>
        /// CanPidVidHolder and CanHostCommunicator are set only by the CAN constructor, so both are
        /// null in USB mode.
        /// </summary>
        public readonly CanPidVidHolder CanPidVidHolder;
        public readonly DeviceUsbCommunicator CanHostCommunicator;

        /// <summary>
        /// True only when the CAN constructor ran; it picks the branch in GetDeviceHashId,
        /// UpdateFirmware and the pedal's CheckBootloader.
        /// </summary>
        public bool isCanDevice { get; private set; }
        /// <summary>
        /// False unless a subclass sets it. The value is read through GetUnsafeFlag and passed to
        /// the USB firmware update.
        /// </summary>
        protected bool UnsafeFlag;
        
        /// <summary>
        /// The five getters below give the device data that UpdateFirmware sends to
        /// SoftwareUpdateService in USB mode.
        /// </summary>
        public abstract SimSportsDeviceIdentifier GetDeviceIdentifier();
        public abstract List<Enum> GetFirmwareIdentifiers();
        public abstract string GetDeviceName();
        public abstract ulong GetAddressFirmwareStart();
        public abstract PidVidHolder[] GetBootloaderIds();

        public SimSportsBootloaderDevice(USBDeviceInfo usbDeviceInfo, PidVidHolder pidVidHolder)
        {
            UsbDeviceInfo = usbDeviceInfo;
            PidVidHolder = pidVidHolder;
        }

        public SimSportsBootloaderDevice(CanPidVidHolder canPidVidHolder, DeviceUsbCommunicator canHostCommunicator)
        {
            CanPidVidHolder = canPidVidHolder;
            CanHostCommunicator = canHostCommunicator;
            isCanDevice = true;
        }

        /// <summary>
        /// Registers the instance with GlobalDeviceManager. Overrides can run checks first and call
        /// this last, so that UnsafeFlag is already decided when the device appears in the manager.
        /// </summary>
        public virtual void Initialize()
        {
            GlobalDeviceManager.AddBootloaderDevice(this);
        }

        public bool GetUnsafeFlag()
        {
            return UnsafeFlag;
        }


        /// <summary>
        /// In USB mode the id is the hash of the device path string, so two instances created for
        /// the same path give the same id. In CAN mode it is the hash of the CAN id holder.
        /// </summary>
        public int GetDeviceHashId()
        {
            if (!isCanDevice)
            {
                return UsbDeviceInfo.DevicePath.GetHashCode();
            }
            else
            {
                return CanPidVidHolder.GetHashCode();
            }
        }

        /// <summary>
        /// In USB mode the device data and the current UnsafeFlag are read when this is called and
        /// passed as separate arguments. In CAN mode the whole instance is passed instead.
        /// </summary>
        public virtual void UpdateFirmware()
        {
            if (!isCanDevice)
            {
                SoftwareUpdateService.UpdateDeviceTypeInBootloaderModeWithTask(GetBootloaderIds(),
                    GetDeviceIdentifier(),
                    GetFirmwareIdentifiers(), GetAddressFirmwareStart(), GetDeviceName(), GetUnsafeFlag());
            }
            else
            {
                SoftwareUpdateService.UpdateCanDeviceInBootloaderModeWithTask(this);
            }
        }

        /// <summary>
        /// Builds two lines: the id holder and device path, then the manufacturer and the
        /// description.
        /// </summary>
        public string GetDeviceInfoString()
        {
            return $"{PidVidHolder} | Path: {UsbDeviceInfo.DevicePath} " +
                   "\nManufacturer: " + UsbDeviceInfo.Manufacturer +
                   " | Description: " + UsbDeviceInfo.DeviceDescription;
        }

        /// <summary>
        /// Runs the managed branch of Dispose(bool), then suppresses the finalizer, since nothing
        /// is left for it to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (Disposed) return;

            if (disposing)
            {
                Disposed = true;
            }
        }

        ~SimSportsBootloaderDevice()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Pedal bootloader. It accepts two id pairs and is the only class here that checks its
    /// descriptor in Initialize.
    /// </summary>
    public class SimSportsBootloaderPedal : SimSportsBootloaderDevice
    {
        private static string Name => "Pedals";

        private static SimSportsDeviceIdentifier DeviceIdentifier { get; } =
            new SimSportsDeviceIdentifier(SimDeviceType.Pedal, SimDeviceClass.Invicta,
                SimDeviceManufacturer.Calvelin);

        private static List<Enum> FirmwareIdentifiers { get; } = new List<Enum>
        {
            SimDeviceType.Pedal
        };

        /// <summary>
        /// Builds a new array on every access, so callers cannot change the list another caller
        /// sees. The first entry is the pair that CheckBootloader accepts without reading the
        /// descriptor.
        /// </summary>
        public static PidVidHolder[] BootloaderIds
        {
            get
            {
                return new[]
                {
                    new PidVidHolder(9267, 45312, 10000),
                    new PidVidHolder(1155, 57105, 10000)
                };
            }
        }

        /// <summary>
        /// Returned unchanged by GetAddressFirmwareStart; the steering wheel class uses the same
        /// value.
        /// </summary>
        private static ulong AddressFirmwareStart => 134250496;

        public SimSportsBootloaderPedal(USBDeviceInfo usbDeviceInfo, PidVidHolder pidVidHolder) : base(
            usbDeviceInfo, pidVidHolder)
        {
        }

        public SimSportsBootloaderPedal(CanPidVidHolder canPidVidHolder, DeviceUsbCommunicator canHostCommunicator)
            : base(canPidVidHolder, canHostCommunicator)
        {
        }

        /// <summary>
        /// The check and the registration run on a thread-pool task, so this call returns before
        /// the device is registered. An exception in the check is logged and marks the device
        /// unsafe, but base.Initialize still runs afterwards, so a failed check still registers the
        /// device, flagged unsafe.
        /// </summary>
        public override void Initialize()
        {
            Task.Run(() =>
            {
                try
                {
                    CheckBootloader();
                }
                catch (Exception e)
                {
                    ErrorInformer.AddException(e);
                    UnsafeFlag = true;
                }

                base.Initialize();
            });
        }

        /// <summary>
        /// A CAN device and the first bootloader id are accepted by their ids alone. The other id
        /// must also report the expected product and manufacturer strings; any mismatch, or a check
        /// that throws, sets UnsafeFlag, which is passed on to the firmware update.
        /// </summary>
        private void CheckBootloader()
        {
            if (isCanDevice || PidVidHolder.Vid == 9267 && PidVidHolder.Pid == 45312)
            {
                UnsafeFlag = false;
                return;
            }

            // The USB handle is opened only for the descriptor strings and is closed when the
            // using block ends. The comparisons are exact and case-sensitive. A null product or
            // manufacturer string throws here, and Initialize catches that and marks the device
            // unsafe.
            using (USBDevice usbDevice = new USBDevice(UsbDeviceInfo))
            {
                string product = usbDevice.Descriptor.Product;
                string manufacturer = usbDevice.Descriptor.Manufacturer;

                if (product.Equals("Invicta Pedals - DFU") || product.Equals("Pedals - DFU"))
                {
                    if (manufacturer.Equals("Calvelin SimSports"))
                    {
                        UnsafeFlag = false;
                        return;
                    }
                }
            }

            // Reached when neither product string matches, or when the product matches but the
            // manufacturer does not.
            UnsafeFlag = true;
        }

        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override string GetDeviceName()
        {
            return Name;
        }

        public override ulong GetAddressFirmwareStart()
        {
            return AddressFirmwareStart;
        }

        public override PidVidHolder[] GetBootloaderIds()
        {
            return BootloaderIds;
        }
    }

    /// <summary>
    /// Pedal bootloader for a different device class: one accepted id pair, a different start
    /// address, and the class added to the firmware identifiers. It does not override Initialize,
    /// so UnsafeFlag keeps its default of false.
    /// </summary>
    public class SimSportsBootloaderPedalH503 : SimSportsBootloaderDevice
    {
        private static string Name => "Pedals";

        private static SimSportsDeviceIdentifier DeviceIdentifier { get; } =
            new SimSportsDeviceIdentifier(SimDeviceType.Pedal, SimDeviceClass.Initium,
                SimDeviceManufacturer.Calvelin);

        private static List<Enum> FirmwareIdentifiers { get; } = new List<Enum>
        {
            SimDeviceType.Pedal
            ,SimDeviceClass.Initium
        };

        public static PidVidHolder[] BootloaderIds
        {
            get
            {
                return new[]
                {
                    new PidVidHolder(9267, 46336, 10000)
                };
            }
        }

        private static ulong AddressFirmwareStart => 134266880;

        public SimSportsBootloaderPedalH503(USBDeviceInfo usbDeviceInfo, PidVidHolder pidVidHolder) : base(
            usbDeviceInfo, pidVidHolder)
        {
        }

        public SimSportsBootloaderPedalH503(CanPidVidHolder canPidVidHolder, DeviceUsbCommunicator canHostCommunicator)
            : base(canPidVidHolder, canHostCommunicator)
        {
        }

        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override string GetDeviceName()
        {
            return Name;
        }

        public override ulong GetAddressFirmwareStart()
        {
            return AddressFirmwareStart;
        }

        public override PidVidHolder[] GetBootloaderIds()
        {
            return BootloaderIds;
        }
    }


    /// <summary>
    /// Steering wheel bootloader. It has one accepted id pair and shares its start address with the
    /// first pedal class, and it needs no descriptor check.
    /// </summary>
    public class SimSportsBootloaderSteeringWheel : SimSportsBootloaderDevice
    {
        private static string Name => "Steering Wheel";

        private static SimSportsDeviceIdentifier DeviceIdentifier { get; } =
            new SimSportsDeviceIdentifier(SimDeviceType.SteeringWheel, SimDeviceClass.Invicta,
                SimDeviceManufacturer.Calvelin);

        private static List<Enum> FirmwareIdentifiers { get; } = new List<Enum>
        {
            SimDeviceType.SteeringWheel
        };

        public static PidVidHolder[] BootloaderIds
        {
            get
            {
                return new[]
                {
                    new PidVidHolder(9267, 45568, 10000)
                };
            }
        }

        private static ulong AddressFirmwareStart => 134250496;

        public SimSportsBootloaderSteeringWheel(USBDeviceInfo usbDeviceInfo, PidVidHolder pidVidHolder) : base(
            usbDeviceInfo, pidVidHolder)
        {
        }

        public SimSportsBootloaderSteeringWheel(CanPidVidHolder canPidVidHolder, DeviceUsbCommunicator canHostCommunicator)
            : base(canPidVidHolder, canHostCommunicator)
        {
        }


        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override string GetDeviceName()
        {
            return Name;
        }

        public override ulong GetAddressFirmwareStart()
        {
            return AddressFirmwareStart;
        }

        public override PidVidHolder[] GetBootloaderIds()
        {
            return BootloaderIds;
        }
    }


    /// <summary>
    /// Steering wheel bootloader for the same device class as the second pedal class, and it uses
    /// the same start address as that class.
    /// </summary>
    public class SimSportsBootloaderSteeringWheelH503 : SimSportsBootloaderDevice
    {
        private static string Name => "Steering Wheel";

        private static SimSportsDeviceIdentifier DeviceIdentifier { get; } =
            new SimSportsDeviceIdentifier(SimDeviceType.SteeringWheel, SimDeviceClass.Initium,
                SimDeviceManufacturer.Calvelin);

        private static List<Enum> FirmwareIdentifiers { get; } = new List<Enum>
        {
            SimDeviceType.SteeringWheel, SimDeviceClass.Initium
        };

        public static PidVidHolder[] BootloaderIds
        {
            get
            {
                return new[]
                {
                    new PidVidHolder(9267, 46592, 10000)
                };
            }
        }

        private static ulong AddressFirmwareStart => 134266880;

        public SimSportsBootloaderSteeringWheelH503(USBDeviceInfo usbDeviceInfo, PidVidHolder pidVidHolder) : base(
            usbDeviceInfo, pidVidHolder)
        {
        }

        public SimSportsBootloaderSteeringWheelH503(CanPidVidHolder canPidVidHolder, DeviceUsbCommunicator canHostCommunicator)
            : base(canPidVidHolder, canHostCommunicator)
        {
        }


        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override string GetDeviceName()
        {
            return Name;
        }

        public override ulong GetAddressFirmwareStart()
        {
            return AddressFirmwareStart;
        }

        public override PidVidHolder[] GetBootloaderIds()
        {
            return BootloaderIds;
        }
    }


    /// <summary>
    /// Only a USB constructor exists, so isCanDevice is always false here. Its firmware identifiers
    /// match the list used by SimSportsDisplayInWheel, and its start address differs from the plain
    /// wheel's.
    /// </summary>
    public class SimSportsBootloaderSteeringWheelWithDisplay : SimSportsBootloaderDevice
    {
        private static string Name => "Steering Wheel";

        private static SimSportsDeviceIdentifier DeviceIdentifier { get; } =
            new SimSportsDeviceIdentifier(SimDeviceType.SteeringWheel, SimDeviceClass.Invicta,
                SimDeviceManufacturer.Calvelin);

        private static List<Enum> FirmwareIdentifiers { get; } = new List<Enum>
        {
            SimDeviceType.SteeringWheel, SimDeviceType.Display,
            SimDeviceClass.Invicta
        };

        public static PidVidHolder[] BootloaderIds
        {
            get
            {
                return new[]
                {
                    new PidVidHolder(9267, 46080, 10000)
                };
            }
        }

        private static ulong AddressFirmwareStart => 134348800;

        public SimSportsBootloaderSteeringWheelWithDisplay(USBDeviceInfo usbDeviceInfo, PidVidHolder pidVidHolder) : base(
            usbDeviceInfo, pidVidHolder)
        {
        }

        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override string GetDeviceName()
        {
            return Name;
        }

        public override ulong GetAddressFirmwareStart()
        {
            return AddressFirmwareStart;
        }

        public override PidVidHolder[] GetBootloaderIds()
        {
            return BootloaderIds;
        }
    }

    /// <summary>
    /// Wheelbase bootloader. It is USB-only because no CAN constructor exists.
    /// </summary>
    public class SimSportsBootloaderWheelBase : SimSportsBootloaderDevice
    {
        private static string Name => "Wheelbase";

        private static SimSportsDeviceIdentifier DeviceIdentifier { get; } =
            new SimSportsDeviceIdentifier(SimDeviceType.Wheelbase, SimDeviceClass.Invicta,
                SimDeviceManufacturer.Calvelin);

        private static List<Enum> FirmwareIdentifiers { get; } = new List<Enum>
        {
            SimDeviceType.Wheelbase
        };

        public static PidVidHolder[] BootloaderIds
        {
            get
            {
                return new[]
                {
                    new PidVidHolder(9267, 45824, 10000)
                };
            }
        }

        /// <summary>
        /// This value is larger than int.MaxValue (2147483647), which the ulong return type holds
        /// without overflow.
        /// </summary>
        private static ulong AddressFirmwareStart => 2415919104;

        public SimSportsBootloaderWheelBase(USBDeviceInfo usbDeviceInfo, PidVidHolder pidVidHolder) : base(
            usbDeviceInfo, pidVidHolder)
        {
        }


        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override string GetDeviceName()
        {
            return Name;
        }

        public override ulong GetAddressFirmwareStart()
        {
            return AddressFirmwareStart;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override PidVidHolder[] GetBootloaderIds()
        {
            return BootloaderIds;
        }
    }
}
