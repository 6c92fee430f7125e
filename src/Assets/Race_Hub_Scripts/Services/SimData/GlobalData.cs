/*
 * Holds the process-wide link state, meaning the connection state and the sim that is running, in
 * volatile fields so that values written by the telemetry thread are seen by other threads.
 * IsASimRunning needs both a real sim and a live connection. Initialize resets both fields. The
 * two dictionary getters return per-sim availability maps and return null for any sim other than
 * UdpTelemetry.
 */
using System.Collections.Generic;

namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public static class GlobalData
    {
        /// <summary>
        /// Each field is read and written on its own without a lock; volatile only makes each write
        /// visible across threads.
        /// </summary>
        private static volatile ConnectionState connectionInfo;
        private static volatile Sim_ID simRunning;

        public static ConnectionState ConnectionInfo
        {
            get => connectionInfo;
            set => connectionInfo = value;
        }

        public static Sim_ID SimRunning
        {
            get => simRunning;
            set => simRunning = value;
        }

        public static bool IsASimRunning => SimRunning != Sim_ID.None && ConnectionInfo == ConnectionState.Connected;

        public static void Initialize()
        {
            ConnectionInfo = ConnectionState.Disconnected;
            SimRunning = Sim_ID.None;
        }

        public static Dictionary<FIA_Flags, TemporaryObjects.availableNew> GetFlagDictionary(Sim_ID sim)
        {
            if (sim != Sim_ID.UdpTelemetry)
            {
                return null;
            }
            Dictionary<FIA_Flags, TemporaryObjects.availableNew> flags = new Dictionary<FIA_Flags, TemporaryObjects.availableNew>();
            // Covers Green through Black, seven flags in all, and marks every one as On; Maxvalue
            // is left out.
            for (FIA_Flags flag = FIA_Flags.Green; flag < FIA_Flags.Maxvalue; flag++)
            {
                flags[flag] = TemporaryObjects.availableNew.On;
            }
            return flags;
        }

        public static Dictionary<LED_EventNew, TemporaryObjects.availableNew> GetLEDDictionary(Sim_ID sim)
        {
            if (sim != Sim_ID.UdpTelemetry)
            {
                return null;
            }
            // Returns an empty map for UdpTelemetry, so no LED event counts as available.
            return new Dictionary<LED_EventNew, TemporaryObjects.availableNew>();
        }
    }
}
