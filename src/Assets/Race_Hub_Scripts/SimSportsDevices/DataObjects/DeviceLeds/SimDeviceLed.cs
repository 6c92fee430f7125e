/*
 * One device LED's Unity color, which is black until set.
 */
using UnityEngine;

namespace Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds
{
    public class SimDeviceLed
    {
        public Color Color = Color.black;
    }
}
