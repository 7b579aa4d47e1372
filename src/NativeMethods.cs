/*
 * Declares the Win32 calls and constants used to signal an already running instance.
 */
using System;
using System.Runtime.InteropServices;

namespace drarotix.app
{
    class NativeMethods
    {
        public const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// The same string yields the same message ID in every process, so separate instances agree
        /// on it.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME_COR");

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")]
        public static extern int RegisterWindowMessage(string message);
    }
}
