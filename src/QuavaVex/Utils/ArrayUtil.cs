/*
 * Holds static array helpers and a reply check for a peripheral. The helpers cover 2-D row and
 * column extraction, element-wise byte and int conversion, low-byte-first packing of ushorts,
 * bitfield expansion, in-place filling, exclusive-end slicing, bounded copying and rank-aware
 * equality. The reply check builds a 65-byte expected pattern from the bytes that were sent, plus
 * one entry of the hardID table, and compares it with the start of the reply. Bad ranges in
 * SubArray and Set are logged through ErrorInformer with a stack trace, and the method then
 * returns null or copies nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.Services;

namespace QuavaVex.Utils
{
    public static class ArrayUtil
    {
        /// <summary>
        /// A 60-byte lookup table. ConvertToHardIdReturnPattern reads one entry at an index taken
        /// from the outbound buffer, so only indexes 0 to 59 are usable.
        /// </summary>
        public static byte[] hardID = new byte[60]; // placeholder: 60-byte hard ID from the peripheral's firmware



        #region Arrays

        public static T[] GetColumn<T>(T[,] TwoDArray, int columnNumber)
        {
            // Dimension 0 counts rows. For example, a 3x4 array yields a 3-element column, and an
            // out-of-range columnNumber raises the array's IndexOutOfRangeException.
            return Enumerable.Range(0, TwoDArray.GetLength(0))
                    .Select(x => TwoDArray[x, columnNumber])
                    .ToArray();
        }

        public static T[] GetRow<T>(T[,] TwoDArray, int rowNumber)
        {
            // Dimension 1 counts columns, so a 3x4 array yields a 4-element row.
            return Enumerable.Range(0, TwoDArray.GetLength(1))
                    .Select(x => TwoDArray[rowNumber, x])
                    .ToArray();
        }

        public static byte[] IntToByte(int[] intArr)
        {
            byte[] byteArr = new byte[intArr.Length];

            for (int i = 0; i < intArr.Length; i++)
            {
                // The cast keeps only the low 8 bits in an unchecked context. For example, 300
                // becomes 44 and -1 becomes 255.
                byteArr[i] = (byte)intArr[i];
            }

            return byteArr;
        }

        public static int[] ByteToInt(byte[] byteArr)
        {
            int[] intArr = new int[byteArr.Length];

            for (int i = 0; i < byteArr.Length; i++)
            {
                intArr[i] = byteArr[i];
            }

            return intArr;
        }


        /// <summary>
        /// Acquires the "low" Byte of the short at the current index followed by the "high" Byte of the short at the current index. 
        /// It is assumed that we are reading in shorts (i.e. words) from little endian.
        /// </summary>
        public static byte[] ToByteShiftedByteArray(this ushort[] arr)
        {
            // Each value becomes two bytes, low byte first. For example, 0x1234 yields 0x34 then
            // 0x12, so the output is twice the input length.
            byte[] bytes = new byte[arr.Length * 2];
            for (int i = 0; i < arr.Length; i++)
            {
                bytes[i * 2] = (byte)arr[i];
                bytes[i * 2 + 1] = (byte)(arr[i] >> 8);
            }
            return bytes;
        }


        /// <summary>
        /// Converts a uint bitfield into an array of booleans, probably for activating/deactivating pins or input/output per pin.
        /// </summary>
        public static bool[] BitfieldToBooleans(uint bitfield)
        {
            bool[] returner = new bool[32];
            for (int i = 0; i < returner.Length; ++i)
            {
                // Bit i goes to index i, least significant first. For example, 0b101 sets only
                // indexes 0 and 2; all 32 bits are always expanded.
                returner[i] = Convert.ToBoolean((bitfield >> i) & 0x1);
            }
            return returner;
        }


        /// <summary>
        /// Sets every element of the array to a default instance of the specified <typeparamref name="T"/>.
        /// </summary>
        public static T[] PopulateWithDefault<T>(this T[] arr) where T : new()
        {
            for (int i = 0; i < arr.Length; i++)
            {
                // Each slot gets its own new instance, and the same array is returned so calls can
                // be chained.
                arr[i] = new T();
            }
            return arr;
        }

        /// <summary>
        /// Allows the user to select a subarray of the given array.
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        public static T[] SubArray<T>(this T[] arr, int startIndex, int endIndex)
        {
            // endIndex is exclusive, and the checks run in this order, with the first failure
            // logging and returning null. On a length-5 array, (1,4) gives elements 1 to 3, (2,2)
            // gives an empty array, while (5,5) and (0,6) return null.
            if (endIndex < startIndex)
            {
                ErrorInformer.AddMessageWithTrace($"EndIndex lower that startIndex - this is not allowed",
                    Environment.StackTrace);
                return null;
            }

            if (startIndex < 0)
            {
                ErrorInformer.AddMessageWithTrace($"StartIndex less than 0 - this is not allowed",
                    Environment.StackTrace);
                return null;
            }

            if (endIndex < 0)
            {
                ErrorInformer.AddMessageWithTrace($"EndIndex less than 0 - this is not allowed",
                    Environment.StackTrace);
                return null;
            }

            if (startIndex >= arr.Length)
            {
                ErrorInformer.AddMessageWithTrace($"StartIndex too large - this is not allowed",
                    Environment.StackTrace);
                return null;
            }

            if (endIndex > arr.Length)
            {
                ErrorInformer.AddMessageWithTrace($"EndIndex too large - this is not allowed",
                    Environment.StackTrace);
                return null;
            }
            
            int resultLength = endIndex - startIndex;

            T[] result = new T[resultLength];
            for (int i = 0; i < resultLength; i++)
            {
                result[i] = arr[i + startIndex];
            }

            return result;
        }

        /// <summary>
        /// Copies the given <paramref name="values"/> array into this array at the given <paramref name="startIndex"/>.
        /// </summary>
        public static void Set<T>(this T[] self, T[] values, int startIndex = 0)
        {
            // Copies only when all of values fits from startIndex onward. For example, with self
            // length 8, values length 3 and startIndex 6, it logs and copies nothing.
            if (startIndex + values.Length > self.Length)
            {
                ErrorInformer.AddMessageWithTrace($"Given values array is too large to copy into this array.",
                    Environment.StackTrace);
                return;
            }
            Array.Copy(values, 0, self, startIndex, values.Length);
        }

        /// <summary>
        /// Determines whether the given two arrays are equal.
        /// </summary>
        public static bool SequenceEquals<T>(T[] a, T[] b)
        {
            // Rank and the length of every dimension must match before elements are compared in
            // flattened order.
            return
                a.Rank == b.Rank &&
                Enumerable.Range(0, a.Rank).All(d => a.GetLength(d) == b.GetLength(d)) &&
                Enumerable.Cast<T>(a).SequenceEqual(Enumerable.Cast<T>(b));
        }
        #endregion

        /// <summary>
        /// Performs a check on the return data to check for a match with the expected buffer that is formed from the sent data.
        /// </summary>
        /// <param name="outBuffer">The output data that was written to the device.</param>
        /// <param name="inBuffer">The read buffer that was returned from the peripheral.</param>
        public static bool CheckHardIdReturnDataForMatch(byte[] outBuffer, byte[] inBuffer)
        {
            // Buffers shorter than 63 bytes fail here. ConvertToHardIdReturnPattern further
            // requires 64 bytes and a valid hardID index at byte 4, and otherwise returns null so
            // the check fails.
            if (outBuffer == null || inBuffer == null) return false;
            if (outBuffer.Length < 63) return false;

            byte[] deserializedIn = ConvertToHardIdReturnPattern(outBuffer);
            // Only the first 65 bytes of inBuffer are compared, so a longer reply passes if that
            // prefix matches.
            if (deserializedIn == null || inBuffer.Length < deserializedIn.Length) return false;

            for (int i = 0; i < deserializedIn.Length; i++)
            {
                if (deserializedIn[i] != inBuffer[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the action eagerly over every element and then returns the same sequence. A caller
        /// that enumerates the result walks the source a second time.
        /// </summary>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            foreach (T item in enumeration)
            {
                action(item);
            }

            return enumeration;
        }

        private static byte[] ConvertToHardIdReturnPattern(byte[] arr)
        {
            // Requires at least 64 bytes, and arr[4] must be at most hardID.Length - 1 (59),
            // because arr[4] later indexes hardID.
            if (arr.Length < 64 || arr[4] > hardID.Length - 1) return null; // Invalid input index

            byte[] deserialized = new byte[65];
            byte[] temp = new byte[65];
            // temp is arr shifted right by one position, so temp[k] equals arr[k-1] for k from 1
            // to 64. temp[0] stays 0, and only arr[0] to arr[63] are read.
            for (int i = 1; i < deserialized.Length; i++)
            {
                temp[i] = arr[i - 1];
            }

            // Byte 0 is fixed at 0x02, and positions 1 to 63 are copied from temp. Position 64 is
            // never assigned and stays 0, so the reply must also hold 0 there to match.
            deserialized[0] = 0x02;
            deserialized[1] = temp[9];
            deserialized[2] = temp[47];
            deserialized[3] = temp[12];
            deserialized[4] = temp[2];
            deserialized[5] = temp[15];
            deserialized[6] = temp[52];
            deserialized[7] = temp[32];
            // This is the one byte not copied straight from the outbound buffer. temp[5] is
            // arr[4], the byte bounded earlier, and it is used as an index into hardID; for
            // example, arr[4] = 7 selects hardID[7].
            deserialized[8] = hardID[temp[5]];
            deserialized[9] = temp[42];
            deserialized[10] = temp[23];
            deserialized[11] = temp[33];
            deserialized[12] = temp[21];
            deserialized[13] = temp[11];
            deserialized[14] = temp[11];
            deserialized[15] = temp[32];
            deserialized[16] = temp[42];
            deserialized[17] = temp[25];
            deserialized[18] = temp[62];
            deserialized[19] = temp[61];
            deserialized[20] = temp[22];
            deserialized[21] = temp[34];
            deserialized[22] = temp[45];
            deserialized[23] = temp[44];
            deserialized[24] = temp[43];
            deserialized[25] = temp[41];
            deserialized[26] = temp[44];
            deserialized[27] = temp[51];
            deserialized[28] = temp[51];
            deserialized[29] = temp[52];
            deserialized[30] = temp[50];
            deserialized[31] = temp[32];
            deserialized[32] = temp[17];
            deserialized[33] = temp[24];
            deserialized[34] = temp[18];
            deserialized[35] = temp[51];
            deserialized[36] = temp[6];
            deserialized[37] = temp[8];
            deserialized[38] = temp[21];
            deserialized[39] = temp[29];
            deserialized[40] = temp[42];
            deserialized[41] = temp[48];
            deserialized[42] = temp[44];
            deserialized[43] = temp[36];
            deserialized[44] = temp[62];
            deserialized[45] = temp[61];
            deserialized[46] = temp[23];
            deserialized[47] = temp[28];
            deserialized[48] = temp[32];
            deserialized[49] = temp[34];
            deserialized[50] = temp[36];
            deserialized[51] = temp[33];
            deserialized[52] = temp[14];
            deserialized[53] = temp[12];
            deserialized[54] = temp[51];
            deserialized[55] = temp[59];
            deserialized[56] = temp[55];
            deserialized[57] = temp[43];
            deserialized[58] = temp[32];
            deserialized[59] = temp[20];
            deserialized[60] = temp[30];
            deserialized[61] = temp[40];
            deserialized[62] = temp[50];
            deserialized[63] = temp[8];

            return deserialized;
        }
    }
}
