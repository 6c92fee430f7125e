/*
 * Two flags that say whether a race is limited by time or by laps.
 */
namespace Assets.Race_Hub_Scripts.Classes
{
    public class RaceLength
    {
        public bool timeBased;
        public bool lapBased;
    }
}
