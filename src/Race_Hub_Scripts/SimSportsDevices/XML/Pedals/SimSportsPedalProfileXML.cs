/*
 * Serialized pedal profile: an identity guid, the device kind, whether response curves are on, and
 * one curve map per pedal; PedalProfileManager saves it as XML.
 */
using System;
using QuavaVex.SimSportsDevices;

namespace Race_Hub_Scripts.SimSportsDevices.XML.Pedals
{
    [Serializable]
    public class SimSportsPedalProfileXML
    {
        public Guid guid;
        public SimDeviceClass DeviceClass;
        public SimDeviceManufacturer DeviceManufacturer;
        public bool pedalMapToggleState;
        public PedalMapDataXML throttleMapData;
        public PedalMapDataXML brakeMapData;
        public PedalMapDataXML clutchMapData;
    }
}
