/*
 * Works out which device class the current pedal's mechanical override names, and falls back to
 * the pedal's own reported class when the override hardware id is None.
 */
using System;
using QuavaVex.SimSportsDevices;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;

public static class DeviceUpgradeMediator
{
    public static SimDeviceClass FindActivePedalClassFromOverride()
    {
        // Requires a followed pedal; ActivePedalsHaveOverrides checks this before calling.
        var pedal = MediatorPedalsMaster.CurrentPedal;
        var hardwareId = pedal.MechOverridesContainer.HwIdActual;
        if (hardwareId == SimSportsPedalHardwareId.None)
        {
            return pedal.GetDeviceIdentifier().DeviceClass;
        }
        // The hardware id's enum name must match a SimDeviceClass member name, or Enum.Parse
        // throws ArgumentException.
        return Enum.Parse<SimDeviceClass>(hardwareId.ToString());
    }
}
