/*
 * Serializable response-curve points, stored as parallel position and value arrays and converted
 * to and from chart line entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AwesomeCharts;

namespace Race_Hub_Scripts.SimSportsDevices.XML.Pedals
{
    [Serializable]
    public class PedalMapDataXML
    {
        private const int LinearPointCount = 11;

        public float[] positions;
        public float[] values;

        public List<LineEntry> GetLineEntries()
        {
            List<LineEntry> entries = new List<LineEntry>();
            if (positions == null || positions.Length == 0)
            {
                for (int i = 0; i < LinearPointCount; i++)
                {
                    // With no stored points, this builds a straight line of 11 points at 0, 10, …,
                    // 100 percent on both axes; for example, i = 3 gives (30, 30).
                    float percent = i * 100f / (LinearPointCount - 1);
                    entries.Add(new LineEntry(percent, percent));
                }
                return entries;
            }

            // values must be at least as long as positions; any extra values are ignored.
            for (int i = 0; i < positions.Length; i++)
            {
                entries.Add(new LineEntry(positions[i], values[i]));
            }
            return entries;
        }

        /// <summary>
        /// Splits the entries back into two arrays of equal length, in list order.
        /// </summary>
        public static PedalMapDataXML FromLineEntries(List<LineEntry> entries)
        {
            return new PedalMapDataXML
            {
                positions = entries.Select(x => x.Position).ToArray(),
                values = entries.Select(x => x.Value).ToArray()
            };
        }
    }
}
