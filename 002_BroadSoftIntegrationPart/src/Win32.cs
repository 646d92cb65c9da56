/*
 * Platform-invoke declarations for user32 functions used to find windows, read their titles, bring
 * them to the foreground, query system parameters and read the time of last user input.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

internal static class Win32
{

    [DllImport("User32.dll")]
    public static extern Int32 SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a false return happened.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);


    /// <summary>
    /// Sequential layout mirrors the native struct, and Win32 requires cbSize to be set to its size
    /// before GetLastInputInfo is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LASTINPUTINFO
    {
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 cbSize;

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 dwTime;
    }


    [DllImport("user32.dll")]
    public static extern bool GetLastInputInfo(ref LASTINPUTINFO pwi);


    [DllImport("User32.dll")]
    public static extern Int32 ShowWindowAsync(IntPtr windowHandle, Int32 nCmdShow);


    [DllImport("User32.dll")]
    public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    /// <summary>
    /// Writes at most nMaxCount characters, terminator included, so the StringBuilder needs at
    /// least that capacity.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    /// <summary>
    /// Passing a child handle as hwndChildAfter continues the search after that child.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);


}
