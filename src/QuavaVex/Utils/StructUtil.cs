/*
 * Marshals packed structs to and from byte arrays through an unmanaged buffer that is always freed
 * in finally. Serialize can truncate its output to a given length. Deserialize reads from an
 * offset and tolerates a short buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace QuavaVex.Utils
{
    public static class StructUtil
    {
        public static byte[] Serialize<T>(T value, int length = 0) where T : struct
        {
            var size = Marshal.SizeOf<T>();
            var bytes = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            // Truncates only when length is positive and smaller than the size. Example: an 8-byte
            // struct with length 4 returns its first 4 bytes.
            return length > 0 && length < size ? bytes[..length] : bytes;
        }

        public static T Deserialize<T>(byte[] buffer, int offset) where T : struct
        {
            var size = Marshal.SizeOf<T>();
            var bytes = new byte[size];
            // Copies only what the buffer holds past the offset. Any remaining struct bytes stay
            // zero.
            Array.Copy(buffer, offset, bytes, 0, Math.Max(0, Math.Min(size, buffer.Length - offset)));
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, ptr, size);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
