/*
 * Idle-mode LED effects, with None as the zero default.
 */
namespace Mediators.LedRendering
{
    public enum DeviceIdleModeEffect
    {
        None = 0,
        Breathing = 1,
        Wave = 2,
        Rainbow = 3,
        Random = 4
    }
}
