/*
 * Packed frame for a Get_Mech_Overrides command: collection, sub-function, then the four override
 * bytes, where 0xFF means unset.
 */
using QuavaVex.Services.DAO;
using System.Runtime.InteropServices;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_GET_MECH_OVERRIDES_COMMAND_TYPE
    {
        public DeviceCollection UsbCollection;
        public PedalSubFunctions UsbGroupCommand;
        public PEDAL_MECH_OVERRIDES_TYPE Overrides;
    }
}
