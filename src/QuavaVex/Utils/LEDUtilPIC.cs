/*
 * Builds LED packets with report id 0x02, then the command byte and RGB payload.
 */
namespace QuavaVex.Utils
{
    public static class LEDUtilPIC
    {
        public static byte[] CreateSetRGBDataPackage(System.Drawing.Color color, int onlySave)
            => new byte[] { 0x02, 0x12, color.R, color.G, color.B, (byte)onlySave };

        public static byte[] CreateGetRGBBrightnessDataPackage() => new byte[] { 0x02, 0x13 };
    }
}
