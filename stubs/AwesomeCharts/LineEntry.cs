// Stands in for the AwesomeCharts Unity asset's line chart point (AwesomeCharts.LineEntry).
using System;

namespace AwesomeCharts
{
    [Serializable]
    public class LineEntry
    {
        public LineEntry()
        {
        }

        public LineEntry(float position, float value)
        {
            Position = position;
            Value = value;
        }

        public float Position { get; set; }

        public float Value { get; set; }
    }
}
