/*
 * Keys for content panels in ContentPanelHandler; only LED configuration is defined.
 */
namespace Race_Hub_Scripts.UIManager
{
    public enum ContentPanelType
    {
        LEDCONFIG
    }
}
