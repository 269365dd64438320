/*
 * Wraps the user32 window-long calls so callers use one pointer-sized signature in both 32-bit and
 * 64-bit processes, choosing the entry point by IntPtr.Size.
 */
using System;
using System.Runtime.InteropServices;

namespace ATI.ACE.LOG.Foundation
{
    /// <summary>
    /// Calls into user32.dll; a 32-bit process has no ...Ptr entry points, so it calls
    /// GetWindowLong and SetWindowLong.
    /// </summary>
    public static class User32APIs
    {
        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size == 8)
                return GetWindowLongPtr64(hWnd, nIndex);
            // In a 32-bit process the int result is widened into an IntPtr.
            return new IntPtr(GetWindowLong32(hWnd, nIndex));
        }

        public static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size == 8)
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            // IntPtr is 4 bytes on this path, so ToInt32 always fits and cannot overflow.
            return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        }

        /// <summary>
        /// EntryPoint binds each private name to the export it names, so the four declarations
        /// reach distinct functions.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    }
}
