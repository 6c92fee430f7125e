/*
 * LED events; only the Minvalue and Maxvalue bounds are defined.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum LED_EventNew
    {
        Minvalue = 0,
        Maxvalue = 1
    }
}
