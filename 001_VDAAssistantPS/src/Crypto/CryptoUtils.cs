/*
 * Wipes sensitive bytes: one helper overwrites the memory behind a pinned handle with zeros and
 * then frees the handle, the other clears a byte array and nulls the caller's variable.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace VDAAssistant.PS.Crypto
{
    class CryptoUtils
    {
        
        internal static void FreeGCHandleAndZeroMemory(GCHandle gcHandle, int length)
        {
            if (gcHandle.IsAllocated)
            {
                IntPtr unmanagedDataPtr = gcHandle.AddrOfPinnedObject();
                // Re-initialize the thing you allocated
                byte[] tempBuffer = new byte[length];
                // Writes length zero bytes starting at the pinned address, so length must not
                // exceed the pinned object's size in bytes.
                Marshal.Copy(tempBuffer, 0, unmanagedDataPtr, tempBuffer.Length);

                unmanagedDataPtr = IntPtr.Zero;
                Zeroize(ref tempBuffer);
                gcHandle.Free();
            }
        }

        internal static void Zeroize(ref byte[] byteArray)
        {
            if (byteArray != null)
            {
                Array.Clear(byteArray, 0, byteArray.Length);
                byteArray = null;
            }
        }
    }
}
