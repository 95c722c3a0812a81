using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace Dravitix;

/// <summary>멀티 매니저 — 기기 여럿을 만들고, 켜고, 끄고, 나란히 놓는다.</summary>
public partial class ManagerWindow : Window
{
    /// <summary>One line of the list.</summary>
    public sealed record Row(string Id, string Name, InstanceState State, int? Pid, Connection? Engine, DeviceProfile Device, long DiskBytes)
    {
        public string StateTitle => State.Title();
        public string Disk => DiskBytes == 0 ? "—" : $"{DiskBytes / 1_073_741_824.0:0.0} GB";
        public string Memory => $"{Device.MemoryMB / 1024.0:0.#} GB";
    }

    private readonly InstanceStore _store = new(Engine.DataDir);
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(4) };
    private List<Row> _rows = [];
    /// <summary>Disk use by device. DiskBytes walks the whole folder, so it is measured on the first
    /// look and after a change to the list, not on every refresh.</summary>
    private readonly Dictionary<string, long> _disk = [];

    public ManagerWindow()
    {
        InitializeComponent();
        Translate.Apply(this);
        // The manager asks the devices through the same SDK their windows use.
        if (Engine.FindSdk() is { } sdk) Engine.SdkRoot = sdk;
        if (Ads.Pick(Ads.ForSlot(Ads.Load(), "manager", "windows"), null) is { } ad)
        {
            var banner = new AdCard(AdCard.Kind.Banner);
            banner.Show(ad);
            BannerHost.Content = banner;
        }
        _refresh.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) =>
        {
            await RefreshAsync(measureDisk: true);
            _refresh.Start();
        };
        Closed += (_, _) => _refresh.Stop();
    }

    private Row? Selected => Devices.SelectedItem as Row;

    private async Task RefreshAsync(bool measureDisk = false)
    {
        var selected = Selected?.Id;
        var rows = new List<Row>();
        foreach (var record in _store.Load())
        {
            var pid = FileLock.Holder(FileLock.PathFor(record.Id, Engine.DataDir));
            var engine = Engine.RunningConnection(record.Id);
            var booted = engine is not null && await Engine.IsBootedAsync(engine.Serial);
            // A request no window or engine is left to take would keep the device Stopping for good.
            if (pid is null && engine is null) FileLock.TakeStopRequest(record.Id, Engine.DataDir);
            var stopping = File.Exists(FileLock.StopRequestPath(record.Id, Engine.DataDir));
            var state = InstanceStates.Resolve(pid is not null, engine is not null, booted, stopping);
            var device = SettingsStore.ForInstance(record.Id).Load().Device;
            if (measureDisk || !_disk.ContainsKey(record.Id))
                _disk[record.Id] = await Task.Run(() => _store.DiskBytes(record.Id));
            rows.Add(new Row(record.Id, record.Name, state, pid, engine, device, _disk[record.Id]));
        }
        _rows = rows;
        Devices.ItemsSource = rows;
        Devices.SelectedItem = rows.FirstOrDefault(r => r.Id == selected);
    }

    /// <summary>Runs one change to the list; the store's refusals are shown as they are.</summary>
    private async void Change(Action change)
    {
        try { change(); }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await RefreshAsync(measureDisk: true);
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        if (TextPrompt.Ask(this, L.T("새 기기"), L.T("새 기기의 이름을 입력하세요."), "") is { } name)
            Change(() => _store.Add(name));
    }

    private void OnClone(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        if (_store.IsDiskInUse(row.Id))
        {
            MessageBox.Show(this, L.T("켜져 있는 기기는 복제할 수 없습니다. 먼저 끄세요."), Title);
            return;
        }
        if (TextPrompt.Ask(this, L.T("복제"), L.T("복제한 기기의 이름을 입력하세요."), L.F($"{row.Name} 사본")) is { } name)
            Change(() => _store.Clone(row.Id, name));
    }

    private void OnRename(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        if (TextPrompt.Ask(this, L.T("이름 바꾸기"), L.T("새 이름을 입력하세요."), row.Name) is { } name)
            Change(() => _store.Rename(row.Id, name));
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        if (row.State != InstanceState.Stopped || _store.IsDiskInUse(row.Id))
        {
            MessageBox.Show(this, L.T("켜져 있는 기기는 지울 수 없습니다. 먼저 끄세요."), Title);
            return;
        }
        if (MessageBox.Show(this, L.F($"‘{row.Name}’ 기기와 그 안의 앱·데이터를 모두 지울까요?"), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            Change(() => _store.Remove(row.Id));
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        // A device whose window is open is brought forward instead of started twice.
        if (AppLauncher.BringForward(row.Pid)) return;
        if (row.State == InstanceState.Stopped)
        {
            var running = _rows.Where(r => r.State != InstanceState.Stopped).Select(r => r.Device.MemoryMB);
            if (ResourceBudget.IsOverCommitted(running, [row.Device.MemoryMB], HostLimits.Current.MemoryMB)
                && MessageBox.Show(this, L.T("켜져 있는 기기와 합치면 PC 메모리가 모자랄 수 있습니다. 그래도 시작할까요?"), Title,
                       MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }
        AppLauncher.Launch(["--instance", row.Id]);
    }

    private async void OnStop(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        if (row.Pid is { } pid)
        {
            // The request lets the window close without asking (MainWindow.ConfirmQuit).
            var request = FileLock.StopRequestPath(row.Id, Engine.DataDir);
            Directory.CreateDirectory(Path.GetDirectoryName(request)!);
            File.WriteAllText(request, "");
            try
            {
                using var process = Process.GetProcessById(pid);
                process.CloseMainWindow();
            }
            catch (ArgumentException) { }
        }
        else if (row.Engine is { } engine) await Engine.StopAsync(engine);
        await RefreshAsync();
    }

    /// <summary>Places the open devices' windows side by side over the work area, each at its screen's aspect.</summary>
    private void OnArrange(object sender, RoutedEventArgs e)
    {
        var open = _rows.Where(r => r.Pid is not null).ToList();
        var area = SystemParameters.WorkArea;
        var cells = WindowGrid.Cells(open.Count, new GridRect(area.X, area.Y, area.Width, area.Height),
            SettingsStore.Default.App.ArrangeColumns);
        // Window positions are in device pixels; the work area is in device-independent units.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget.TransformToDevice.M11 ?? 1;
        for (var i = 0; i < open.Count; i++)
        {
            // The chrome is the sidebar plus the window frame and title bar.
            var place = WindowGrid.Fit(cells[i], open[i].Device.Width, open[i].Device.Height, 52 + 16, 39);
            try
            {
                using var process = Process.GetProcessById(open[i].Pid!.Value);
                MoveWindow(process.MainWindowHandle, (int)(place.X * scale), (int)(place.Y * scale),
                    (int)(place.Width * scale), (int)(place.Height * scale), true);
            }
            catch (ArgumentException) { }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
}
