/*
 * Each method returns a new packet: report id 0x02 followed by a command byte. SetFactoryDefaults
 * adds a type byte, and SetProductSerial appends the serial bytes unchanged.
 */
using System.Linq;

namespace QuavaVex.Utils
{
    public static class GeneralFunctionsUtilPIC
    {
        public static byte[] SaveAllSettingsDataPackage() => new byte[] { 0x02, 0x05 };

        public static byte[] SetFactoryDefaults(byte deviceDefaultType) => new byte[] { 0x02, 0x06, deviceDefaultType };

        public static byte[] SetProductSerial(byte[] serial) => new byte[] { 0x02, 0x07 }.Concat(serial).ToArray();

        public static byte[] GetProductSerial() => new byte[] { 0x02, 0x08 };

        public static byte[] GetFactoryDefaults() => new byte[] { 0x02, 0x09 };

        public static byte[] RebootDevice() => new byte[] { 0x02, 0x0A };

        /// <summary>
        /// Sent by both the pedal and the wheel when entering bootloader mode.
        /// </summary>
        public static byte[] RebootToBootloader() => new byte[] { 0x02, 0x0B };
    }
}
