/*
 * Four packed override bytes, one per property; PedalMechOverridesContainer treats 0xFF in any
 * byte as not overridden.
 */
using System.Runtime.InteropServices;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PEDAL_MECH_OVERRIDES_TYPE
    {
        public byte BrakeVariant;
        public byte ThrottleVariant;
        public byte ClutchVariant;
        public byte LedLayout;
    }
}
