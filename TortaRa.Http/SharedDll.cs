/*
 * Wraps a native library that is loaded on each call. GetValue copies the input into a buffer
 * whose address is read from an exported symbol, calls the exported ProcessData with the length,
 * and copies the same number of bytes back before unloading. The two GetValueFrom overloads
 * convert between ASCII text and bytes around that call, so the output length always equals the
 * input length.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
namespace TortaRa.Http
{
    internal static class SharedDll
    {
        /// <summary>
        /// Cdecl with one 32-bit count argument, matching how ProcessData is invoked below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void ProcessData(UInt32 dwCount);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll")]
        static extern int GetLastError();

        public static string GetValueFrom(byte[] data)
        {
            // ASCII decoding turns any byte above 127 into '?'.
            return Encoding.ASCII.GetString(GetValue(data));
        }


        public static byte[] GetValueFrom(string data)
        {
            // Characters outside ASCII become '?' before they reach the native routine.
            return GetValue(Encoding.ASCII.GetBytes(data));
        }

        static byte[] GetValue(byte[] bytes)
        {
            // A zero handle skips the try block, and the Win32 error from the failed load is
            // thrown as Win32Exception.
            IntPtr Handle = LoadLibrary("TortaRa.Shared.dll");
            if (Handle != IntPtr.Zero)
            {
                try
                {
                    IntPtr arrayPointer = GetProcAddress(Handle, "nEvviRioAccountsShared");
                    arrayPointer = GetProcAddress(Handle, "Test");
                    IntPtr fooPointer = GetProcAddress(Handle, "ProcessData");

                    // ReadIntPtr reads the pointer stored at the exported symbol, and the input is
                    // copied into the memory it points to, which must hold at least bytes.Length
                    // bytes.
                    Marshal.Copy(bytes, 0, Marshal.ReadIntPtr(arrayPointer), bytes.Length);
                    // Create an instance of the delegate class
                    ProcessData testfunction = (ProcessData)Marshal.GetDelegateForFunctionPointer(fooPointer, typeof(ProcessData));
                    testfunction((uint)bytes.Length);

                    byte[] returnBytes = new byte[bytes.Length];
                    Marshal.Copy(Marshal.ReadIntPtr(arrayPointer), returnBytes, 0, returnBytes.Length);
                    return returnBytes;
                }
                finally
                {
                    // Unloading in finally releases the library even when a copy or the native
                    // call throws.
                    FreeLibrary(Handle);
                }
            }
            throw new Win32Exception(GetLastError());
        }
    }
}
