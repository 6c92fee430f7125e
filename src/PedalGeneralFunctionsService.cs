/*
 * Sends general pedal commands over a DeviceUsbCommunicator. Most public methods wrap a request in
 * a local Action and queue it, so the traffic runs later, in queue order. A reply is read with
 * byte 0 as the CommunicationResult status and its payload deserialised from offset 1. Results are
 * written back to the SimSportsPedal, sometimes followed by a property-changed event.
 * GetDeviceInfoAndStatus queues a firmware read and then a serial read. Dispose clears the two
 * references.
 */
using System;
using QuavaVex.Services.Analog;
using QuavaVex.Services.DAO;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using QuavaVex.Utils;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using QuavaVex.Services;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;
using UnityEngine;
using CommunicationResult = QuavaVex.Services.USBHandler.CommunicationResult;

public partial class PedalGeneralFunctionsService : ICommunicationService, IDisposable
{
    /// <summary>
    /// This field is protected so that subclasses overriding GetFirmwareVersion can use the same
    /// communicator.
    /// </summary>
    protected DeviceUsbCommunicator deviceUsbCommunicator;
    protected SimSportsPedal pedal;

    public PedalGeneralFunctionsService(DeviceUsbCommunicator deviceUsbCommunicator, SimSportsPedal pedal)
    {
        this.deviceUsbCommunicator = deviceUsbCommunicator;
        this.pedal = pedal;
    }

    /// <summary>
    /// The save-all package is sent without reading a reply, so a failure is not reported here.
    /// </summary>
    public void SaveAllSettingsWithAction()
    {
        void Action()
        {
            var data = GeneralFunctionsUtilPIC.SaveAllSettingsDataPackage();
            deviceUsbCommunicator.SendDataNoRead(data);
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    /// <summary>
    /// deviceDefaultType is logged as a SimSportsPedalHardwareId and also passed unchanged to the
    /// factory-defaults package.
    /// </summary>
    public void SetFactoryDefaults(byte deviceDefaultType, bool rebootDevice = false)
    {
        void Action()
        {
            ErrorInformer.AddMessage(string.Format("Setting Pedal hardware id to {0}", (SimSportsPedalHardwareId)deviceDefaultType));

            var data = GeneralFunctionsUtilPIC.SetFactoryDefaults(deviceDefaultType);
            
            if (rebootDevice)
            {
                // With rebootDevice, these two bytes are appended to the end of the
                // factory-defaults package and go out in the same send.
                var rebootBytes = new byte[] {0x01, 0xFF};
                data = data.Concat(rebootBytes).ToArray();
            }
            
            deviceUsbCommunicator.SendDataNoRead(data);
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void SetProductSerial(string serial)
    {
        void Action()
        {
            // Encoding.ASCII turns each non-ASCII character into a single '?' byte, so the length
            // check counts characters.
            var serialNumberBytes = Encoding.ASCII.GetBytes(serial);

            // The serial must be exactly 10 bytes. For example, "AB12345678" is sent, while a 9-
            // or 11-character serial is logged and nothing is sent.
            if (serialNumberBytes.Length != 10)
            {
                ErrorInformer.AddMessageWithTrace(string.Format("Incorrect serial number lenght: {0} - should be 10", serialNumberBytes.Length), Environment.StackTrace);
                return;
            }

            var result = deviceUsbCommunicator.SendDataWithReturn(GeneralFunctionsUtilPIC.SetProductSerial(serialNumberBytes));
            if (result[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddMessageWithTrace("Error while sending serial number", Environment.StackTrace);
                return;
            }

            // The local serial is updated only when the device reports success.
            pedal.SetSerialNumber(serial);
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void GetProductSerial()
    {
        void Action()
        {
            // The request is queued on deviceUsbCommunicator but sent through the pedal's analog
            // service DAO.
            var returnData = pedal.analogService.DAO.SendDataWithReturn(GeneralFunctionsUtilPIC.GetProductSerial());

            if (returnData[0] == (byte)CommunicationResult.Success)
            {
                // The range end is exclusive, so this is bytes 2 to 11. That gives ten ASCII
                // characters, the length SetProductSerial enforces. A non-success status leaves
                // the serial unchanged and logs nothing.
                var serialNumber = Encoding.ASCII.GetString(returnData[2..12]);
                pedal.SetSerialNumber(serialNumber);
            }
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void GetFirmwareVersionWithAction()
    {
        deviceUsbCommunicator.AddToQueue(GetFirmwareVersion);
    }
    /// <summary>
    /// It is marked unsafe because sizeof is applied to the response struct. It is virtual so a
    /// subclass can replace how the reply is parsed.
    /// </summary>
    protected virtual unsafe void GetFirmwareVersion()
    {
        // Only the collection and group command are set in this header.
        var cmdDataPackage = new USB_COMMAND_HEADER_TYPE();

        cmdDataPackage.UsbCollection = (byte) DeviceCollection.General;
        cmdDataPackage.UsbGroupCommand = (byte) PedalSubFunctions.Get_All_Device_Info;

        var data = StructUtil.Serialize(cmdDataPackage);

        var buffer = deviceUsbCommunicator.SendDataWithReturn(data);

        if (buffer == null)
        {
            ErrorInformer.AddErrorWithTrace(pedal.GetDeviceName() + " | GetFirmwareVersion - communication was not successful. return buffer null", Environment.StackTrace);
            return;
        }

        if (buffer[0] == (byte)CommunicationResult.Success)
        {
            // For a response struct of size s, this checks indices s+1 to 29. If any of them is
            // non-zero, the reply is treated as a date-based version string of 19 bytes from index
            // 2, read with Encoding.Default. Otherwise the struct is deserialised from offset 1.
            if (buffer[(sizeof(USB_FIRMWARE_VERSION_RESP) + 1)..30].Any(x => x != 0))
            {
                pedal.ParseDateBasedFirmwareVersion(Encoding.Default.GetString(buffer, 2, 19));
            }
            else
            {
                var fwResult = StructUtil.Deserialize<USB_FIRMWARE_VERSION_RESP>(buffer, 1);
                pedal.ParseFirmwareVersionStruct(fwResult);
                // The event is raised only on the struct path. It carries the firmware and
                // bootloader versions as a tuple.
                pedal.OnPropertyChangedEvent(new DevicePropertyEventArgs(DevicePropertyEventType.FirmwareVersion, 0xAD,
                    (pedal.FirmwareVersion, pedal.BootloaderVersion)));
            }
        }
        else
        {
            ErrorInformer.AddErrorWithTrace(string.Format("GetFirmwareVersion - communication was not successful. Result is {0}", (CommunicationResult) buffer[0]), Environment.StackTrace);
        }
    }

    public void GetHardwareIdWithAction()
    {
        void Action()
        {
            var data = GeneralFunctionsUtilPIC.GetFactoryDefaults();

            // The request goes to the Analog collection. The reply counts only if the status is
            // success and byte 1 is 2, and the hardware id is then read from byte 3.
            var returnData = deviceUsbCommunicator.SendDataWithReturn(data, DeviceCollection.Analog);

            if (returnData[0] == (byte)CommunicationResult.Success &&
                returnData[1] == 2)
            {
                pedal.MechOverridesContainer.HwIdActual = (SimSportsPedalHardwareId)returnData[3];
            }
            else
            {
                ErrorInformer.AddErrorWithTrace(string.Format("GetHardwareId - communication was not successful. Result is {0}", (CommunicationResult)returnData[0]));
            }
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void RebootDeviceWithAction(bool discardDevice = false)
    {
        void Action()
        {
            var data = GeneralFunctionsUtilPIC.RebootDevice();
            // No reply is read, and a false result only logs an error.
            var result = deviceUsbCommunicator.SendDataNoRead(data, 5);

            if (!result)
            {
                ErrorInformer.AddErrorWithTrace("Error while rebooting pedals");
            }

            // The pedal instance is discarded whenever this is requested, even if the reboot send
            // failed.
            if (discardDevice==true)
            {
                pedal.DiscardDeviceInstance();       
            }
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void SetMechOverrideWithAction(MechOverridePropertyType overridePropertyType, byte value, bool useBooleanTypeOverride = false)
    {
        void Action()
        {
            // The boolean option is sent as a byte, 0 or 1.
            var overrideData = StructUtil.Serialize(new USB_SET_MECH_OVERRIDES_COMMAND_TYPE
            {
                UsbCollection = DeviceCollection.General,
                UsbGroupCommand = PedalSubFunctions.Set_Mech_Overrides,
                OverrideType = overridePropertyType,
                OverrideValue = value,
                UseBooleanTypeOverride = Convert.ToByte(useBooleanTypeOverride)
            });

            var result = deviceUsbCommunicator.SendDataWithReturn(overrideData);
            if (result[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddErrorWithTrace("Error while sending Mech Override");
            }
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void GetMechOverridesWithAction(bool logOverrides = false)
    {
        void Action()
        {
            var data = StructUtil.Serialize(new USB_GET_MECH_OVERRIDES_COMMAND_TYPE
            {
                UsbCollection = DeviceCollection.General,
                UsbGroupCommand = PedalSubFunctions.Get_Mech_Overrides
            });
            var result = deviceUsbCommunicator.SendDataWithReturn(data);
            if (result[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddMessageWithTrace("Error while getting Mech Override");
                return;
            }

            // The values are applied first, then overridesLoaded is set, then the actual layout is
            // recomputed. The event is raised last, so listeners see the finished state.
            var returnStruct = StructUtil.Deserialize<USB_GET_MECH_OVERRIDES_COMMAND_TYPE>(result, 1);
            pedal.MechOverridesContainer.SetValuesFromOverrides(returnStruct.Overrides);
            pedal.MechOverridesContainer.overridesLoaded = true;
            pedal.SetActualMechLayout();
            if (logOverrides)
            {
                ErrorInformer.AddMessage($"Pedal Mech Overrides: {pedal.MechOverridesContainer}");
            }

            pedal.OnPropertyChangedEvent(new DevicePropertyEventArgs(DevicePropertyEventType.DeviceOverrides, 0xAD,
                pedal.MechOverridesContainer));
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void GetMechLayoutWithAction(bool logLayout = false)
    {
        void Action()
        {
            // The layout request reuses the overrides command struct with Get_Mech_Layout as its
            // group command. The reply is read as USB_GET_MECH_LAYOUT_COMMAND_TYPE.
            var data = StructUtil.Serialize(new USB_GET_MECH_OVERRIDES_COMMAND_TYPE
            {
                UsbCollection = DeviceCollection.General,
                UsbGroupCommand = PedalSubFunctions.Get_Mech_Layout
            });
            var result = deviceUsbCommunicator.SendDataWithReturn(data);
            if (result[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddMessageWithTrace("Error while getting Mech Override");
                return;
            }

            var returnStruct = StructUtil.Deserialize<USB_GET_MECH_LAYOUT_COMMAND_TYPE>(result, 1);
            // A new container replaces the old one, and SetActualMechLayout is then recomputed.
            // LEDService's early return reads ActualMechLayout.LedLayout, which this update
            // changes.
            pedal.MechLayout = new PedalMechLayoutContainer(returnStruct.Layout);
            pedal.SetActualMechLayout();
            if (logLayout)
            {
                ErrorInformer.AddMessage($"Pedal Mech Layout: {pedal.MechLayout}");
            }
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    public void SetAbsWithAction(bool state)
    {
        void Action()
        {
            SetAbs(state);
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    private void SetAbs(bool state)
    {
        var data = StructUtil.Serialize(new PedalUSBAbsCommand
            {
                UsbCollection = DeviceCollection.General,
                UsbGroupCommand = PedalSubFunctions.SET_GAME_ABS,
                GameAbs = state
            });

        // A non-success status is only logged. Nothing on the pedal changes when ABS is set.
        var returnData = deviceUsbCommunicator.SendDataWithReturn(data);
        if (returnData[0] != (byte)CommunicationResult.Success)
        {
            ErrorInformer.AddErrorWithTrace(string.Format("Error when setting ABS on Pedals: {0}", (CommunicationResult)returnData[0]));
        }
    }

    public void GetAbsWithAction()
    {
        void Action()
        {
            GetAbs();
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    private void GetAbs()
    {
        // GameAbs is left at its default in the request, since only the reply's value is used.
        var data = StructUtil.Serialize(new PedalUSBAbsCommand
        {
            UsbCollection = DeviceCollection.General,
            UsbGroupCommand = PedalSubFunctions.GET_GAME_ABS
        });

        var returnData = deviceUsbCommunicator.SendDataWithReturn(data);

        // The reply is parsed before the status check, but AbsActive is set from it only when
        // the status is success.
        var absState = StructUtil.Deserialize<PedalUSBAbsCommand>(returnData, 1);

        if (returnData[0] != (byte)CommunicationResult.Success)
        {
            ErrorInformer.AddErrorWithTrace(string.Format("Error when setting ABS on Pedals: {0}",
                (CommunicationResult) returnData[0]));
            return;
        }

        pedal.AbsActive = absState.GameAbs;
    }

    public void GetGameProfileIDWithAction()
    {
        void Action()
        {
            GetGameProfileID();
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    private void GetGameProfileID()
    {
        var data = StructUtil.Serialize<GetGameProfileIDPackage>(new GetGameProfileIDPackage()
        {
            DeviceCollection = (byte)DeviceCollection.Analog,
            SubFunctions = (byte)SubFunctionAnalog.GET_ANALOG_OPT,
            GetAnalogOptions = (byte)AnalogOptions.CurrentProfileID,
        });

        // The request goes to the Analog collection, asking for the current profile ID analog
        // option.
        var returnData = deviceUsbCommunicator.SendDataWithReturn(data, DeviceCollection.Analog);

        // A null reply fails this comparison and falls through to the else branch, which logs the
        // null message.
        if (returnData?[0] == (byte)CommunicationResult.Success)
        {
            // These are bytes 2 to 17, the 16 bytes the Guid(byte[]) constructor takes. If the
            // constructor throws, the exception is logged and currentProfileGuid keeps its old
            // value.
            var guidData = returnData[2..18];
            Guid profileGuid;
            try
            {
                profileGuid = new Guid(guidData);
            }
            catch (Exception e)
            {
                ErrorInformer.AddMessageWithTrace(e.Message, e.StackTrace);
                return;
            }

            pedal.currentProfileGuid = profileGuid;
        }
        else
        {
            ErrorInformer.AddErrorMessage(returnData != null
                ? $"GetGameProfileID - communication was not successful. Result is {(CommunicationResult)returnData[0]}"
                : "GetGameProfileID - communication was not successful. return was null");
        }
    }

    public void SetGameProfileIDWithAction(Guid profileID)
    {
        void Action()
        {
            SetGameProfileID(profileID);
        }

        deviceUsbCommunicator.AddToQueue(Action);
    }

    /// <summary>
    /// Both requests go onto the same queue, so the firmware read runs before the serial read.
    /// </summary>
    public void GetDeviceInfoAndStatus()
    {
        GetFirmwareVersionWithAction();
        GetProductSerial();
    }

    /// <summary>
    /// Only the two references are cleared. Actions already queued are not removed.
    /// </summary>
    public void Dispose()
    {
        deviceUsbCommunicator = null;
        pedal = null;
        GC.SuppressFinalize(this);
    }
}
