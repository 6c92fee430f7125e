/*
 * Where a car is: on track, in the pit lane or in the pit box.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum PitState
    {
        OnTrack = 0,
        PitLane = 1,
        InPitBox = 2
    }
}
