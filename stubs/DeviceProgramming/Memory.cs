// Stands in for DeviceProgramming.Memory: firmware images as address-tagged segments.
using System.Collections.Generic;

namespace DeviceProgramming.Memory
{
    public class Segment
    {
        public Segment(ulong startAddress, byte[] data)
        {
            StartAddress = startAddress;
            Data = data;
        }

        public ulong StartAddress { get; }

        public byte[] Data { get; }
    }

    public class RawMemory
    {
        private readonly List<Segment> _segments = new List<Segment>();

        public IReadOnlyList<Segment> Segments
        {
            get { return _segments; }
        }

        // Overlapping segments are refused; the list stays sorted by address.
        public bool TryAddSegment(Segment segment)
        {
            foreach (Segment existing in _segments)
            {
                if (segment.StartAddress < End(existing) && existing.StartAddress < End(segment))
                {
                    return false;
                }
            }

            int index = _segments.FindIndex(s => s.StartAddress > segment.StartAddress);
            _segments.Insert(index < 0 ? _segments.Count : index, segment);
            return true;
        }

        private static ulong End(Segment segment)
        {
            return segment.StartAddress + (ulong)segment.Data.Length;
        }
    }
}
