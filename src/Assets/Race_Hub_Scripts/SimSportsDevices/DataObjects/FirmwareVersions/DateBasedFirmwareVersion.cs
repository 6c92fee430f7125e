/*
 * A firmware version identified by build date and time. FromSTMDateTimeMacro parses it from
 * concatenated C __DATE__ and __TIME__ text, and PresentableString shows it as yyyy-MM-dd
 * HH:mm:ss.
 */
using System;
using System.Globalization;
using QuavaVex.Services.SoftwareUpdate;

namespace Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions
{
    public class DateBasedFirmwareVersion : IFirmwareVersion
    {
        private DateBasedFirmwareVersion(DateTime date)
        {
            Date = date;
        }

        public static DateBasedFirmwareVersion FromSTMDateTimeMacro(string s)
        {
            // __DATE__ pads a one-digit day with a space: "Jan  5 2024" + "12:30:45".
            string day = s.Substring(4, 2).Trim().PadLeft(2, '0');
            // Tracing the example: the day " 5" becomes "05", the 12 characters from index 7 give
            // "202412:30:45", and the result "Jan 05 202412:30:45" matches the format below. Input
            // shorter than 19 characters throws in Substring.
            string normalized = s.Substring(0, 3) + " " + day + " " + s.Substring(7, 12);
            return new DateBasedFirmwareVersion(DateTime.ParseExact(normalized, "MMM dd yyyyHH:mm:ss", CultureInfo.InvariantCulture));
        }

        public DateTime Date { get; }
        public UpdateState UpdateState { get; }
        public string PresentableString => Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
