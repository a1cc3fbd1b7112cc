using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixderix.SecureData.Enterprise.SqlClr
{
    /// <summary>
    /// Marshals a managed string to a NUL-terminated UTF-8 string and back; null stays null.
    /// Native data, whether allocated here or handed out by the native library with malloc,
    /// is freed with Marshal.FreeHGlobal.
    /// </summary>
    internal class UTF8String : ICustomMarshaler
    {
        private static readonly UTF8String Instance = new UTF8String();

        public static ICustomMarshaler GetInstance(String cookie)
        {
            return Instance;
        }

        public IntPtr MarshalManagedToNative(Object managedObj)
        {
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }
            byte[] bytes = Encoding.UTF8.GetBytes((String)managedObj);
            IntPtr native = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            Marshal.WriteByte(native, bytes.Length, 0);
            return native;
        }

        public Object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
            {
                return null;
            }
            int length = 0;
            while (Marshal.ReadByte(pNativeData, length) != 0)
            {
                length++;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy(pNativeData, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeHGlobal(pNativeData);
        }

        public void CleanUpManagedData(Object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}
