using System.Windows;

namespace Dravitix;

/// <summary>The start: one instance a device, its lock held while the window is open.</summary>
public partial class App : Application
{
    /// <summary>Files named on the command line; MainWindow installs or sends them after boot.</summary>
    public static string[] StartupFiles { get; private set; } = [];

    /// <summary>True when this start rolled back a settings trial that never confirmed.</summary>
    public static bool SettingsRolledBack { get; private set; }

    private FileLock? _lock;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Instance.Configure(e.Args);
        L.Init(SettingsStore.Default.App.Language);
        StartupFiles = Instance.FileArguments(e.Args);
        // One manager at a time, and one window a device: a second run brings the first forward.
        // A restart waits for the run it replaces to let go.
        var path = Instance.IsManager ? FileLock.ManagerPath(Engine.DataDir) : FileLock.PathFor(Instance.CurrentId, Engine.DataDir);
        var wait = !Instance.IsManager && e.Args.Contains("--restart") ? TimeSpan.FromSeconds(30) : TimeSpan.Zero;
        _lock = FileLock.TryAcquire(path, wait);
        if (_lock is null)
        {
            AppLauncher.BringForward(FileLock.Holder(path));
            Shutdown();
            return;
        }
        if (Instance.IsManager) MainWindow = new ManagerWindow();
        else
        {
            SettingsRolledBack = SettingsStore.Current.BeginLaunch();
            MainWindow = new MainWindow();
        }
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lock?.Dispose();
        base.OnExit(e);
    }
}
