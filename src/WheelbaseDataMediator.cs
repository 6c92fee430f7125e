/*
 * Returns the first SimSportsWheelbase that GlobalDeviceManager lists, or the default value when
 * it lists none.
 */
using System.Linq;
using Assets.Race_Hub_Scripts.SimSportsDevices;
using QuavaVex.SimSportsDevices.Manager;

public static class WheelbaseDataMediator
{
    public static SimSportsWheelbase GetCurrentSimSportsWheelbase()
    {
        return GlobalDeviceManager.GetAllDevicesOfType<SimSportsWheelbase>().FirstOrDefault();
    }
}
