/*
 * Known sims: None means no sim, and UdpTelemetry is the SimConnect UDP feed.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum Sim_ID
    {
        None = 0,
        UdpTelemetry = 1
    }
}
