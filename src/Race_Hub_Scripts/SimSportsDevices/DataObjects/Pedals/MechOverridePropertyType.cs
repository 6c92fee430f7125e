/*
 * Selects which mechanical property a set-mech-overrides command changes.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public enum MechOverridePropertyType : byte
    {
        BrakeVariant = 0,
        ThrottleVariant = 1,
        ClutchVariant = 2,
        LedLayout = 3
    }
}
