/*
 * Pedal hardware id byte, where None (0) means no identified hardware.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public enum SimSportsPedalHardwareId : byte
    {
        None = 0,
        Invicta = 1,
        Initium = 2,
        PreCommonRacingPedals = 3
    }
}
