using System;
using System.Runtime.InteropServices;

namespace Ixderix.SecureData.Enterprise.SqlClr
{
    /// <summary>
    /// String checks and conversions shared by the library's classes.
    /// </summary>
    internal static class Utilities
    {
        internal static bool IsNull(String s)
        {
            return s == null;
        }

        internal static bool IsEmpty(String s)
        {
            return s != null && s.Length == 0;
        }

        /// <exception cref="VeException">If the value is null or empty.</exception>
        internal static void EnsureNotNullOrEmpty(String value, String name)
        {
            if (String.IsNullOrEmpty(value))
            {
                throw new VeException(String.Format(ErrorStrings.CannotBeNullOrEmpty, name));
            }
        }

        /// <summary>
        /// Returns what a ToString shows in place of a password or secret.
        /// </summary>
        internal static String GetScrubbedData(String s)
        {
            return s == null ? null : "********";
        }

        /// <summary>
        /// Null-safe ordinal string equality.
        /// </summary>
        internal static bool IsEqual(String a, String b)
        {
            return String.Equals(a, b);
        }

        internal static String Concat(String[] values, char separator)
        {
            return String.Join(separator.ToString(), values);
        }

        /// <summary>
        /// Copies a native array of <paramref name="count"/> unsigned integers.
        /// </summary>
        internal static uint[] CLRUnsignedIntegerArrayFromNativeArray(IntPtr nativeArray, uint count)
        {
            uint[] values = new uint[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = (uint)Marshal.ReadInt32(nativeArray, i * sizeof(uint));
            }
            return values;
        }
    }
}
