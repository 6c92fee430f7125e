/*
 * States of the LED mediator master. Pedal LEDs light only in Game, Background or idle rendering.
 */
namespace Mediators.LedRendering
{
    public enum LedMediatorState
    {
        None = 0,
        Idle = 1,
        IdleNoEffects = 2,
        Game = 3,
        Blank = 4,
        Background = 5,
        Quitting = 6
    }
}
