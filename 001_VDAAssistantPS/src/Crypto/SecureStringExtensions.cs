/*
 * Extension methods that copy a SecureString's contents into a managed string or char array
 * through a temporary unmanaged Unicode buffer, which is zeroed and freed in a finally block
 * whether or not the copy succeeds.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace VDAAssistant.PS.Crypto
{
    public static class SecureStringExtensions
    {

        public static void Unpack(this SecureString secureString, out string output)
        {
            IntPtr pSecret = Marshal.SecureStringToCoTaskMemUnicode(secureString);
            if (pSecret == IntPtr.Zero)
            {
                // This might be a critical error, fail fast & don't Zero-out the memory
                throw new ArgumentNullException("Unable to allocate internal buffers");
            }

            try
            {
                output = Marshal.PtrToStringUni(pSecret);
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(pSecret);
                pSecret = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Copies exactly length UTF-16 characters from the buffer; the caller chooses length,
        /// which should not exceed the secure string's Length, and a length of zero gives an empty
        /// array.
        /// </summary>
        public static void Unpack(this SecureString secureString, out char[] output, int length)
        {
            IntPtr pSecret = Marshal.SecureStringToCoTaskMemUnicode(secureString);
            if (pSecret == IntPtr.Zero)
            {
                // This might be a critical error, fail fast & don't Zero-out the memory
                throw new ArgumentNullException("Unable to allocate internal buffers");
            }

            try
            {
                output = new char[length];
                Marshal.Copy(pSecret, output, 0, length);
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(pSecret);
                pSecret = IntPtr.Zero;
            }
        }
    }
}
