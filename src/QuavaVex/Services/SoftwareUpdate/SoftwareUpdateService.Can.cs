/*
 * Flashes a firmware file onto a CAN node behind a wheelbase by relaying start, data and end
 * packages through the wheelbase's communicator. Each package must be acknowledged by both the
 * wheelbase and the node. Any refusal is passed to HandleCanUpdateFailure and stops the update
 * without sending the end package. On success, firmware update mode is left and the CAN devices
 * are re-detected.
 */
using System;
using Assets.Race_Hub_Scripts.SimSportsDevices;
using QuavaVex.MenuHandling.DialogBoxes;
using QuavaVex.Services.DAO;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;
using QuavaVex.Utils;

namespace QuavaVex.Services.SoftwareUpdate
{
    public static partial class SoftwareUpdateService
    {
        // Runs while IsUpdatingFirmware pauses the device queues, so every packet is sent directly.
        private static void UpdateFirmwareOnCanDevice(SimSportsBootloaderDevice bootloaderDevice, string stringFromEnums)
        {
            // A file that cannot be read ends the update before anything is sent.
            if (!GetFirmwareFileFromDisc(stringFromEnums, out var file))
            {
                return;
            }

            var host = bootloaderDevice.CanHostCommunicator;
            var node = bootloaderDevice.CanPidVidHolder.CanNodeId;
            var name = bootloaderDevice.GetDeviceName();

            if (!RelayToCanNode(host, node, CanUtilPIC.CreateFirmwareStartDataPackage(file.Length)))
            {
                HandleCanUpdateFailure(bootloaderDevice, stringFromEnums, name, "CAN update: start refused");
                return;
            }

            // Math.Min trims the last chunk. A 600-byte file with a 256-byte limit goes out at
            // offsets 0, 256 and 512, the last chunk being 88 bytes, and the bar shows 256/600,
            // 512/600 and then 1.
            for (int offset = 0; offset < file.Length; offset += MAX_FW_PAYLOAD)
            {
                var chunk = file[offset..Math.Min(offset + MAX_FW_PAYLOAD, file.Length)];
                if (!RelayToCanNode(host, node, CanUtilPIC.CreateFirmwareDataDataPackage(offset, chunk)))
                {
                    HandleCanUpdateFailure(bootloaderDevice, stringFromEnums, name, $"CAN update: data refused at {offset}");
                    return;
                }

                InputLockerManager.SetLoadingBarValueNormalized((float)(offset + chunk.Length) / file.Length);
            }

            if (!RelayToCanNode(host, node, CanUtilPIC.CreateFirmwareEndDataPackage()))
            {
                HandleCanUpdateFailure(bootloaderDevice, stringFromEnums, name, "CAN update: end refused");
                return;
            }

            var completedUpdateMessage = $"Completed update of {name}";
            ErrorInformer.AddMessage(completedUpdateMessage);
            DialogBoxHandler.AddToNotificationQueueSuccess(completedUpdateMessage, 6f, false);
            DisableFirmwareUpdateMode();

            ((SimSportsWheelbase)host.Device).CommunicationService.GetConnectedCanDevicesSynchronously();
            // Runs after the wheelbase's node list has been re-read, so detection sees the node in
            // its new state. The host's device must be a SimSportsWheelbase, or the cast above
            // throws.
            USBDeviceService.DetectConnectedCanDevices();
        }

        // Succeeds only when both the wheelbase ([0]) and the CAN node ([4]) report success.
        private static bool RelayToCanNode(DeviceUsbCommunicator host, byte node, byte[] nodeRequest)
        {
            // Uses the default arguments of SendDataWithReturn for the expected id, the retries
            // and the timeout.
            var reply = host.SendDataWithReturn(CanUtilPIC.CreateCanRelayDataPackage(node, nodeRequest));
            return reply[0] == (byte)CommunicationResult.Success && reply[4] == (byte)CommunicationResult.Success;
        }
    }
}
