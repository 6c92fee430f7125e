// Stands in for the device side of a USB DFU bootloader, seen both through WinUSB and through LibUsbDotNet.
using System;

namespace Stubs
{
    public abstract class DfuStandInDevice : WinUsbStandInDevice
    {
        protected DfuStandInDevice(string path, int vid, int pid, Guid interfaceGuid, string manufacturer,
            string deviceDescription, string product)
            : base(path, vid, pid, interfaceGuid, manufacturer, deviceDescription, product)
        {
        }

        // A bootloader takes DFU requests only; application packets get no reply.
        protected override byte[] HandlePacket(byte[] packet)
        {
            return null;
        }

        protected internal abstract void StoreSegment(ulong address, byte[] data);

        protected internal abstract void Manifest();
    }
}
