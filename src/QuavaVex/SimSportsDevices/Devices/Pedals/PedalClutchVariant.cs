/*
 * Byte-backed clutch sensor variant with a single Hall value.
 */
namespace QuavaVex.SimSportsDevices.Devices.Pedals
{
    public enum PedalClutchVariant : byte
    {
        ClutchVariantHall = 0
    }
}
