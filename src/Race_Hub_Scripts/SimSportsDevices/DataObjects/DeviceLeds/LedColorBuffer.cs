/*
 * Wraps a list of LEDs to send to a device, with a flag that marks a send in progress.
 */
using System.Collections.Generic;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds
{
    public class LedColorBuffer
    {
        private readonly List<SimDeviceLed> leds;

        /// <summary>
        /// Volatile, so a write on one thread is read fresh on others.
        /// </summary>
        public volatile bool isBeingTransmitted;

        public LedColorBuffer(List<SimDeviceLed> leds)
        {
            this.leds = leds;
        }

        /// <summary>
        /// Returns the list passed to the constructor, not a copy.
        /// </summary>
        public List<SimDeviceLed> GetBuffer()
        {
            return leds;
        }
    }
}
