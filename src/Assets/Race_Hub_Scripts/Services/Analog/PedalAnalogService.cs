/*
 * Queues USB HID requests to a pedal device through the communicator it was constructed with, and
 * writes the replies back onto the pedal object and the analog settings. Public methods do their
 * device work inside closures placed on the communicator's queues. The matching private method
 * runs later, sends a packet, reads the CommunicationResult in reply byte 0, and deserializes the
 * payload from a later offset. Several paths first consult pedal.SupportedFeatures and skip the
 * request or fall back when a feature is absent. Where the result byte is checked, a failure is
 * reported through ErrorInformer and the method returns before changing the pedal or settings.
 */
using QuavaVex;
using QuavaVex.Services;
using QuavaVex.Services.Analog;
using QuavaVex.Services.DAO;
using QuavaVex.Services.DAO.DataObjects;
using QuavaVex.SimSportsDevices.DataObjects;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.Utils;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;
using Race_Hub_Scripts.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using QuavaVex.Services.USBHandler;

namespace Assets.Race_Hub_Scripts.Services.Analog
{
    public class PedalAnalogService : AnalogService
    {
        public SimSportsPedal pedal;
        /// <summary>
        /// Number of bytes copied from an extended reply into pedalAnalogValues. It is fixed in the
        /// constructor as the marshalled size of one PedalAnalogValues times the array length.
        /// </summary>
        private readonly int sizeOfPedalAnalogValuesArr;

        /// <summary>
        /// Reused buffer for extended readings. Its three entries are overwritten on each extended
        /// read and then passed to the pedal, so the pedal receives this same array instance every
        /// time.
        /// </summary>
        private PedalAnalogValues[] pedalAnalogValues = new PedalAnalogValues[3];

        /// <summary>
        /// The two byte pairs, at reply bytes 1 and 2, that
        /// PeripheralConnectionPackageValidationFunc accepts.
        /// </summary>
        public static readonly byte[] ClutchConnectedReturnExpectedCommandTrue = {2, 1};
        public static readonly byte[] ClutchConnectedReturnExpectedCommandFalse = {2, 0};

        #region Constructors

        public PedalAnalogService(DeviceUsbCommunicatorHidV2 DAO, AnalogSettings analogSettings, SimSportsPedal pedal) : base(DAO,analogSettings)
        {
            this.pedal = pedal;
            // Computed once because pedalAnalogValues is never reassigned in this class. For
            // example, if one PedalAnalogValues marshalled to 6 bytes, each extended read would
            // copy 18 bytes.
            sizeOfPedalAnalogValuesArr = Marshal.SizeOf(new PedalAnalogValues()) * pedalAnalogValues.Length;
        }

        #endregion

        public void GetAnalogInputsWithAction()
        {
            // The extended-or-plain decision is made inside the closure, when it runs on the
            // queue, not at the moment the request is queued.
            DAO.AddToUniqueReplacementQueue(UniqueReplacementQueueCommand.GetInput,
                () =>
                {
                    if (pedal.SupportedFeatures[PedalFeatureType.AnalogValuesExtended])
                    {
                        GetAnalogInputsExtended();
                    }
                    else
                    {
                        GetAnalogInputs();
                    }
                });
        }
        public void GetPedalPositionsWithAction()
        {
            // Pedals without position support get nothing queued at all.
            if (!pedal.SupportedFeatures[PedalFeatureType.PedalPosition]) return;

            // A single queued job reads analog indexes 0, 1 and 2 back to back, so the three
            // positions are refreshed together.
            DAO.AddToQueue(() =>
            {
                GetPedalPosition(0);
                GetPedalPosition(1);
                GetPedalPosition(2);
            });
        }
        void GetPedalPosition(int analogIndex)
        {
            byte[] usbData = StructUtil.Serialize(new USB_GET_PEDAL_POSITION_COMMAND_TYPE()
            {
                UsbCollection = DeviceCollection.General,
                UsbGroupCommand = PedalSubFunctions.Get_Pedal_Position,
                AnalogIndex = (byte)analogIndex
            }, 3);
            byte[] readBuffer = DAO.SendDataWithReturn(usbData, FuncUtil.CreateUsbValidationFunc(
                DeviceCollection.General,
                PedalSubFunctions.Get_Pedal_Position),
                5, 100);

            // On anything other than Success, the error is logged with the decoded
            // CommunicationResult and the settings keep their old position.
            if (readBuffer[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddMessageWithTrace($"Error while getting Pedal Position: {(CommunicationResult)readBuffer[0]}", null);
                return;
            }
            USB_GET_PEDAL_POSITION_COMMAND_TYPE pedalPosition = StructUtil.Deserialize<USB_GET_PEDAL_POSITION_COMMAND_TYPE>(readBuffer, 1);
            // The pin is chosen by the index echoed in the reply, not by analogIndex. The position
            // is therefore stored on whichever pin the device reports.
            deviceAnalogSettings.AnalogPins[pedalPosition.AnalogIndex].PedalPosition = pedalPosition.PedalPosition;
        }

        private void GetAnalogInputs()
        {
            byte[] readInBuffer = DAO.SendDataWithReturn(AnalogUtilPIC.CreateGetAnalogInputsDataPackage());
            // A null reply leaves the pedal's previous inputs in place.
            if (readInBuffer == null) return;
            pedal.SetAnalogInputs(readInBuffer);
        }

        unsafe void GetAnalogInputsExtended()
        {
            byte[] data = AnalogUtilPIC.CreateGetAnalogInputExtendedDataPackage();
            // Uses the overload that takes a DeviceCollection instead of a validation function.
            byte[] readInBuffer = DAO.SendDataWithReturn(data, DeviceCollection.General);

            // The extended path reads byte 0 without a null test, unlike GetAnalogInputs, which
            // returns on a null reply.
            if (readInBuffer[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddErrorMessage($"Failed to get pedal analog inputs");
                return;
            }
            // Both arrays are pinned so the garbage collector cannot move them while raw pointers
            // are used. The copy starts at reply byte 2, skipping bytes 0 and 1. The reply
            // therefore needs at least 2 + sizeOfPedalAnalogValuesArr bytes, and the marshalled
            // layout of PedalAnalogValues must match the device payload byte for byte.
            GCHandle sourceHandle = GCHandle.Alloc(readInBuffer, GCHandleType.Pinned);
            GCHandle destinationHandle = GCHandle.Alloc(pedalAnalogValues, GCHandleType.Pinned);

            IntPtr sourcePtr = Marshal.UnsafeAddrOfPinnedArrayElement(readInBuffer, 2);
            IntPtr destinationPtr = Marshal.UnsafeAddrOfPinnedArrayElement(pedalAnalogValues, 0);

            Buffer.MemoryCopy(sourcePtr.ToPointer(), destinationPtr.ToPointer(), sizeOfPedalAnalogValuesArr, sizeOfPedalAnalogValuesArr);
            sourceHandle.Free();
            destinationHandle.Free();

            // The pedal gets the shared buffer itself, not a copy, and the next extended read
            // overwrites it in place.
            pedal.SetAnalogInputs(pedalAnalogValues);
        }

        public void ReadFlash(int startAddress, int endAddress)
        {
            DAO.AddToQueue(() =>
            {
                List<byte> extendedFlashValues = new List<byte>();
                // Sends one 64-byte request per address, from startAddress up to but excluding
                // endAddress. For example, 0x10 to 0x13 sends three requests.
                for (int flashAddr = startAddress; flashAddr < endAddress; ++flashAddr)
                {
                    // Only 16 bits of the address are used. For example, 0x1234 gives high byte
                    // 0x12 and low byte 0x34, while any bits above 0xFFFF are discarded.
                    byte flashAddressLow = (byte)((flashAddr) & 0xFF);
                    byte flashAddressHigh = (byte)(((flashAddr) >> 8) & 0xFF);

                    byte[] readFlashBuf = new byte[64];
                    readFlashBuf[0] = 0x02;           // Set input report ID of 2
                    readFlashBuf[1] = 0x00;           // WRITE EXTENDED FLASH COMMAND
                    readFlashBuf[2] = 0x01;           // ONLY DEAL WITH ONE (the first) index of the complete flash (ex: in the complete flash, which is > 64KB, we read only the low 64Kb since ...
                    readFlashBuf[3] = flashAddressHigh; // ... this pedal controller has a flash of 64KB)
                    readFlashBuf[4] = flashAddressLow;

                    byte[] readInBuffer = DAO.SendDataWithReturn(readFlashBuf);
                    // Byte 2 of each reply is taken as the flash value. The list ends with
                    // endAddress - startAddress entries, or none when endAddress <= startAddress.
                    extendedFlashValues.Add(readInBuffer[2]);
                }

                // The collected list replaces pedal.flashContents in a single assignment, after
                // every address has been read.
                pedal.flashContents = extendedFlashValues;

            });
        }

        #region Connected
        public void GetPeripheralConnectionState()
        {
            DAO.AddToQueue(() =>
            {
                byte[] readInBuffer = DAO.SendDataWithReturn(
                    AnalogUtilPIC.CreateGetPeripheralConnectionStateDataPackage(),
                    PeripheralConnectionPackageValidationFunc, 5, 100);
                if (readInBuffer[0] == (byte)CommunicationResult.Success)
                {
                    // The first reading treats only exactly 0x01 at byte 2 as connected.
                    var newConnectedState = readInBuffer[2] == 0x01;
                    // A change is applied only after a second request agrees, so a single
                    // differing reply does not flip ClutchConnected.
                    if (pedal.ClutchConnected != newConnectedState)
                    {
                        readInBuffer = DAO.SendDataWithReturn(
                            AnalogUtilPIC.CreateGetPeripheralConnectionStateDataPackage(),
                            PeripheralConnectionPackageValidationFunc, 5, 100);
                        // The confirming reading uses BitConverter.ToBoolean, which treats any
                        // nonzero byte 2 as connected.
                        newConnectedState = BitConverter.ToBoolean(readInBuffer, 2);
                        if (pedal.ClutchConnected != newConnectedState)
                        {
                            pedal.ClutchConnected = newConnectedState;
                        }
                    }
                }
                else
                {
                    ErrorInformer.AddErrorMessage(
                        $"Peripheral connection state call failed in device {pedal.GetDeviceHashId()} with result: " +
                        $"{Enum.GetName(typeof(CommunicationResult), readInBuffer[0])}");
                }
            });
        }

        /// <summary>
        /// Accepts a reply only when bytes 1 and 2 (range 1 to 3, exclusive) equal {2, 1} or {2,
        /// 0}. For example, a buffer {x, 2, 5} is rejected.
        /// </summary>
        private bool PeripheralConnectionPackageValidationFunc(CommunicationThread communicationThread)
            => ClutchConnectedReturnExpectedCommandTrue.SequenceEqual(communicationThread.Buffer[1..(ClutchConnectedReturnExpectedCommandTrue.Length + 1)]) ||
               ClutchConnectedReturnExpectedCommandFalse.SequenceEqual(communicationThread.Buffer[1..(ClutchConnectedReturnExpectedCommandFalse.Length + 1)]);

        #endregion

        public void GetPedalCalibrationModeWithAction()
        {
            DAO.AddToQueue(() =>
            {
                GetPedalCalibrationMode();
            });
        }
        private void GetPedalCalibrationMode()
        {
            // Pedals without selectable calibration modes are set to Manual without contacting the
            // device, so the pedal still ends up with a calibration type.
            if (!pedal.SupportedFeatures[PedalFeatureType.CalibrationModes])
            {
                pedal.SetCalibrationType(PedalCalibrationModeType.Manual);
                return;
            }
            UsbPacketCommandPacketHid command = new UsbPacketCommandPacketHid()
            {
                id = 2, // This is the input Report ID
                usbCommand = (byte)PedalSubFunctions.Get_Analog_Options,
                subCommand = (byte)GetAnalogOptions.Get_Calibration_Mode,
            };
            byte[] usbData = StructUtil.Serialize(command, 0);
            byte[] readBuffer = DAO.SendDataWithReturn(usbData, FuncUtil.CreateUsbValidationFunc(
                DeviceCollection.General,
                PedalSubFunctions.Get_Analog_Options,
                GetAnalogOptions.Get_Calibration_Mode), 5, 1000);
            if (!((CommunicationResult)readBuffer[0]).Equals(CommunicationResult.Success))
            {
                ErrorInformer.AddErrorMessage($"Get Pedal Calibration Mode call failed in device {pedal.GetDeviceHashId()} with result: " +
                    $"{Enum.GetName(typeof(CommunicationResult), readBuffer[0])}");
                return;
            }
            // The payload is read from index 1, after the result byte, and data.value is cast
            // directly to PedalCalibrationModeType.
            var deserialized = StructUtil.Deserialize<UsbPacketCommandPacketHid>(readBuffer, 1);
            PedalCalibrationModeType calibrationMode = (PedalCalibrationModeType)deserialized.data.value;
            pedal.SetCalibrationType(calibrationMode);
        }

        public void SetPedalCalibrationModeWithAction(PedalCalibrationModeType mode)
        {
            DAO.AddToQueue(() =>
            {
                SetPedalCalibrationMode(mode);
            });
        }
        private void SetPedalCalibrationMode(PedalCalibrationModeType mode)
        {
            if (!pedal.SupportedFeatures[PedalFeatureType.CalibrationModes])
            {
                return;
            }

            // The requested mode must also map to a supported feature flag. A pedal can support
            // calibration modes in general but not this particular one.
            PedalFeatureType desiredMode = EnumUtil.PedalCalibrationModeToPedalFeature(mode);
            if (!pedal.SupportedFeatures[desiredMode])
            {
                ErrorInformer.AddErrorMessage(
                    $"The pedal calibration mode is not supported by this pedal \n" +
                    $"{pedal.GetDeviceIdentifier()}.");
                return;
            }
            UsbPacketCommandPacketHid command = new UsbPacketCommandPacketHid()
            {
                id = 2, // This is the input Report ID
                usbCommand = (byte)PedalSubFunctions.Set_Analog_Options,
                subCommand = (byte)SetAnalogOptions.Set_Calibration_Mode,
            };
            // The requested mode goes out as the single data byte, and the device is expected to
            // echo it back.
            command.data.value = (byte)mode;
            byte[] usbData = StructUtil.Serialize(command, 0);
            byte[] readBuffer = DAO.SendDataWithReturn(usbData, FuncUtil.CreateUsbValidationFunc(
                    DeviceCollection.General,
                    PedalSubFunctions.Set_Analog_Options,
                    SetAnalogOptions.Set_Calibration_Mode), 5, 1000);
            if (!((CommunicationResult)readBuffer[0]).Equals(CommunicationResult.Success))
            {
                ErrorInformer.AddErrorMessage($"Set Pedal Calibration Mode call failed in device {pedal.GetDeviceName()} with result: " +
                    $"{Enum.GetName(typeof(CommunicationResult), readBuffer[0])}");
                return;
            }
            var deserialized = StructUtil.Deserialize<UsbPacketCommandPacketHid>(readBuffer, 1);
            PedalCalibrationModeType returned = (PedalCalibrationModeType)deserialized.data.value;
            // The pedal is updated only when the echoed mode equals the request. A mismatch is
            // logged and the previous calibration type stays.
            if (returned != mode)
            {
                ErrorInformer.AddErrorMessage(
                    $"Set Pedal Calibration mode failed - returned mode was {returned}" +
                    $" instead of {mode}.");
                return;
            }

            pedal.SetCalibrationType(mode);
        }

        public void SetPedalCalibrationInProgressWithAction(bool isInProgress)
        {
            DAO.AddToQueue(() =>
            {
                SetPedalCalibrationInProgress(isInProgress);
            });
        }
        private void SetPedalCalibrationInProgress(bool isInProgress)
        {
            if (!pedal.SupportedFeatures[PedalFeatureType.CalibrationInProgressState])
            {
                return;
            }

            UsbPacketCommandPacketHid command = new UsbPacketCommandPacketHid()
            {
                id = 2, // This is the input Report ID
                usbCommand = (byte)PedalSubFunctions.Set_Analog_Options,
                subCommand = (byte)SetAnalogOptions.Set_Calibration_In_Progress,
            };
            // true is sent as 1 and false as 0. The echoed byte is read back with
            // Convert.ToBoolean, so any nonzero echo counts as true.
            command.data.value = Convert.ToByte(isInProgress);
            byte[] usbData = StructUtil.Serialize(command, 4);
            byte[] readBuffer = DAO.SendDataWithReturn(usbData, FuncUtil.CreateUsbValidationFunc(
                    DeviceCollection.General,
                    PedalSubFunctions.Set_Analog_Options,
                    SetAnalogOptions.Set_Calibration_In_Progress), 5, 1000);
            if (!((CommunicationResult)readBuffer[0]).Equals(CommunicationResult.Success))
            {
                ErrorInformer.AddErrorMessage($"Set Pedal Calibration in progress call failed in device {pedal.GetDeviceName()} with result: " +
                    $"{Enum.GetName(typeof(CommunicationResult), readBuffer[0])}");
                return;
            }
            UsbPacketCommandPacketHid deserialized = StructUtil.Deserialize<UsbPacketCommandPacketHid>(readBuffer, 1);
            bool returned = Convert.ToBoolean(deserialized.data.value);
            if (returned != isInProgress)
            {
                ErrorInformer.AddErrorMessage(
                    $"Set Pedal Calibration in progress failed - returned mode was {returned}" +
                    $" instead of {isInProgress}.");
                return;
            }

            // Local state follows the device only after its echo matched the requested value.
            pedal.SetCalibrationInProgress(isInProgress);
        }
    }
}
