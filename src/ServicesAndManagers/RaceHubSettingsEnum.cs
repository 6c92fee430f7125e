/*
 * Keys for Race Hub settings; each name serves as its PlayerPrefs key.
 */
namespace ServicesAndManagers
{
    public enum RaceHubSettingsEnum
    {
        LedIdleMode
    }
}
