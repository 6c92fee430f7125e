/*
 * Device classes used inside SimSportsDeviceIdentifier.
 */
namespace QuavaVex.SimSportsDevices
{
    public enum SimDeviceClass
    {
        Invicta,
        Initium,
        PreCommonRacingPedals
    }
}
