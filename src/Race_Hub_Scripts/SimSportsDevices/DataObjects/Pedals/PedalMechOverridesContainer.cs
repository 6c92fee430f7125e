/*
 * Holds a pedal's mechanical overrides and merges them onto a reported layout. Each of the four
 * bytes is either 0xFF, meaning not overridden, or a value that replaces the matching layout byte
 * in ApplyTo. A new container starts with all four unset, and SetValuesFromOverrides replaces the
 * whole set at once.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public class PedalMechOverridesContainer
    {
        private const byte NotOverridden = 0xFF;

        private PEDAL_MECH_OVERRIDES_TYPE _overrides = new PEDAL_MECH_OVERRIDES_TYPE
        {
            BrakeVariant = NotOverridden,
            ThrottleVariant = NotOverridden,
            ClutchVariant = NotOverridden,
            LedLayout = NotOverridden
        };

        public SimSportsPedalHardwareId HwIdActual { get; set; }
        public bool overridesLoaded;

        /// <summary>
        /// True when at least one of the four bytes differs from the unset marker.
        /// </summary>
        public bool HasOverrides => _overrides.BrakeVariant != NotOverridden || _overrides.ThrottleVariant != NotOverridden ||
                                    _overrides.ClutchVariant != NotOverridden || _overrides.LedLayout != NotOverridden;

        public void SetValuesFromOverrides(PEDAL_MECH_OVERRIDES_TYPE overrides)
        {
            _overrides = overrides;
        }

        /// <summary>
        /// Returns a new container and leaves the input untouched, because Layout is a struct
        /// copied into result. For example, a brake override of 2 on a layout with brake 0 gives
        /// brake 2, and the other bytes are kept. A null input returns null.
        /// </summary>
        public PedalMechLayoutContainer ApplyTo(PedalMechLayoutContainer layout)
        {
            if (layout == null)
                return null;

            var result = layout.Layout;
            if (_overrides.BrakeVariant != NotOverridden) result.BrakeVariant = _overrides.BrakeVariant;
            if (_overrides.ThrottleVariant != NotOverridden) result.ThrottleVariant = _overrides.ThrottleVariant;
            if (_overrides.ClutchVariant != NotOverridden) result.ClutchVariant = _overrides.ClutchVariant;
            if (_overrides.LedLayout != NotOverridden) result.LedLayout = _overrides.LedLayout;
            return new PedalMechLayoutContainer(result);
        }

        public override string ToString()
        {
            return $"HwId={HwIdActual}, Brake={Slot(_overrides.BrakeVariant)}, Throttle={Slot(_overrides.ThrottleVariant)}, " +
                   $"Clutch={Slot(_overrides.ClutchVariant)}, Leds={Slot(_overrides.LedLayout)}";
        }

        /// <summary>
        /// Unset slots print as "none", any other value as its number.
        /// </summary>
        private static string Slot(byte value) => value == NotOverridden ? "none" : value.ToString();
    }
}
