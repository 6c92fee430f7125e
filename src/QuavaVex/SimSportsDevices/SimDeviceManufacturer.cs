/*
 * Manufacturer values used inside SimSportsDeviceIdentifier.
 */
namespace QuavaVex.SimSportsDevices
{
    public enum SimDeviceManufacturer
    {
        Calvelin
    }
}
