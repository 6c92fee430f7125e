/*
 * A serializable LED profile: an id that LEDProfileManager uses to match profiles, and one
 * settings object.
 */
using System;
using Display.ProfileCoreLogic;

namespace Display.LED
{
    [Serializable]
    public class LEDProfile
    {
        public string id;
        public DefaultLEDSerializables serializablesSingle;

        public DefaultLEDSerializables GetSerializablesSingle()
        {
            return serializablesSingle;
        }
    }
}
