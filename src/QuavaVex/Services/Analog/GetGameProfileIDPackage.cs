/*
 * Packed three-byte request header. Its last byte selects the analog option to read.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.Services.Analog
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GetGameProfileIDPackage
    {
        public byte DeviceCollection;
        public byte SubFunctions;
        public byte GetAnalogOptions;
    }
}
