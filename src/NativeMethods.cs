/*
 * Declares kernel32's LoadLibrary and GetProcAddress, to load a native library and find its
 * functions by name.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyShot11SwAddIn
{
    static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
    }
}
