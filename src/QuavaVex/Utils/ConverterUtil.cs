/*
 * Converts between 0–255 System.Drawing colors and 0–1 Unity colors. Alpha is forced to 1 going to
 * Unity and dropped coming back.
 */
using System;

namespace QuavaVex.Utils
{
    public static class ConverterUtil
    {
        public static UnityEngine.Color ConvertSystemColorToUnityColor(System.Drawing.Color color)
        {
            return new UnityEngine.Color(color.R / 255f, color.G / 255f, color.B / 255f, 1f);
        }

        public static System.Drawing.Color ConvertUnityColorToSystemColor(UnityEngine.Color color)
        {
            return System.Drawing.Color.FromArgb(ToChannel(color.r), ToChannel(color.g), ToChannel(color.b));
        }

        /// <summary>
        /// Rounds before clamping. MathF.Round rounds halves to even, so 0.5 * 255 = 127.5 becomes
        /// 128.
        /// </summary>
        private static int ToChannel(float value) => Math.Clamp((int)MathF.Round(value * 255f), 0, 255);
    }
}
