/*
 * Declares P/Invoke signatures for User32 window messaging and Kernel32 restart registration,
 * along with a flags enum for restart restrictions.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Shell.Foundation
{
	/// <summary>
	///  The native methods class for making native calls
	/// </summary>
	[ExcludeFromCodeCoverage]
	class NativeMethods
    {
        /// <summary>
        /// The values are bit flags that can be combined, e.g. NotOnCrash | NotOnHang gives 3.
        /// </summary>
        [Flags]
        public enum RestartRestrictions
        {
            None  = 0,
            NotOnCrash = 1,
            NotOnHang = 2,
            NotOnPatch = 4,
            NotOnReboot = 8
        }

        /// <summary>
        /// Win32 treats this handle as "all top-level windows" when it is used as a message target.
        /// </summary>
        public static IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// Gives the same message id to every process that registers the same string, and returns 0
        /// on failure.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// SendMessage blocks until the target window has handled the message, while PostMessage
        /// only queues it and returns.
        /// </summary>
        [DllImport("User32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("User32.dll")]
		public static extern IntPtr PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// The flags are passed as a plain int, so RestartRestrictions values must be cast. The
        /// return value is an HRESULT, where 0 means success.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, PreserveSig=true)]
        public static extern int RegisterApplicationRestart(
               string commandLineArgs,
               int /* RestartRestrictions */ flags);

        [DllImport("kernel32.dll")]
        public static extern int UnregisterApplicationRestart();
    }
}
