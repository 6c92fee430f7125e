/*
 * Packed request that sets an analog option to a GUID. It is three header bytes followed by the
 * 16-byte Guid, 19 bytes in all.
 */
using System;
using System.Runtime.InteropServices;

namespace QuavaVex.Services.Analog
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SetGameProfileIDPackage
    {
        public byte DeviceCollection;
        public byte SubFunctions;
        public byte SetAnalogOptions;
        public Guid ProfileId;
    }
}
