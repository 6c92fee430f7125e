/*
 * Menu panel ids with explicit values: LED menu type is 0 and LED override is 1.
 */
namespace Race_Hub_Scripts.UIManager
{
    public enum MenuPanel
    {
        LED_MENU_TYPE = 0,
        LED_OVERRIDE = 1
    }
}
