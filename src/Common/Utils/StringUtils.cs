using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Common.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Hands the action the UTF-8 bytes of the secure string and wipes them afterwards, also
        /// when the action throws.
        /// </summary>
        public static void ProcessSecureString(SecureString secureString, Action<byte[]> action)
        {
            IntPtr unmanaged = IntPtr.Zero;
            char[] chars = new char[secureString.Length];
            byte[] bytes = null;
            try
            {
                unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                Marshal.Copy(unmanaged, chars, 0, chars.Length);
                bytes = Encoding.UTF8.GetBytes(chars);
                action(bytes);
            }
            finally
            {
                if (unmanaged != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
                Array.Clear(chars, 0, chars.Length);
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }
    }
}
