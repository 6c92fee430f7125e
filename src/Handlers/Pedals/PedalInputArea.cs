/*
 * Names the pedal input areas: the primary range and the low and high deadzones.
 */
namespace Handlers.Pedals
{
    public enum PedalInputArea
    {
        Primary,
        DeadzoneLow,
        DeadzoneHigh
    }
}
