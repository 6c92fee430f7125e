/*
 * Byte-backed LED layouts; LedLayoutNone makes the pedal report no LEDs.
 */
namespace QuavaVex.SimSportsDevices.Devices.Pedals
{
    public enum PedalLedLayoutType : byte
    {
        LedLayoutNone = 0,
        LedLayoutStrip = 1
    }
}
