/*
 * Whether the sim telemetry link is up; GlobalData keeps the current state.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum ConnectionState
    {
        Disconnected = 0,
        Connected = 1
    }
}
