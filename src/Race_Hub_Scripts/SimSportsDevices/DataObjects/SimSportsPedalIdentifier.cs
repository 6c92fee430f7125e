/*
 * Serializable pedal identifier with no members beyond the base.
 */
using System;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects
{
    [Serializable]
    public class SimSportsPedalIdentifier : SimSportsDeviceIdentifier
    {
    }
}
