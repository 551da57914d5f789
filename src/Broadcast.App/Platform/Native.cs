/*
 * Declares, through P/Invoke, the user32, shcore, shell32, ole32, kernel32, dwmapi and uxtheme
 * entry points the app calls, with the POINT layout and EnumWindows callback they need. Under
 * Win32 rules a timer handle from CreateWaitableTimerEx is released with CloseHandle, and the
 * string from SHGetKnownFolderPath with CoTaskMemFree. AllowDarkMenus is the only member with a
 * body, and it tolerates Windows builds that lack its two ordinals.
 */
using System;
using System.Runtime.InteropServices;

namespace Broadcast.App.Platform;

/// <summary>The Win32 calls the app makes, declared once.</summary>
internal static class Native
{
    /// <summary>
    /// Sequential layout lays out X then Y as two 32-bit fields, matching the Win32 POINT that
    /// GetCursorPos fills and MonitorFromPoint takes by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The callback returns true to keep EnumWindows going and false to stop it early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>The user's Downloads folder.</summary>
    public static readonly Guid FOLDERID_Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// SetLastError lets a failed call's Win32 error be read afterwards with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT point, uint flags);

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// Returns an HRESULT; on success path points to a string allocated by COM that must be freed
    /// with CoTaskMemFree.
    /// </summary>
    [DllImport("shell32.dll")]
    public static extern int SHGetKnownFolderPath(in Guid folder, uint flags, nint token, out nint path);

    [DllImport("ole32.dll")]
    public static extern void CoTaskMemFree(nint memory);

    /// <summary>
    /// Binds the wide-character export by name; name may be null for an unnamed timer, and a zero
    /// handle means failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWaitableTimerEx(nint attributes, string? name, uint flags, uint access);

    /// <summary>Due time in FILETIME units; <paramref name="resume"/> wakes the PC from sleep.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetWaitableTimer(nint timer, in long dueTime, int period, nint completion, nint argument, bool resume);

    [DllImport("kernel32.dll")]
    public static extern bool CancelWaitableTimer(nint timer);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Returns the previous flags, or zero when the call fails.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint SetThreadExecutionState(uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegisterApplicationRestart(string commandLine, int flags = 0);

    /// <summary>
    /// value is passed by reference, and size must be its byte count, which is 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, in int value, int size);

    /// <summary>
    /// Bound by ordinal; if that ordinal is absent, the first call throws
    /// EntryPointNotFoundException, which AllowDarkMenus catches.
    /// </summary>
    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    private static extern int SetPreferredAppMode(int mode);

    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    private static extern void FlushMenuThemes();

    /// <summary>Lets the tray's Win32 menus follow the dark theme. Best-effort: the ordinals are
    /// undocumented, and a Windows without them keeps light menus.</summary>
    public static void AllowDarkMenus()
    {
        // Both calls share one try, so if the first ordinal is missing the second is skipped too;
        // only the two binding errors are swallowed, and any other exception still propagates.
        try
        {
            // The mode is set first so that FlushMenuThemes then refreshes the menus under it.
            SetPreferredAppMode(1); // AllowDark
            FlushMenuThemes();
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
    }
}
