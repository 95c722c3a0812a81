using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dravitix;

/// <summary>Starts this program again, and finds the window of a run that is already open.</summary>
public static class AppLauncher
{
    /// <summary>Starts this program again with the given arguments.</summary>
    public static void Launch(string[] args)
    {
        var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        Process.Start(info)?.Dispose();
    }

    /// <summary>Brings the open manager forward, or starts one.</summary>
    public static void OpenManager()
    {
        if (!BringForward(FileLock.Holder(FileLock.ManagerPath(Engine.DataDir)))) Launch(["--manager"]);
    }

    /// <summary>Restores and activates the main window of the given process. False when it has none.</summary>
    public static bool BringForward(int? pid)
    {
        if (pid is not { } id) return false;
        try
        {
            using var process = Process.GetProcessById(id);
            var window = process.MainWindowHandle;
            if (window == IntPtr.Zero) return false;
            ShowWindow(window, 9);   // SW_RESTORE
            return SetForegroundWindow(window);
        }
        catch (ArgumentException) { return false; }
    }

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
}
