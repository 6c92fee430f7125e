using System;

namespace QuavaVex.Utils
{
    /// <summary>
    /// Builds the raw HID command byte arrays for the pedal's analog functions. Every builder
    /// returns null when its pin check fails.
    /// </summary>
    public static class AnalogUtilPIC
    {
        private static int ONE_INDEXED = 1;
        private static int ZERO_INDEXED = 0;

        /// <summary>
        /// pinNum is only validated, never written. The package is an exact copy of commands, so
        /// callers must already include any pin byte. Pins below indexing are rejected, so
        /// one-indexed builders reject pin 0.
        /// </summary>
        private static byte[] CreateCommandPackage(int indexing, int pinNum, params byte[] commands)
        {
            if (pinNum < indexing) { return null; }
            if (commands == null || commands.Length == 0) { return null; }

            byte[] package = new byte[commands.Length];

            for (int packageIndex = 0; packageIndex < commands.Length; packageIndex++)
            {
                package[packageIndex] = commands[packageIndex];
            }

            return package;
        }
        /// <summary>
        /// Big-endian: 0x1234 becomes {0x12, 0x34}.
        /// </summary>
        private static byte[] Convert16BitToBytes(ushort value) => new byte[] { (byte)(value >> 8), (byte)(value & 0xFF) };

        /// <summary>
        /// Provides the HID command package to get the Analog Output mode of the specified pin. The pin number will help determine which analog index we are interested in.
        /// </summary>
        /// <param name="pinNum">The pin number that we are interested in (i.e. the index of the flash we are interested in).</param>
        /// <returns>A byte array where the second element allows one to determine the analog mode for the specified pin.</returns>
        public static byte[] CreateGetAnalogmodeDataPackage(int pinNum)
            => CreateCommandPackage(ONE_INDEXED, pinNum, 0x02, 0x31, 0x06, (byte)pinNum);
        /// <summary>
        /// Provides the HID command package to set the Analog Output mode of the specified pin to the specified "mode". The pin number will 
        /// help determine which analog index we are sending the command to.
        /// </summary>
        /// <param name="pinNum">The pin number that we are interested in (i.e. the index of the flash we are interested in)</param>
        /// <param name="mode">The analog mode for the given analog pin - this should be 0 for PWM, 1 for USB, and 2 for PPM.</param>
        /// <returns>A byte array to be serialized and sent to the device to set the given PWM pin to the specified analog mode.</returns>
        public static byte[] CreateSetAnalogDataPackage(int pinNum, int mode)
            => CreateCommandPackage(ONE_INDEXED, pinNum, 0x02, 0x30, 0x06, (byte)pinNum, (byte)mode);
        /// <summary>
        /// Provides the HID command package to get the current analog values from the device.
        /// </summary>
        /// <returns>A byte array containing the HID command package to be serialized and sent to the pedal device to retrieve the current analog values.</returns>
        public static byte[] CreateGetAnalogInputsDataPackage() => CreateCommandPackage(ZERO_INDEXED, 0, 0x02, 0x31, 0x10, 0x03);
        /// <summary>
        /// Provides the HID command package to get the current extended analog values from the device.
        /// </summary>
        /// <returns>A byte array containing the HID command package to be serialized and sent to the pedal device to retrieve the current extended analog values.</returns>
        public static byte[] CreateGetAnalogInputExtendedDataPackage() => CreateCommandPackage(ZERO_INDEXED, 0, 0x02, 0x31, 0x10, 0x04);
        /// <summary>
        /// Provides the HID command package to get the maximum calibration value from the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose calibration values will be returned.</param>
        /// <returns>A byte array to be serialized and sent to the device to get the maximum calibration value of the given analog index.</returns>
        public static byte[] CreateGetCalibrationMaxDataPackage(int pinNum) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x31, 0x03, (byte)pinNum);
        /// <summary>
        /// Provides the HID command package to get the minimum calibration value from the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose calibration values will be returned.</param>
        /// <returns>A byte array to be serialized and sent to the device to get the minimum calibration value of the given analog index.</returns>
        public static byte[] CreateGetCalibrationMinDataPackage(int pinNum) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x31, 0x04, (byte)pinNum);
        /// <summary>
        /// Provides the HID command package to get the maximum deadzone value from the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose deadzone values will be returned.</param>
        /// <returns>A byte array to be serialized and sent to the device to get the maximum deadzone value of the given analog index.</returns>
        public static byte[] CreateGetDeadzoneMaxDataPackage(int pinNum) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x31, 0x0B, (byte)pinNum);
        /// <summary>
        /// Provides the HID command package to get the minimum deadzone value from the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose deadzone values will be returned.</param>
        /// <returns>A byte array to be serialized and sent to the device to get the minimum deadzone value of the given analog index.</returns>
        public static byte[] CreateGetDeadzoneMinDataPackage(int pinNum) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x31, 0x0C, (byte)pinNum);
        /// <summary>
        /// Provides the HID command package to get the maximum calibration, minimum calibration, maximum deadzone, and minimum deadzone values from the 
        /// flash for the specified pin number's index in one go.
        /// </summary>
        /// <param name="pinNum">The pin number whose values will be returned.</param>
        /// <returns>A byte array to be serialized and sent to the device to get the maximum calibration, minimum calibration, maximum deadzone, and minimum deadzone values ... all at once.</returns>
        public static byte[] CreateGetCalibrationsAndDeadzonesDataPackage(int pinNum) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x31, 0x0D, (byte)pinNum);
        /// <summary>
        /// Provides the HID command package to set the maximum calibration value in the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose values will be set.</param>
        /// <param name="value">The maximum calibration value to be set.</param>
        /// <returns>A byte array to be serialized and sent to the device to set the maximum calibration value of the given analog index.</returns>
        public static byte[] CreateSetCalibrationMaxDataPackage(int pinNum, ushort value)
        {
            byte[] valueBytes = Convert16BitToBytes(value);
            // The 16-bit value follows the pin byte, high byte first, for 6 bytes in all. The same
            // layout applies to the other single-value setters below.
            return CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x30, 0x03, (byte)pinNum, valueBytes[0], valueBytes[1]);
        }
        /// <summary>
        /// Provides the HID command package to set the minimum calibration value in the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose values will be set.</param>
        /// <param name="value">The minimum calibration value to be set.</param>
        /// <returns>A byte array to be serialized and sent to the device to set the minimum calibration value of the given analog index.</returns>
        public static byte[] CreateSetCalibrationMinDataPackage(int pinNum, ushort value)
        {
            byte[] valueBytes = Convert16BitToBytes(value);
            return CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x30, 0x04, (byte)pinNum, valueBytes[0], valueBytes[1]);
        }
        /// <summary>
        /// Provides the HID command package to set the maximum deadzone value in the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose values will be set.</param>
        /// <param name="value">The maximum deadzone value to be set.</param>
        /// <returns>A byte array to be serialized and sent to the device to set the maximum deadzone value of the given analog index.</returns>
        public static byte[] CreateSetDeadzoneMaxDataPackage(int pinNum, ushort value)
        {
            byte[] valueBytes = Convert16BitToBytes(value);
            return CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x30, 0x0B, (byte)pinNum, valueBytes[0], valueBytes[1]);
        }
        /// <summary>
        /// Provides the HID command package to set the minimum deadzone value in the flash for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose values will be set.</param>
        /// <param name="value">The minimum deadzone value to be set.</param>
        /// <returns>A byte array to be serialized and sent to the device to set the minimum deadzone value of the given analog index.</returns>
        public static byte[] CreateSetDeadzoneMinDataPackage(int pinNum, ushort value)
        {
            byte[] valueBytes = Convert16BitToBytes(value);
            return CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x30, 0x0C, (byte)pinNum, valueBytes[0], valueBytes[1]);
        }
        /// <summary>
        /// Provides the HID command package to set the maximum calibration, minimum calibration, maximum deadzone, and minimum deadzone values from the 
        /// flash for the specified pin number's index in one go.
        /// </summary>
        /// <param name="pinNum">The pin number whose values will be set.</param>
        /// <param name="calibrationMax">The maximum calibration value to be set.</param>
        /// <param name="calibrationMin">The minimum calibration value to be set.</param>
        /// <param name="deadzoneMax">The maximum deadzone value to be set.</param>
        /// <param name="deadzoneMin">The minimum deadzone value to be set.</param>
        /// <param name="responseCurveActive">Whether or not the response curve is active.</param>
        /// <returns>A byte array to be serialized and sent to the device to set the maximum calibration, minimum calibration, maximum deadzone, and minimum deadzone values ... all at once.</returns>
        public static byte[] CreateSetCalibrationsAndDeadzonesDataPackage(int pinNum, ushort calibrationMax, ushort calibrationMin, ushort deadzoneMax, ushort deadzoneMin, bool responseCurveActive)
        {
            byte[] calMaxBytes = Convert16BitToBytes(calibrationMax);
            byte[] calMinBytes = Convert16BitToBytes(calibrationMin);
            byte[] dzMaxBytes = Convert16BitToBytes(deadzoneMax);
            byte[] dzMinBytes = Convert16BitToBytes(deadzoneMin);

            // The four values go in this order: calibration max, calibration min, deadzone max,
            // deadzone min. Each is big-endian, followed by the curve flag as 0 or 1, for 13 bytes
            // in total. For example, calibrationMax 1000 is sent as 0x03, 0xE8.
            return CreateCommandPackage(ZERO_INDEXED,
                pinNum,
                0x02, 0x30, 0x0D, (byte)pinNum, calMaxBytes[0], calMaxBytes[1], calMinBytes[0], calMinBytes[1], dzMaxBytes[0], dzMaxBytes[1], dzMinBytes[0], dzMinBytes[1], Convert.ToByte(responseCurveActive));
        }
        /// <summary>
        /// Provides the HID command package to set a response curve value for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose response curve values will be set.</param>
        /// <param name="valueCurveIndex">The index in the response curve to act as the input for the value.</param>
        /// <param name="valueOutput">The output value for the given index, limited to 0 - 100.</param>
        public static byte[] CreateSetResponseCurveValueDataPackage(int pinNum, int valueCurveIndex, int valueOutput)
        {
            // The output is clamped to 0..100 before the byte cast, so 150 is sent as 100 and -5
            // as 0. valueCurveIndex is not clamped, only truncated to a byte.
            if (valueOutput < 0)
            {
                valueOutput = 0;
            }
            else if (valueOutput > 100)
            {
                valueOutput = 100;
            }
            return CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x30, 0x0F, (byte)pinNum, (byte)valueCurveIndex, (byte)valueOutput);
        }
        /// <summary>
        /// Provides the HID command package to get a chunk of response curve values for the specified pin number's index.
        /// </summary>
        /// <param name="pinNum">The pin number whose response curve values will be returned.</param>
        /// <param name="startIndex">The index in the response curve to act as the start index for the chunk.</param>
        /// <param name="chunkSize">How many units should be returned starting from the start index.</param>
        public static byte[] CreateGetResponseCurveChunkValuesDataPackage(int pinNum, int startIndex, int chunkSize) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x31, 0x0F, (byte)pinNum, (byte)startIndex, (byte)chunkSize);
        /// <summary>
        /// Provides the HID command package to set whether the response curve is active.
        /// </summary>
        /// <param name="pinNum">The pin number to get the active state for.</param>
        /// <param name="active">True to set as active, false otherwise.</param>
        public static byte[] CreateSetResponseCurveActiveStateDataPackage(int pinNum, bool active) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x30, 0x0E, (byte)pinNum, Convert.ToByte(active));
        /// <summary>
        /// Provides the HID command package to get whether the response curve is active.
        /// </summary>
        /// <param name="pinNum">The pin number to get the active state for.</param>
        public static byte[] CreateGetResponseCurveActiveStateDataPackage(int pinNum) => CreateCommandPackage(ZERO_INDEXED, pinNum, 0x02, 0x31, 0x0E, (byte)pinNum);
        /// <summary>
        /// Provides the HID command package to set the global analog sensitivity in the device's flash.
        /// </summary>
        /// <param name="sensitivity">The sensitivity number (from 0 still to 4 very sensitive) that will be stored in flash.</param>
        /// <returns>A byte array to be serialized and sent to the device to set the global analog sensitivity value.</returns>
        public static byte[] CreateSetAnalogSensitivityDataPackage(byte sensitivity) => CreateCommandPackage(ZERO_INDEXED, 0, 0x02, 0x30, 0x01, sensitivity);
        /// <summary>
        /// Provides the HID command package to get whether the clutch is connected.
        /// </summary>
        public static byte[] CreateGetPeripheralConnectionStateDataPackage() => CreateCommandPackage(ZERO_INDEXED, 0, 0x02, 0x42);
    }
}
