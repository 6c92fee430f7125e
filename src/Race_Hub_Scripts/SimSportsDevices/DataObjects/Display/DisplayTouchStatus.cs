/*
 * Tracks a display's latest touch state and coordinates, clamped to its resolution, and reports
 * whether a new reading changed anything.
 */
using System;
using System.Numerics;
using QuavaVex.SimSportsDevices.SharedResources;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Display
{
    public class DisplayTouchStatus
    {
        private readonly ushort maxX;
        private readonly ushort maxY;

        public DisplayTouchStatus(Vector2 resolution)
        {
            // The largest valid coordinate is the resolution minus one, floored at zero, so a
            // width of 800 gives 799 and a width of 0 gives 0.
            maxX = (ushort)Math.Max(resolution.X - 1, 0);
            maxY = (ushort)Math.Max(resolution.Y - 1, 0);
        }

        public bool Touched { get; private set; }
        public ushort X { get; private set; }
        public ushort Y { get; private set; }

        public bool SetDataFromTouchStatus(USB_TOUCH_STATUS_TYPE touchStatus)
        {
            bool touched = touchStatus.Touched != 0;
            bool changed = touched != Touched;
            Touched = touched;
            // Coordinates are evaluated first, so they update even when only the touched flag
            // changed; returns true if either changed.
            return SetTouchCoordinates(touchStatus.X, touchStatus.Y) || changed;
        }

        public bool SetTouchCoordinates(ushort x, ushort y)
        {
            // Out-of-range input is clamped, so x = 900 on an 800-wide display stores 799.
            x = Math.Min(x, maxX);
            y = Math.Min(y, maxY);
            if (x == X && y == Y)
            {
                return false;
            }
            X = x;
            Y = y;
            return true;
        }
    }
}
