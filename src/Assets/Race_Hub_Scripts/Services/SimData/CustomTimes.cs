/*
 * A value type for a time in milliseconds with invalid and delta flags, the number of decimal
 * places to show, and a time type. A default(CustomTimes) has dec 0, while the constructor
 * defaults dec to 3.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public struct CustomTimes
    {
        public int totalTimeInMS;
        public bool inValid;
        public int dec;
        public bool isDelta;
        public TimeType timeType;

        public CustomTimes(int totalTimeInMS, bool inValid = false, int dec = 3, bool isDelta = false, TimeType timeType = TimeType.empty)
        {
            this.totalTimeInMS = totalTimeInMS;
            this.inValid = inValid;
            this.dec = dec;
            this.isDelta = isDelta;
            this.timeType = timeType;
        }

        /// <summary>
        /// Creates a valid, non-delta zero time of the given type.
        /// </summary>
        public CustomTimes(TimeType timeType, int dec) : this(0, false, dec, false, timeType)
        {
        }
    }
}
