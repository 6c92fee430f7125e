/*
 * Wraps a reported pedal layout and exposes each raw byte as its typed enum. The casts do not
 * check range, so an unknown byte prints as a plain number.
 */
using QuavaVex.SimSportsDevices.Devices.Pedals;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public class PedalMechLayoutContainer
    {
        public PedalMechLayoutContainer(PEDAL_MECH_LAYOUT_TYPE layout)
        {
            Layout = layout;
        }

        public PEDAL_MECH_LAYOUT_TYPE Layout { get; }
        public PedalBrakeVariant BrakeVariant => (PedalBrakeVariant)Layout.BrakeVariant;
        public PedalThrottleVariant ThrottleVariant => (PedalThrottleVariant)Layout.ThrottleVariant;
        public PedalClutchVariant ClutchVariant => (PedalClutchVariant)Layout.ClutchVariant;
        public PedalLedLayoutType LedLayout => (PedalLedLayoutType)Layout.LedLayout;
        /// <summary>
        /// The count comes only from the layout; the overrides hold no count byte, so ApplyTo
        /// passes it through unchanged.
        /// </summary>
        public int LedCount => Layout.LedCount;

        public override string ToString()
        {
            return $"Brake={BrakeVariant}, Throttle={ThrottleVariant}, Clutch={ClutchVariant}, Leds={LedLayout}×{LedCount}";
        }
    }
}
