/*
 * Packed pedal command carrying the game ABS flag; MarshalAs U1 makes the bool one byte instead of
 * the default four.
 */
using QuavaVex.Services.DAO;
using System.Runtime.InteropServices;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PedalUSBAbsCommand
    {
        public DeviceCollection UsbCollection;
        public PedalSubFunctions UsbGroupCommand;
        [MarshalAs(UnmanagedType.U1)] public bool GameAbs;
    }
}
