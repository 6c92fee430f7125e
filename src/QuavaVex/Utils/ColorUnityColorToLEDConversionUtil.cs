/*
 * Raises each channel, clamped to 0–1, to the power 2.2, leaving alpha unchanged. Example: 0.5
 * becomes about 0.218.
 */
using System;

namespace QuavaVex.Utils
{
    public static class ColorUnityColorToLEDConversionUtil
    {
        private const float Gamma = 2.2f;

        public static UnityEngine.Color GetLEDColor(UnityEngine.Color color)
        {
            return new UnityEngine.Color(ToLed(color.r), ToLed(color.g), ToLed(color.b), color.a);
        }

        private static float ToLed(float channel) => MathF.Pow(Math.Clamp(channel, 0f, 1f), Gamma);
    }
}
