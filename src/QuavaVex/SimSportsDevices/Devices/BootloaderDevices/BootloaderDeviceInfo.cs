/*
 * Immutable record of a bootloader's USB ids, its firmware start address and the firmware
 * identifiers it serves. GlobalDeviceManager builds one from a matching template.
 */
using System;
using System.Collections.Generic;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;

namespace QuavaVex.SimSportsDevices.Devices.BootloaderDevices
{
    public class BootloaderDeviceInfo
    {
        public PidVidHolder[] BootloaderIds { get; }
        public ulong AddressFirmwareStart { get; }
        public List<Enum> Identifiers { get; }

        public BootloaderDeviceInfo(PidVidHolder[] bootloaderIds, ulong addressFirmwareStart, List<Enum> identifiers)
        {
            BootloaderIds = bootloaderIds;
            AddressFirmwareStart = addressFirmwareStart;
            Identifiers = identifiers;
        }
    }
}
