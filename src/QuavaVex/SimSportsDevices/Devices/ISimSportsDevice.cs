/*
 * Empty marker interface with no members to implement.
 */
namespace QuavaVex.SimSportsDevices.Devices
{
    public interface ISimSportsDevice
    {
    }
}
