/*
 * Declares user32 functions for finding a window by class or title, showing it asynchronously,
 * reading the last input time and calling SystemParametersInfo.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeMethods
{
    [DllImport("User32.dll", EntryPoint = "FindWindow")]
    public static extern IntPtr FindWindow(string className, string windowName);

    [DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
    public static extern int ShowWindowAsync(IntPtr windowHandle, int showCommand);

    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    public static extern bool GetLastInputInfo(ref LastInputInfo lastInputInfo);

    /// <summary>
    /// SetLastError lets callers read the Win32 error code with Marshal.GetLastWin32Error after a
    /// false result.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni);

    /// <summary>
    /// Matches the Win32 LASTINPUTINFO layout: Size must be set to the struct's byte size before
    /// GetLastInputInfo, and Time receives the tick count of the last input.
    /// </summary>
    internal struct LastInputInfo
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint Size;

        [MarshalAs(UnmanagedType.U4)]
        public uint Time;
    }
}
