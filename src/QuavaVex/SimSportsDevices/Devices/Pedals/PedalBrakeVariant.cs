/*
 * Byte-backed brake sensor variants read from the pedal layout.
 */
namespace QuavaVex.SimSportsDevices.Devices.Pedals
{
    public enum PedalBrakeVariant : byte
    {
        BrakeVariantLoadCell = 0,
        BrakeVariantInitiumHall = 1
    }
}
