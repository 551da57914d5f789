/*
 * Implements the ISystem desktop hooks with shell launches, the registry, the Power Manager,
 * windowing and Win32 calls. Most members stand alone. The only instance state is a waitable timer
 * handle. SetWakeTimer creates it on first use, reuses it on later calls, and closes it when the
 * wake time is cleared. WriteStartWithWindows and StartsWithWindows share the same per-user Run
 * value. Activating the app itself is handed to the callback passed in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Broadcast.Core;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.Win32;
using Microsoft.Windows.System.Power;
using Microsoft.UI.Windowing;

namespace Broadcast.App.Platform;

/// <summary>
/// Windows desktop integration the core asks for: a browser, the Run key,
/// power and battery status, displays, window focus, the Downloads folder,
/// Chrome detection, wake timers and keep-awake.
/// </summary>
internal sealed class WindowsSystem(Action activateApp) : ISystem
{
    public void Open(Uri url)
    {
        // Only web URLs go to the shell; any other scheme returns without starting a process,
        // since shell execution would pass it to whatever handler is registered.
        if (url.Scheme is not ("https" or "http"))
            return;
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "Broadcast Home Recorder";

    /// <summary>
    /// The exe the Run key points at. Under Velopack the running exe lives
    /// in current\, which the next update replaces wholesale, so point at
    /// the launcher stub in the install root instead: stable across
    /// updates, and it starts whatever version is current.
    /// </summary>
    private static string StartupExe
    {
        get
        {
            // Example: root\current\app.exe becomes root\app.exe when that file exists. An exe not
            // inside a folder named current, or one with no stub beside the folder, keeps its own
            // path.
            var self = Environment.ProcessPath!;
            var dir = Path.GetDirectoryName(self)!;
            if (!Path.GetFileName(dir).Equals("current", StringComparison.OrdinalIgnoreCase))
                return self;
            var stub = Path.Combine(Path.GetDirectoryName(dir)!, Path.GetFileName(self));
            return File.Exists(stub) ? stub : self;
        }
    }

    public void SetStartWithWindows(bool on) => WriteStartWithWindows(on);

    /// <summary>
    /// Writes or removes the Run key entry that starts the app in the
    /// background at sign-in.
    /// </summary>
    public static void WriteStartWithWindows(bool on)
    {
        // CreateSubKey opens the key writable and creates it if absent; DeleteValue with false
        // does not throw when the entry is already gone.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)!;
        if (on)
            key.SetValue(RunName, "\"" + StartupExe + "\" --background");
        else
            key.DeleteValue(RunName, false);
    }

    public bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts; a missing key, or a value of another registry type,
            // reads as false.
            return key?.GetValue(RunName) is string;
        }
    }

    /// <summary>
    /// Any supply status other than NotPresent counts as AC power, so Inadequate also reads as
    /// true.
    /// </summary>
    public bool OnACPower
        => Microsoft.Windows.System.Power.PowerManager.PowerSupplyStatus
            != Microsoft.Windows.System.Power.PowerSupplyStatus.NotPresent;

    // Desktops report "not present" for the battery.
    public bool IsLaptop
        => Microsoft.Windows.System.Power.PowerManager.BatteryStatus
            != Microsoft.Windows.System.Power.BatteryStatus.NotPresent;

    public int DisplayCount
    {
        get
        {
            try
            {
                // Clamped to at least 1, and a failure also reports 1, so callers never see zero
                // displays.
                return Math.Max(1, Microsoft.UI.Windowing.DisplayArea.FindAll().Count);
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }

    /// <summary>
    /// Null on machines without a battery, rather than a percentage.
    /// </summary>
    public int? BatteryPercent
        => IsLaptop ? Microsoft.Windows.System.Power.PowerManager.RemainingChargePercent : null;

    public string ComputerName => Environment.MachineName;

    public EngineWindowBounds? SignInWindowBounds()
    {
        // The display under the mouse cursor, or the nearest one, decides where the sign-in window
        // is placed.
        if (!Native.GetCursorPos(out var p))
            return null;
        var area = Microsoft.UI.Windowing.DisplayArea.GetFromPoint(
            new Windows.Graphics.PointInt32(p.X, p.Y),
            Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);
        if (area is null)
            return null;
        // The work area is in physical pixels; the sign-in window is
        // logical, so convert back with the same monitor's DPI.
        double scale = 1;
        // Flag 2 picks the nearest monitor, and DPI type 0 asks for effective DPI. At 144 DPI the
        // scale is 1.5, so a 2880-pixel work area becomes 1920 logical units. If the call fails,
        // the scale stays 1.
        if (Native.GetDpiForMonitor(Native.MonitorFromPoint(p, 2), 0, out var dpiX, out _) == 0
            && dpiX > 0)
            scale = dpiX / 96.0;
        var w = area.WorkArea;
        return SignInWindow.Bounds(w.X / scale, w.Y / scale, w.Width / scale, w.Height / scale);
    }

    public void BringToFront(int pid)
    {
        var found = nint.Zero;
        // Returning true keeps enumerating and false stops, so the first visible, unowned
        // top-level window of the process wins.
        Native.EnumWindows((hwnd, _) =>
        {
            Native.GetWindowThreadProcessId(hwnd, out var owner);
            if (owner != (uint)pid || !Native.IsWindowVisible(hwnd))
                return true;
            if (Native.GetWindow(hwnd, 4) != nint.Zero) // GW_OWNER: skip owned dialogs
                return true;
            found = hwnd;
            return false;
        }, 0);
        if (found == nint.Zero)
            return;
        // Lets the target process take the foreground, then restores the window if it is minimized
        // before raising it.
        Native.AllowSetForegroundWindow((uint)pid);
        Native.ShowWindow(found, 9); // SW_RESTORE
        Native.SetForegroundWindow(found);
    }

    public void ActivateApp() => activateApp();

    public string? DownloadsFolder
    {
        get
        {
            // A non-zero HRESULT falls back to Downloads under the user profile. On success the
            // shell-allocated string is freed in finally, even if conversion throws.
            if (Native.SHGetKnownFolderPath(Native.FOLDERID_Downloads, 0, default, out var path) != 0)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
            try
            {
                return Marshal.PtrToStringUni(path);
            }
            finally
            {
                Native.CoTaskMemFree(path);
            }
        }
    }

    public void Reveal(string file)
    {
        if (!File.Exists(file))
            return;
        // ArgumentList passes /select, and the path as separate arguments, quoting each as needed,
        // so paths with spaces reach explorer intact.
        Process.Start(new ProcessStartInfo("explorer.exe")
        {
            ArgumentList = { "/select,", file },
            UseShellExecute = false,
        });
    }

    /// <summary>
    /// Checks the machine-wide and per-user program roots for Google\Chrome\Application\chrome.exe;
    /// roots whose environment variable is unset are dropped by OfType.
    /// </summary>
    public bool ChromeInstalled()
        => new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles"),
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetEnvironmentVariable("LOCALAPPDATA"),
        }.OfType<string>().Any(root => File.Exists(
            Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe")));

    /// <summary>
    /// Waitable timer handle; zero means no timer exists yet or it has been closed.
    /// </summary>
    private nint wakeTimer;
    private const uint TIMER_ALL_ACCESS = 0x001F0003;

    public void SetWakeTimer(DateTimeOffset? at)
    {
        if (at is null)
        {
            if (wakeTimer != nint.Zero)
            {
                Native.CancelWaitableTimer(wakeTimer);
                Native.CloseHandle(wakeTimer);
                wakeTimer = nint.Zero;
            }
            return;
        }
        // The timer is created once and reused, so a new time just re-arms the same handle. If
        // creation fails, the request is dropped and the next call tries again.
        if (wakeTimer == nint.Zero)
            wakeTimer = Native.CreateWaitableTimerEx(0, null, 0, TIMER_ALL_ACCESS);
        if (wakeTimer == nint.Zero)
            return;
        // A positive due time is an absolute UTC FILETIME; the final true asks the timer to wake
        // the system from sleep.
        var due = at.Value.ToUniversalTime().ToFileTime();
        Native.SetWaitableTimer(wakeTimer, in due, 0, 0, 0, true);
    }

    public void SetKeepAwake(bool on)
    {
        const uint Continuous = 0x80000000;
        const uint SystemRequired = 0x00000001;
        // ES_CONTINUOUS alone clears an earlier system-required request; the setting belongs to
        // the calling thread.
        Native.SetThreadExecutionState(on ? Continuous | SystemRequired : Continuous);
    }
}
