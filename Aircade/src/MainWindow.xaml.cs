/*
 * Hosts the Android device screen and routes all user input to it. On load, StartAsync either
 * attaches to a running device or finds or installs the SDK and boots a new one. It then runs
 * Bridge.RunAsync in the background: that loop reads queued InputEvents from _input and hands each
 * video frame to ShowFrameAsync, which copies the pixels into a shared WriteableBitmap on the
 * dispatcher. Mouse, keyboard and gamepad input passes through the per-game KeyMapper, or through
 * the key-map editing state machine held in _edit, before being queued as touch or key events.
 * _booted gates every device action, and cancelling _closing ends the background loops. The close,
 * restart and update paths each stop the engine before the window goes away.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Android.Emulation.Control;
using Microsoft.Win32;

namespace Dravitix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Width in device-independent units reserved for the sidebar. FitToWorkArea, FitRotatedWindow
    /// and KeepAspectRatio subtract it before sizing the screen area; KeepAspectRatio first scales
    /// it to physical pixels by the DPI factor.
    /// </summary>
    private const int SidebarWidth = 52;
    private const string ReportBoard = "https://aircade.board.example/feedback";
    /// <summary>
    /// Queue shared by every input path. Send writes to it from any thread, and Bridge.RunAsync
    /// reads it. Because it is unbounded, TryWrite does not drop events while the channel is open.
    /// </summary>
    private readonly Channel<InputEvent> _input = Channel.CreateUnbounded<InputEvent>();
    /// <summary>
    /// Cancelled by the close, restart and update paths. This ends KeepConnectedAsync and
    /// WatchForegroundAppAsync and aborts boot waits and the SDK download.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Fixed at the engine resolution in Rgb24, so the frame buffer below holds 3 bytes per pixel.
    /// For example, a 1080 by 1920 engine needs 6,220,800 bytes.
    /// </summary>
    private readonly WriteableBitmap _bitmap = new(Engine.Width, Engine.Height, 96, 96, PixelFormats.Rgb24, null);
    private readonly byte[] _pixels = new byte[Engine.Width * Engine.Height * 3];
    /// <summary>
    /// Throttles frames: ShowFrameAsync asks it whether to draw, the FPS timer drains its received
    /// count, and ApplyPreferences and ApplyPowerSaving set its limit and power-save flag.
    /// </summary>
    private readonly FrameGate _gate = new();
    /// <summary>
    /// Converts between window, display and engine coordinates. OnRotate replaces it with a copy
    /// whose Rotated flag is flipped.
    /// </summary>
    private ScreenGeometry _geometry = new(Engine.Width, Engine.Height);
    private string? _package;
    private string _profile = KeyMapStore.DefaultProfile;
    private KeyMap? _keyMap;
    private KeyMapper? _keyMapper;
    /// <summary>
    /// Key-map editing moves Off to ChooseSpot, then to ChooseKey once a spot is clicked, and back
    /// to ChooseSpot after each assignment. Only FinishEditing returns it to Off.
    /// </summary>
    private EditStep _edit = EditStep.Off;
    /// <summary>
    /// Spot chosen in ChooseSpot, stored as fractions of the display width and height, so a click
    /// at 540 on a 1080-wide display becomes 0.5.
    /// </summary>
    private (double X, double Y) _editSpot;
    private ScreenRecorder? _recorder;
    private bool _muted;
    private bool _airplane;
    private bool _mouseLocked;
    /// <summary>
    /// Screen-pixel centre of the screen area. While the mouse is locked, the cursor is snapped
    /// back here after every move.
    /// </summary>
    private Point _lockCenter;
    private AppPreferences _prefs = SettingsStore.Default.App;
    private HotkeyTable _hotkeys = SettingsStore.Default.Hotkeys;
    private readonly Dictionary<string, Action> _actions = [];
    private GamepadPoller? _gamepad;
    private AdSet _adSet = Ads.Load();
    private readonly SplashAd _splashAd = new();
    private List<Ad> _splashOrder = [];
    private AdCard? _promoAd;
    private int _splashIndex;
    private DispatcherTimer? _promoTimer;
    /// <summary>
    /// Raised by each ShowHint call, so that a delayed hide only clears the hint that scheduled it
    /// and not a newer one.
    /// </summary>
    private int _hintVersion;
    private CompatRuleSet _compatRules = new();
    private string _gpu = "";
    /// <summary>
    /// Completed by the Install button. InstallSdkAsync waits on it between showing the size
    /// estimate and starting the download.
    /// </summary>
    private TaskCompletionSource? _installRequested;
    private readonly KeyMapStore _keyMaps = new(System.IO.Path.Combine(Engine.DataDir, "keymaps"),
                                                System.IO.Path.Combine(AppContext.BaseDirectory, "keymaps"));
    /// <summary>
    /// Display preferences the running device last received. ApplyPreferences sends new ones only
    /// when they differ from this value.
    /// </summary>
    private AndroidDisplayPrefs _appliedDisplay = SettingsStore.Default.App.Display;
    private string _graphicsInfo = "";
    private Connection? _connection;
    /// <summary>
    /// True only while the screen area holds mouse capture for the single mouse touch (identifier
    /// 0).
    /// </summary>
    private bool _touching;
    /// <summary>
    /// Set once boot completes. Most device commands, raw keys and touches are ignored until then.
    /// </summary>
    private bool _booted;
    /// <summary>
    /// Once set, the Closing handler lets the close through without asking and without repeating
    /// cleanup.
    /// </summary>
    private bool _stopped;
    private bool _quitConfirmed;
    /// <summary>
    /// Window state, style and resize mode captured on entering full screen and restored on leaving
    /// it.
    /// </summary>
    private WindowState _stateBeforeFullScreen;
    private WindowStyle _styleBeforeFullScreen;
    private ResizeMode _resizeBeforeFullScreen;
    private bool _fullScreen;

    /// <summary>
    /// Stages of the key-map editor; see the editing field above.
    /// </summary>
    private enum EditStep { Off, ChooseSpot, ChooseKey }

    /// <summary>
    /// Window setup runs synchronously here; device start-up is deferred to the Loaded handler.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Translate.Apply(this);
        Title = BaseTitle;
        // Computes a size first; RestoreWindowBounds then overrides it only when saved bounds
        // exist and are still valid.
        FitToWorkArea();
        RestoreWindowBounds();
        // Fills the action table that hotkeys and both sidebar menus look up by id, so it must run
        // before any key or menu can fire.
        BuildActions();
        ApplyPreferences();
        StartFpsCounter();
        // The image is sized in engine pixels, and layout scales it into the screen area.
        Screen.Source = _bitmap;
        Screen.Width = Engine.Width;
        Screen.Height = Engine.Height;
        PreviewKeyDown += OnKeyDown;
        PreviewKeyUp += OnKeyUp;
        Activated += (_, _) => { if (_recorder is null) Title = BaseTitle; };   // 녹화 중 표기는 보존
        // Once focus leaves, key-up events go to another window. Releasing here keeps virtual keys
        // and the mouse lock from staying held.
        Deactivated += (_, _) => { UnlockMouse(); ReleaseHeldKeys(); };
        StateChanged += (_, _) => ApplyPowerSaving();
        Closed += (_, _) => _gamepad?.Dispose();
        ScreenArea.SizeChanged += (_, _) => DrawKeyLabels();
        SetSidebarEnabled(false);   // 부팅 전에는 안드로이드 버튼을 누를 수 없다.
        StartAds();
        // The message hook needs the native window handle, which exists only after
        // SourceInitialized.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(KeepAspectRatio);
        Loaded += async (_, _) =>
        {
            if (App.SettingsRolledBack) ShowRollbackNotice();   // 되돌렸다는 사실을, 실패 안내로 뒤집지 않고 더 일찍 말한다.
            await StartAsync();
        };
        // 로그오프 때는 종료 확인을 묻지 않는다.
        Application.Current.SessionEnding += (_, e) => _quitConfirmed = true;
        // First pass: cancel the close, do the async cleanup, set _stopped, then call Close again.
        // The second pass exits at the first check.
        Closing += async (sender, e) =>
        {
            if (_stopped) return;
            // A refused confirmation cancels the close and leaves everything running.
            if (!ConfirmQuit())
            {
                e.Cancel = true;
                return;
            }
            // Cancel has to be set before the first await, because WPF reads the event arguments
            // as soon as the handler yields.
            e.Cancel = true;
            _stopped = true;
            SettingsStore.Current.SuspendTrial();   // 다음 실행이 먼저 확정할 기회를 준다.
            SaveWindowBounds();
            // 녹화는 여기서 끝낸다. 안드로이드를 멈추기 전에 마쳐야 한다.
            var recording = _recorder;
            if (recording is not null) await recording.StopAsync();
            // Hides the window at once while the engine is still shutting down.
            Hide();
            // Cancelling first lets the stream and foreground loops exit before the engine they
            // talk to is stopped.
            _closing.Cancel();
            if (_connection is not null) await Engine.StopAsync(_connection);
            Close();
        };
    }

    /// <summary>
    /// Skips the prompt if quitting is already confirmed (session end, update), if TakeStopRequest
    /// returns true for this instance, or if the confirm preference is off. Otherwise it asks, and
    /// it remembers a yes so the second Close pass does not ask again.
    /// </summary>
    private bool ConfirmQuit()
    {
        if (_quitConfirmed || FileLock.TakeStopRequest(Instance.CurrentId, Engine.DataDir) || !_prefs.ConfirmQuit) return true;
        // The detail line warns that an active recording is saved as it stands.
        var detail = _recorder is null
            ? L.T("안드로이드도 함께 꺼집니다.")
            : L.T("안드로이드도 함께 꺼집니다. 녹화는 지금까지의 내용으로 저장됩니다.");
        // The default instance gets a generic question; any other instance is named so the user
        // knows which device is closing.
        var question = Instance.CurrentId == Instance.DefaultId
            ? L.T("Aircade 를 닫을까요?")
            : L.F($"‘{new InstanceStore(Engine.DataDir).NameOf(Instance.CurrentId)}’ 기기를 닫을까요?");
        if (!QuitPrompt.Ask(this, question, detail)) return false;
        _quitConfirmed = true;
        return true;
    }

    /// <summary>사용자가 보는 Aircade 창 제목. 기본 기기만 이름 없이, 나머지는 "Aircade — 이름" 형식으로 구분한다.</summary>
    private static string BaseTitle => Instance.Title(new InstanceStore(Engine.DataDir).NameOf(Instance.CurrentId), Instance.CurrentId);

    /// <summary>
    /// Runs for the lifetime of the window. It attaches or boots, starts the frame stream, then
    /// finishes with the foreground-app poll, which returns only when closing.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            // 다시 실행했을 때 선택 창으로 돌아가지 않도록, 이미 켜져 있으면 그 기기에 붙는다.
            var connection = Engine.RunningConnection();
            // No running device: resolve the SDK (installing it if absent), check hardware
            // acceleration, make sure a device exists, and start it.
            if (connection is null)
            {
                var sdk = Engine.FindSdk() ?? await InstallSdkAsync();
                Engine.SdkRoot = sdk;
                Status.Text = L.T("안드로이드를 시작하는 중…");
                StatusDetail.Visibility = Visibility.Visible;
                TrialChip.Visibility = SettingsStore.Current.TrialActive ? Visibility.Visible : Visibility.Collapsed;
                Progress.IsIndeterminate = true;
                // A non-null refusal message means acceleration is unavailable. The failure is
                // shown and _booted stays false.
                if (await Engine.CheckAccelerationAsync() is { } refusal)
                {
                    ShowFailure(refusal);
                    return;
                }
                Engine.EnsureDevice();
                connection = await Engine.StartAndConnectAsync(_closing.Token);
            }
            else if (Engine.FindSdk() is { } foundSdk)
            {
                // 이미 켜진 기기에 붙을 때에도 같은 SDK 를 써야 이미지·스냅숏의 짝이 맞는다.
                Engine.SdkRoot = foundSdk;
            }
            // Stored before boot completes, so the settings and restart paths can stop this device
            // even while it is still booting.
            _connection = connection;
            Engine.WatchForAppExit(connection.Pid);   // 기기를 멈추는 경로와 무관하게 설정을 정산
            // The stream starts on the thread pool and runs alongside the boot wait.
            _ = Task.Run(() => KeepConnectedAsync(connection));
            // A run trying new settings gets at most 240 seconds to boot; a normal run waits with
            // no limit.
            var limit = SettingsStore.Current.TrialActive ? TimeSpan.FromSeconds(240) : (TimeSpan?)null;
            await Engine.WaitForBootAsync(connection, _closing.Token, limit);
            // 한 번이라도 정상 시작했으면 예약을 내리고 체험 문구를 지운다.
            SettingsStore.Current.ConfirmTrial();
            Cover.Visibility = Visibility.Collapsed;
            _booted = true;
            SetSidebarEnabled(true);   // 부팅이 끝나면 안드로이드 버튼을 켠다.
            // Steps after boot run in order on the UI thread. Promo timing, preinstall and the
            // update check are started without waiting for them.
            SchedulePromoAds();
            RunPreinstall(connection.Serial);
            CheckForUpdatesAsync(manual: false);
            // The display preferences just used for boot are taken as already applied, so the next
            // ApplyPreferences does not resend them.
            _appliedDisplay = SettingsStore.Default.App.Display;   // 부팅 때 본 값과 같다. 곧바로 보내지 않는다.
            await CheckCameraAsync(connection.Serial);
            StartGamepad(connection.Serial);
            await LoadCompatRulesAsync(connection.Serial);
            HandleStartupFiles();
            // Returns only when _closing is cancelled. Its cancelled delay lands in the
            // OperationCanceledException handler below.
            await WatchForegroundAppAsync(connection);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is InvalidOperationException or IOException or HttpRequestException or InvalidDataException)
        {
            // 검증한 SDK 로 시작하지 못한 것이므로, 이전 설정으로 되돌려 다음 실행은 반드시 설치한 SDK 로 시작한다.
            if (SettingsStore.Current.Rollback())
            {
                ShowRollbackNotice();
                await RestartAppAsync();   // 되살아날 실행을 예약해 둔 채 현재 실행이 받은 문구를 붙들지 않는다.
            }
            else ShowFailure(error.Message);
        }
    }

    /// <summary>
    /// Scales the engine screen so the window fits the work area, never above 1:1. Chrome and
    /// reserved come from the designed window size minus the default screen size. Example: with a
    /// 1080 by 1920 engine, a 1040-high work area and 40 reserved, the scale is 1000/1920, so the
    /// screen is 1000 high and Math.Round(562.5) gives 562 wide, because Math.Round rounds halves
    /// to even.
    /// </summary>
    private void FitToWorkArea()
    {
        // Horizontal space the window uses beyond the screen and the sidebar.
        var chrome = Width - Engine.DefaultScreenWidth - SidebarWidth;
        // Vertical space the window uses beyond the screen.
        var reserved = Height - Engine.DefaultScreenHeight;
        var work = SystemParameters.WorkArea;
        var scale = Math.Min(1.0, Math.Min((work.Width - SidebarWidth - chrome) / Engine.Width, (work.Height - reserved) / Engine.Height));
        Width = Math.Round(Engine.Width * scale) + SidebarWidth + chrome;
        Height = Math.Round(Engine.Height * scale) + reserved;
    }

    // 되살아난 이유가 실패가 아니었는데, 실패한 것처럼 말하지 않는다.
    private static void ShowRollbackNotice()
        => MessageBox.Show(L.T("새 설정으로 시작하지 못해 이전 설정으로 되돌렸습니다."), "Aircade");

    /// <summary>
    /// Opens the settings dialog with the device's current locale, if a device is connected. Reset,
    /// locale, storage and new settings are then applied in that order before a restart.
    /// </summary>
    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        var connection = _connection;
        // Without a connection, the dialog gets a null locale.
        var locale = connection is null ? null : await Engine.CurrentLocaleAsync(connection.Serial);
        var window = new SettingsWindow(SettingsStore.Current.Load(), locale, _prefs,
                                        SetPrefs, () => new HotkeysWindow(this, _hotkeys, SetHotkeys).ShowDialog())
        {
            Owner = this
        };
        if (window.ShowDialog() != true) return;
        // A reset takes precedence over every other choice; storage falls back to the default for
        // new devices.
        if (window.ResetRequested) { await ResetDeviceAsync(window.ChosenStorage ?? Engine.NewDeviceStorageGB); return; }
        // With no chosen settings, the dialog closed without changes and nothing restarts.
        if (window.Chosen is not { } chosen) return;
        // Brings back the cover so the restart happens behind a status screen.
        Cover.Visibility = Visibility.Visible;
        SetupPanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;
        Status.Text = L.T("새 설정으로 다시 시작하는 중…");
        StatusDetail.Visibility = Visibility.Collapsed;
        // 화면에서 고른 것이 최종 설정이다. 중복 대화상자 없이 바로 적용한다.
        if (window.ChosenLocale is { } choice)
        {
            // With no device, the locale is stored and applied on the next boot instead of being
            // sent now.
            if (connection is null) SettingsStore.Current.PendingLocale = choice;   // 기기가 없으니 다음 부팅에 넘긴다
            else await Engine.SetLocaleAsync(connection.Serial, choice);
        }
        if (window.ChosenStorage is { } storage)
        {
            // 저장 공간은 기기를 만들 때만 정해진다. 붙어 있는 인스턴스를 쓰지 않도록 먼저 세우고,
            // 점유 파일을 확인한 뒤 규격을 비우는 표시를 새긴다.
            var running = _connection ?? Engine.RunningConnection();
            // Stops even a device found only through the running-instance lookup, so nothing still
            // uses the files that the wipe marker targets.
            if (running is not null) await Engine.StopAsync(running);
            _connection = null;
            // A file-in-use error is ignored here because the dialog has already checked that
            // case.
            try { Engine.SetStorageForWipe(storage); }
            catch (IOException) { /* 설정창에서 이미 확인했다. */ }
            SettingsStore.Current.WipeOnNextStart = true;
        }
        // 재시작하기 전에 시도 중으로 적어 둔다. 여기에 크래시가 나도 다음 실행이 걷어낸다.
        SettingsStore.Current.BeginTrial(chosen);
        // RestartAppAsync stops any device again and launches the replacement process.
        await RestartAppAsync();
    }

    /// <summary>기기를 비우도록 표시하고 다시 시작한다.</summary>
    private async Task ResetDeviceAsync(int storageGB)
    {
        // Shows the cover with an indeterminate bar while the device stops.
        Cover.Visibility = Visibility.Visible;
        SetupPanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;
        Status.Text = L.T("기기를 초기화하는 중…");
        StatusDetail.Visibility = Visibility.Collapsed;
        // 붙어 있는 인스턴스를 쓰지 않도록 세운 뒤, 점유 파일을 확인하고 비우기 표시를 새긴다.
        var running = _connection ?? Engine.RunningConnection();
        // The device has to be stopped before the storage change and the wipe marker are written.
        if (running is not null) await Engine.StopAsync(running);
        _connection = null;
        // 저장 공간은 기기를 만들 때만 정해진다.
        try { Engine.SetStorageForWipe(storageGB); }
        catch (IOException) { /* 설정창에서 이미 확인했다. */ }
        // The next start wipes the device and recreates it with the chosen storage.
        SettingsStore.Current.WipeOnNextStart = true;
        await RestartAppAsync();   // 되살아날 실행은 새로 쓰는 설정으로 시작한다
    }

    /// <summary>붙어 있는 기기를 세우고 같은 기기(같은 인스턴스 ID)로 새 프로세스를 띄운 뒤 창을 닫는다.</summary>
    private async Task RestartAppAsync()
    {
        // Setting _stopped first lets the Close call below bypass the quit prompt and the Closing
        // cleanup, which is why this method stops the engine itself.
        _stopped = true;
        _closing.Cancel();
        var running = _connection ?? Engine.RunningConnection();
        if (running is not null) await Engine.StopAsync(running);
        // The new process gets the same instance id, so it reopens this device rather than the
        // default one.
        AppLauncher.Launch(["--restart", "--instance", Instance.CurrentId]);
        Close();
    }

    /// <summary>
    /// Leaves the cover showing with only the message visible. There is no retry, and _booted is
    /// not changed.
    /// </summary>
    private void ShowFailure(string message)
    {
        Cover.Visibility = Visibility.Visible;
        SetupPanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Collapsed;
        Status.Text = message;
        StatusDetail.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Downloads the app's own SDK. It plans the packages, checks free space, waits for the Install
    /// button, then installs with live progress. It returns the SDK path, and cancelling _closing
    /// aborts the wait and the download.
    /// </summary>
    private async Task<string> InstallSdkAsync()
    {
        // 이 앱이 깐 SDK 만 쓴다.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // No timeout is set on the client, so multi-gigabyte downloads are limited only by the
        // closing token.
        var installer = new SdkInstaller(http, Engine.OwnSdk);
        Status.Text = L.T("설치할 파일을 확인하는 중…");
        StatusDetail.Visibility = Visibility.Collapsed;
        var plan = await installer.PlanAsync(_closing.Token);
        // Total download size in bytes, summed over every planned package.
        var total = plan.Sum(item => item.package.Size);   // 받을 용량
        var drive = new DriveInfo(System.IO.Path.GetPathRoot(Engine.OwnSdk)!);
        // SDK 는 Debug·임시 파일 때문에 패키지 안의 용량보다 많이 차지한다. 기본 공간까지 잡아 계산한다.
        const long headroom = 15L << 30;
        // Requires three times the download plus 15 GiB. Example: a 2 GiB download needs 21 GiB
        // free; anything less throws an IOException that StartAsync reports.
        if (drive.AvailableFreeSpace < total * 3 + headroom)
            throw new IOException(L.F($"디스크 공간이 부족합니다. {drive.Name} 드라이브에 {(total * 3 + headroom) / 1024 / 1024 / 1024}GB 이상 필요합니다."));
        Status.Text = L.F($"안드로이드를 처음 쓰려면 약 {total / 1024 / 1024 / 1024.0:0.0}GB 를 내려받아야 합니다.");
        StatusDetail.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Collapsed;
        // Free space after install is estimated as current free space minus three times the
        // download; the 15 GiB headroom is not subtracted here.
        ShowSetupStorage((drive.AvailableFreeSpace - total * 3) / 1073741824.0);
        SetupPanel.Visibility = Visibility.Visible;
        // A fresh completion source is created for each wait; the Install button completes it.
        _installRequested = new TaskCompletionSource();
        await _installRequested.Task;
        SetupPanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = false;
        // The progress callback runs on the UI thread because Progress<T> captures the
        // synchronization context it was created on.
        var progress = new Progress<InstallProgress>(p =>
        {
            // When the total is 0, the bar shows 0 instead of dividing by zero.
            Progress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
            Status.Text = $"{p.Step}… {p.Done / 1024 / 1024:N0} / {p.Total / 1024 / 1024:N0} MB";
            StatusDetail.Visibility = Visibility.Collapsed;
        });
        await installer.InstallAsync(plan, progress, _closing.Token);
        return Engine.OwnSdk;
    }

    /// <summary>
    /// Every size is offered; sizes not allowed for the estimated free space stay visible but
    /// disabled, with a note.
    /// </summary>
    private void ShowSetupStorage(double freeGB)
    {
        var allowed = Storage.Allowed(freeGB);
        SetupStorage.ItemsSource = Storage.Choices.Select(size =>
        {
            var ok = allowed.Contains(size);
            return new ComboBoxItem { Content = Storage.Title(size) + (ok ? "" : L.T(" (PC 공간 부족)")), IsEnabled = ok };
        }).ToList();
        // If the default size is missing from Choices, IndexOf returns -1 and nothing is
        // preselected.
        SetupStorage.SelectedIndex = Array.IndexOf(Storage.Choices, Storage.DefaultSize(freeGB));
        SetupStorageNote.Text = L.T("설치한 뒤에는 저장 공간을 늘릴 수 없습니다. 늘리려면 기기를 초기화해야 해서 게임과 계정이 모두 지워집니다. ")
                              + L.F($"PC 공간은 실제로 쓴 만큼만 차지하니 넉넉하게 고르세요. (설치 후 PC 여유 공간 약 {Math.Max(0, (int)freeGB)} GB)");
    }

    private void OnSetupStorageChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 (no selection) is ignored; otherwise the chosen size is stored for device
        // creation.
        if (SetupStorage.SelectedIndex >= 0) SettingsStore.Current.StorageGB = Storage.Choices[SetupStorage.SelectedIndex];
    }

    /// <summary>
    /// TrySetResult makes repeat clicks harmless; the field is null until the install screen has
    /// been shown.
    /// </summary>
    private void OnInstall(object sender, RoutedEventArgs e) => _installRequested?.TrySetResult();

    private void OnLicenseLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute is needed to open a URL in the default browser.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the frame and input stream alive. After a failure it waits one second and reconnects;
    /// a failure during close ends the loop; a normal return loops again immediately unless
    /// closing.
    /// </summary>
    private async Task KeepConnectedAsync(Connection connection)
    {
        // 부팅이 끝난 뒤의 단절은 스트림이 새로 맺는다.
        while (!_closing.IsCancellationRequested)
        {
            try
            {
                // Bridge reads queued input from the channel and calls ShowFrameAsync for each
                // frame.
                await Bridge.RunAsync(connection, _input.Reader, ShowFrameAsync, _closing.Token);
            }
            catch (Exception) when (!_closing.IsCancellationRequested)
            {
                // 끊겼다. 잠깐 쉬고 새로 맺는다.
                await Task.Delay(1000);
            }
            catch (Exception)
            {
                // Reached only once closing has been requested, so the loop stops instead of
                // reconnecting.
                break;
            }
        }
    }

    /// <summary>
    /// Called from the stream thread. It copies the frame into the shared buffer and then writes it
    /// to the bitmap on the dispatcher.
    /// </summary>
    private Task ShowFrameAsync(Google.Protobuf.ByteString pixels)
    {
        // 모자란 프레임과 프레임 게이트가 거른 프레임은 그리지 않는다.
        if (pixels.Length < _pixels.Length || !_gate.ShouldDraw()) return Task.CompletedTask;
        // Bytes beyond the buffer length are never copied, because frames shorter than the buffer
        // were rejected above.
        pixels.CopyTo(_pixels, 0);
        // The stride is the width times 3 bytes for Rgb24; the returned task completes once the
        // dispatcher has drawn the frame.
        return Dispatcher.InvokeAsync(() => _bitmap.WritePixels(new Int32Rect(0, 0, Engine.Width, Engine.Height), _pixels, Engine.Width * 3, 0)).Task;
    }

    /// <summary>
    /// Polls every 2 seconds for the foreground package and loads its key map when the game
    /// changes.
    /// </summary>
    private async Task WatchForegroundAppAsync(Connection connection)
    {
        while (!_closing.IsCancellationRequested)
        {
            var package = await Engine.ForegroundPackageAsync(connection.Serial);
            // A null result keeps the current package and map.
            if (package is not null && package != _package)
            {
                // Releasing happens before the map is replaced, so the releases go through the
                // mapper that pressed the keys.
                ReleaseHeldKeys();   // 이전 앱의 버튼을 놓은 채 두지 않는다
                _package = package;
                UnlockMouse();   // 게임이 바뀌면 마우스 잠금을 푼다
                _profile = _keyMaps.ActiveProfile(package);
                LoadKeyMap(_keyMaps.Load(package, _profile));
                AdviseCompatibility(package);            // 게임 단위의 고급 설정 제안
            }
            // On close, this delay throws OperationCanceledException, which StartAsync swallows.
            await Task.Delay(2_000, _closing.Token);
        }
    }

    /// <summary>
    /// A map with no bindings yields no mapper, so keys go straight to the device as raw key
    /// events.
    /// </summary>
    private void LoadKeyMap(KeyMap map)
    {
        _keyMap = map;
        // The mapper is sized to the current display, so it must be rebuilt after rotation, as
        // OnRotate does.
        _keyMapper = map.Bindings.Count > 0 ? new KeyMapper(map, _geometry.DisplayWidth, _geometry.DisplayHeight) : null;
        DrawKeyLabels();
    }

    /// <summary>
    /// Callable from any thread; events are handed to the stream through the channel.
    /// </summary>
    private void Send(InputEvent inputEvent) => _input.Writer.TryWrite(inputEvent);

    // 창 좌표를 화면 조각 안의 표시 좌표로 바꾼 뒤 엔진 좌표로 옮긴다.
    private (int X, int Y) AndroidPoint(MouseEventArgs e)
    {
        // Converts window position to display coordinates, then display to engine coordinates.
        var (x, y) = DisplayPoint(e);
        return _geometry.EnginePoint(x, y);
    }

    private (int X, int Y) DisplayPoint(MouseEventArgs e)
    {
        // The position is measured relative to the screen area, not the whole window.
        var p = e.GetPosition(ScreenArea);
        return _geometry.DisplayPoint(p.X, p.Y, ScreenArea.ActualWidth, ScreenArea.ActualHeight);
    }

    /// <summary>
    /// The mapper emits display coordinates; each point is converted to engine coordinates before
    /// sending.
    /// </summary>
    private void SendMapped(IEnumerable<TouchPoint> points)
    {
        foreach (var point in points)
        {
            var (x, y) = _geometry.EnginePoint(point.X, point.Y);
            SendTouch(point with { X = x, Y = y });
        }
    }

    /// <summary>
    /// Wraps one contact in a touch event. Pressure 1024 means down and 0 means lifted.
    /// </summary>
    private void SendTouch(TouchPoint point)
    {
        var inputEvent = new InputEvent
        {
            TouchEvent = new TouchEvent()
        };
        // NeverExpire keeps a held contact active until a matching lift is sent.
        inputEvent.TouchEvent.Touches.Add(new Android.Emulation.Control.Touch
        {
            X = point.X,
            Y = point.Y,
            Identifier = point.Id,
            Pressure = point.Down ? 1024 : 0,
            Expiration = Android.Emulation.Control.Touch.Types.EventExpiration.NeverExpire
        });
        Send(inputEvent);
    }

    /// <summary>
    /// Left button: in edit mode it picks a spot or assigns MouseLeft; under mouse lock it is a
    /// mapped game button; otherwise, once booted, it starts a touch.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_edit != EditStep.Off)
        {
            // 하나의 상태기계로 처리한다. '자리', '키'라는 문구가 다시 둘로 갈라지지 않도록.
            if (_edit == EditStep.ChooseSpot)
            {
                var (editX, editY) = DisplayPoint(e);
                // The spot is stored as fractions of the display, so bindings survive a resize of
                // the window.
                _editSpot = ((double)editX / _geometry.DisplayWidth, (double)editY / _geometry.DisplayHeight);
                _edit = EditStep.ChooseKey;
                ShowEditHint(L.T("누를 키를 고르세요. W = WASD 이동, 좌클릭 = 탭, 우클릭 = 마우스 시점 영역. 취소는 Esc"));
            }
            else if (_edit == EditStep.ChooseKey)
            {
                AssignKey("MouseLeft");
            }
            // Clicks in edit mode never reach the device.
            return;
        }
        if (_mouseLocked)
        {
            // 창 잠금 중에는 좌클릭이 게임 버튼이다.
            External("MouseLeft", down: true);
            return;
        }
        // Before boot there is nothing to touch.
        if (!_booted) return;
        var (x, y) = AndroidPoint(e);
        // Touch tracking continues only if capture succeeded, so moves outside the area still
        // update the touch.
        _touching = ScreenArea.CaptureMouse();
        SendTouch(new TouchPoint(0, x, y, true));
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_mouseLocked)
        {
            // Under lock, moves become look deltas instead of touches.
            LockedMouseMoved();
            return;
        }
        // Moves are sent only while the mouse touch is down.
        if (!_touching) return;
        var (x, y) = AndroidPoint(e);
        SendTouch(new TouchPoint(0, x, y, true));
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_mouseLocked)
        {
            External("MouseLeft", down: false);
            return;
        }
        if (!_touching) return;
        // Cleared before releasing capture; capture loss during release cannot start a second
        // lift.
        _touching = false;
        ScreenArea.ReleaseMouseCapture();
        var (x, y) = AndroidPoint(e);
        // The lift is sent at the release position.
        SendTouch(new TouchPoint(0, x, y, false));
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The raw WPF delta is forwarded, which is 120 per wheel notch on standard mice.
        if (_booted) Send(new InputEvent { WheelEvent = new WheelEvent { Dy = e.Delta } });
    }

    // Alt 조합은 WPF 가 SystemKey 로 돌려 주므로, 가상 키보드 매핑에 쓸 실제 키로 풀어 낸다.
    private static Key RealKey(KeyEventArgs e) => e.Key switch
    {
        Key.System => e.SystemKey,
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.DeadCharProcessed => e.DeadCharProcessedKey,
        _ => e.Key
    };

    /// <summary>
    /// Key down is handled in this order: editor, Esc while locked, app hotkeys, then game input
    /// through the mapper or as a raw key.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var key = RealKey(e);
        if (_edit != EditStep.Off)
        {
            e.Handled = true;
            // Auto-repeat is ignored so holding a key assigns it once.
            if (!e.IsRepeat) HandleEditKey(key);
            return;
        }
        // 창 잠금의 풀림 키는 정해서 알려 줘야 한다. 안 그러면 막힌 마우스를 어떻게 되찾는지 알 수 없다.
        if (_mouseLocked && key == Key.Escape)
        {
            e.Handled = true;
            UnlockMouse();
            return;
        }
        // 앱 조작키는 게임 입력보다 먼저 처리한다.
        if (HandleShortcut(key, e)) return;
        // Before boot, keys other than hotkeys are left unhandled for WPF.
        if (!_booted) return;
        e.Handled = true;
        var mapper = _keyMapper;
        // Mapped keys become touches; any other key is sent as a raw device key.
        if (mapper is not null && mapper.IsBound(key.ToString()))
        {
            SendMapped(mapper.KeyDown(key.ToString()));
            return;
        }
        SendKey(key, KeyboardEvent.Types.KeyEventType.Keydown);
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Key up is skipped in the editor and before boot, matching key down.
        if (_edit != EditStep.Off || !_booted) return;
        var key = RealKey(e);
        e.Handled = true;
        var mapper = _keyMapper;
        // Releases a bound key through the mapper so its touch lifts.
        if (mapper is not null && mapper.IsBound(key.ToString()))
        {
            SendMapped(mapper.KeyUp(key.ToString()));
            return;
        }
        SendKey(key, KeyboardEvent.Types.KeyEventType.Keyup);
    }

    /// <summary>
    /// Keys without an evdev code are dropped without sending anything.
    /// </summary>
    private void SendKey(Key key, KeyboardEvent.Types.KeyEventType type)
    {
        if (KeyCodes.Evdev(key.ToString()) is not { } code) return;
        // Sends a raw Linux input key code, with the event type marking press or release.
        Send(new InputEvent { KeyEvent = new KeyboardEvent { CodeType = KeyboardEvent.Types.KeyCodeType.Evdev, EventType = type, KeyCode = code } });
    }

    // 눌린 채 남은 가상 키를 모두 놓는다.
    private void ReleaseHeldKeys()
    {
        // Lifts every touch the mapper still holds; does nothing without a mapper.
        if (_keyMapper is { } mapper) SendMapped(mapper.ReleaseAll());
    }

    // 창 조작키는 입력 포커스와 무관하게 앱 안에서 동작한다.
    private bool HandleShortcut(Key key, KeyEventArgs e)
    {
        // The chord records Control, Shift and Alt only.
        var modifiers = Keyboard.Modifiers;
        var chord = new Hotkey(key.ToString(), modifiers.HasFlag(ModifierKeys.Control),
                               modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Alt));
        // Looks up which hotkey id, if any, this chord is bound to.
        var id = _hotkeys.Find(chord);
        if (id is not null && _actions.TryGetValue(id, out var action))
        {
            e.Handled = true;
            // Repeats are marked handled but do not run the action again.
            if (!e.IsRepeat) action();
            return true;
        }
        return false;
    }

    // 버튼은 눌렀다 떼는 키 입력으로 보낸다.
    private void Press(string name)
    {
        // Sidebar buttons before boot do nothing.
        if (!_booted) return;
        // A named key press (for example GoBack) that the device handles as a full press and
        // release.
        Send(new InputEvent { KeyEvent = new KeyboardEvent { EventType = KeyboardEvent.Types.KeyEventType.Keypress, Key = name } });
    }

    // 볼륨 조작키는 "하드웨어 볼륨 키의 대체" 성격이다.
    private async void PressEvdev(int code)
    {
        // Sends down, waits 60 ms, then up, without blocking the caller.
        if (!_booted) return;
        Send(Evdev(KeyboardEvent.Types.KeyEventType.Keydown, code));
        await Task.Delay(60);
        Send(Evdev(KeyboardEvent.Types.KeyEventType.Keyup, code));
    }

    /// <summary>
    /// Builds a single evdev key event of the given type.
    /// </summary>
    private static InputEvent Evdev(KeyboardEvent.Types.KeyEventType type, int code)
        => new() { KeyEvent = new KeyboardEvent { CodeType = KeyboardEvent.Types.KeyCodeType.Evdev, EventType = type, KeyCode = code } };

    // 진단 정보를 보내기 전에 사용자에게 먼저 보인다. 그래픽은 엔진 정보에서 얻는다.
    private async void OnReportProblem(object sender, RoutedEventArgs e)
    {
        // Graphics details are queried only from a booted device; otherwise the report says
        // unknown.
        _graphicsInfo = _connection is not null && _booted
            ? "graphics: " + await Engine.GraphicsInfoAsync(_connection.Serial)
            : "graphics: unknown";
        // A missing assembly version is reported as dev.
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "dev";
        // One line per fact: app version, OS, host memory and cores, graphics, emulated device,
        // current game.
        var info = string.Join("\n",
            $"Aircade {version}",
            Environment.OSVersion.VersionString,
            $"RAM {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824}GB, cores {Environment.ProcessorCount}",
            _graphicsInfo,
            $"device: {Engine.Width}x{Engine.Height} {Engine.Device.Dpi}dpi {Engine.Device.Fps}fps, cores {Engine.Device.Cores}, memory {Engine.Device.MemoryMB}MB",
            "game: " + (_package ?? "none"));
        // Copies to the clipboard before asking, so the text is available whichever button is
        // chosen.
        Clipboard.SetText(info);
        var follow = MessageBox.Show(this,
            L.F($"진단 정보를 복사했습니다. 의견 보드가 열리면 글에 붙여넣어 주세요.\n\n{info}\n\n엔진 기록도 파일로 만들까요? 개인정보를 지운 파일이 Aircade 폴더에 저장되고, 직접 첨부할 때만 전달됩니다."),
            L.T("문제 신고"), MessageBoxButton.YesNoCancel);
        // '예'는 파일을 먼저 만든 뒤 그 위치를 드러내 파일을 놓치지 않게 한다. 의견 보드 열기는 어느 경우든 맨 마지막이다.
        if (follow == MessageBoxResult.Cancel) return;
        // Yes writes the log file and opens Explorer with it selected. No skips the file, and
        // Cancel stops before the board opens.
        if (follow == MessageBoxResult.Yes) Process.Start("explorer.exe", "/select,\"" + DiagnosticLog.Save(info) + "\"")?.Dispose();
        Process.Start(new ProcessStartInfo(ReportBoard) { UseShellExecute = true });
    }

    private void OnKeySettings(object sender, RoutedEventArgs e)
    {
        // Key maps are stored per game, so editing needs a booted device and a known package.
        if (!_booted || _package is null) return;
        UnlockMouse();
        // The same button toggles editing, so pressing it during editing saves and exits.
        if (_edit != EditStep.Off)
        {
            FinishEditing();
            return;
        }
        // Keys pressed before entering the editor would otherwise stay pressed.
        ReleaseHeldKeys();   // 편집 모드로 들어가기 전에 눌린 가상 키를 놓는다.
        _edit = EditStep.ChooseSpot;
        ShowEditing(true);
        ShowEditHint();
    }

    // '키 설정' 버튼만 살아 있고 나머지는 어둡게 내려앉는다.
    private void ShowEditing(bool editing)
    {
        // The shade dims the screen so the labels stand out.
        EditShade.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        KeymapButton.Tag = editing ? "On" : "Keymap";   // 편집 중에는 누르는 색을 빼 위치를 잃지 않게 한다.
        // On exit from editing, buttons that need Android stay disabled until boot.
        foreach (var control in Sidebar.Children.OfType<Button>())
            if (control != KeymapButton) control.IsEnabled = !editing && (_booted || !NeedsAndroid(control));
        // '키 설정' 버튼 자체는 잠그지 않는다. 잠그면 편집을 끝낼 길이 사라진다.
    }

    // 부팅 전에는 사이드바가 버튼을 그리지만 누를 수는 없어야 한다. 기기를 건드리는 버튼만 행으로 지정해 둔다.
    private static bool NeedsAndroid(Button button) => Grid.GetRow(button) switch
    {
        0 or 1 or 2 or 4 or 5 or 6 or 8 => true,   // 뒤로·홈·앱 전환·키 설정·스크린샷·회전·소리
        _ => false
    };

    /// <summary>
    /// Only buttons that need Android change; the rest stay usable before boot.
    /// </summary>
    private void SetSidebarEnabled(bool booted)
    {
        // Enables or disables each Android-dependent button to match the boot state.
        foreach (var button in Sidebar.Children.OfType<Button>())
            if (NeedsAndroid(button)) button.IsEnabled = booted;
    }

    private void ShowEditHint(string? text = null)
    {
        // With no text, shows the default spot-picking instructions.
        EditHintText.Text = text ?? L.T("키를 넣을 자리를 클릭하세요. 표시를 오른쪽 클릭하면 지웁니다. 끝내려면 Esc");
        EditHint.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Esc backs out one stage: from key choice to spot choice, or from spot choice out of the
    /// editor. Any other key is offered for assignment.
    /// </summary>
    private void HandleEditKey(Key key)
    {
        if (key == Key.Escape)
        {
            if (_edit == EditStep.ChooseKey)
            {
                _edit = EditStep.ChooseSpot;   // 자리를 고른 뒤의 한 단계 뒤로
                ShowEditHint();
            }
            else FinishEditing();
            return;
        }
        // AssignKey ignores the key unless a spot has been chosen.
        AssignKey(key.ToString());
    }

    private void AssignKey(string name)
    {
        // Assignment only happens after a spot has been picked.
        if (_edit != EditStep.ChooseKey || _keyMap is null) return;
        // WASD 는 한 키를 누르면 묶음이 생긴다. 이동은 단발 탭으로 놓치기 쉬우니 네 키를 한 묶음으로 둔다.
        var wanted = name == "W" ? new[] { "W", "A", "S", "D" } : [name];
        // Removes every binding that uses any wanted key, so a key is bound in one place only.
        // Pressing W at a new spot also drops older taps on A, S or D.
        _keyMap.Bindings.RemoveAll(b => wanted.Any(b.Uses));
        _keyMap.Bindings.Add(name == "W"
            ? new KeyBinding { Type = "joystick", X = _editSpot.X, Y = _editSpot.Y, Up = "W", Left = "A", Down = "S", Right = "D" }
            : new KeyBinding { Type = "tap", X = _editSpot.X, Y = _editSpot.Y, Key = name });
        // Returns to spot choice so the next binding can be placed right away.
        _edit = EditStep.ChooseSpot;
        ShowEditHint();
        DrawKeyLabels();
    }

    private void OnRightMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Under lock, right release goes to the mapper as MouseRight.
        if (_mouseLocked) External("MouseRight", down: false);
    }

    private void OnRightMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_mouseLocked)
        {
            External("MouseRight", down: true);
            return;
        }
        // After a spot is picked, right-click places the look area there instead of assigning a
        // key.
        if (_edit == EditStep.ChooseKey && _keyMap is not null)
        {
            _keyMap.Bindings.RemoveAll(b => b.Type == "look");   // 시점 영역은 하나뿐
            _keyMap.Bindings.Add(new KeyBinding { Type = "look", X = _editSpot.X, Y = _editSpot.Y, Radius = 0.3 });
            _edit = EditStep.ChooseSpot;
            ShowEditHint();
            DrawKeyLabels();
            return;
        }
        // In spot choice, right-click deletes the nearest binding.
        if (_edit != EditStep.ChooseSpot || _keyMap is null) return;
        var (x, y) = DisplayPoint(e);
        // Nearest binding by squared distance in display units; bindings store fractions, so they
        // are scaled by the display size.
        var hit = _keyMap.Bindings.OrderBy(b => Math.Pow(b.X * _geometry.DisplayWidth - x, 2) + Math.Pow(b.Y * _geometry.DisplayHeight - y, 2)).FirstOrDefault();
        // Deletes only within 100 display units. Example: a binding at (0.5, 0.5) on 1080 by 1920
        // sits at (540, 960); a click at (600, 1000) gives 3600 + 1600 = 5200, which is at most
        // 10000, so it is removed.
        if (hit is not null && Math.Pow(hit.X * _geometry.DisplayWidth - x, 2) + Math.Pow(hit.Y * _geometry.DisplayHeight - y, 2) <= 100 * 100)
        {
            _keyMap.Bindings.Remove(hit);                       // 찍은 자리에 가장 가까운 묶음을 지운다.
            DrawKeyLabels();
        }
    }

    /// <summary>
    /// Leaves the editor, saves the map under the current profile, and rebuilds the mapper from it.
    /// </summary>
    private void FinishEditing()
    {
        _edit = EditStep.Off;
        ShowEditing(false);
        EditHint.Visibility = Visibility.Collapsed;
        // Without a map there is nothing to save.
        if (_keyMap is null) return;
        _keyMaps.Save(_keyMap, _profile);
        LoadKeyMap(_keyMap);
    }

    private void DrawKeyLabels()
    {
        KeyLabels.Children.Clear();
        // Labels show while editing, or outside editing only when the show-keys preference is on.
        if (_keyMap is null || (_edit == EditStep.Off && !_prefs.ShowKeys)) return;
        // Fit gives the offset and scale of the displayed image inside the area.
        var (left, top, scale) = _geometry.Fit(ScreenArea.ActualWidth, ScreenArea.ActualHeight);
        foreach (var binding in _keyMap.Bindings)
        {
            var text = binding.Type switch
            {
                "joystick" => binding.Up + binding.Left + binding.Down + binding.Right,
                "look" => L.T("시점"),
                _ => binding.Key ?? ""
            };
            var chip = new Border
            {
                Background = (Brush)FindResource("Overlay.Chip"),
                BorderBrush = (Brush)FindResource(_edit == EditStep.Off ? "Overlay.Border" : "Accent"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                MinWidth = 30, Height = 30, Padding = new Thickness(8, 0, 8, 0),
                Opacity = _edit == EditStep.Off ? _prefs.KeyOpacity : 1,
                Child = new TextBlock { Text = text, Foreground = (Brush)FindResource("Text.Primary"), FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Measuring first gives the chip's size, so it can be centred on the binding.
            chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Example: X 0.5 on a 1080-wide display at scale 0.5 with left offset 10 is 10 + 270,
            // minus half the chip width.
            Canvas.SetLeft(chip, left + (binding.X * _geometry.DisplayWidth * scale) - chip.DesiredSize.Width / 2);
            Canvas.SetTop(chip, top + (binding.Y * _geometry.DisplayHeight * scale) - chip.DesiredSize.Height / 2);
            KeyLabels.Children.Add(chip);
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => Press("GoBack");
    private void OnHome(object sender, RoutedEventArgs e) => Press("GoHome");
    private void OnRecents(object sender, RoutedEventArgs e) => Press("AppSwitch");
    private void OnVolumeUp(object sender, RoutedEventArgs e) => PressEvdev(115);    // KEY_VOLUMEUP
    private void OnVolumeDown(object sender, RoutedEventArgs e) => PressEvdev(114);  // KEY_VOLUMEDOWN

    // 스크린샷은 설정의 저장 폴더로 보내고 소리로 알린다.
    private void OnScreenshot(object sender, RoutedEventArgs e)
    {
        // Screenshots need a device frame.
        if (!_booted) return;
        // The file name uses a timestamp with dots, because colons are not allowed in Windows file
        // names.
        var path = System.IO.Path.Combine(_prefs.EffectiveSaveFolder,
            $"Aircade {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
        // 보이는 화면과 저장본을 같게 한다. 회전한 화면은 보이는 방향으로 돌려 저장한다.
        BitmapSource source = _geometry.Rotated
            ? new TransformedBitmap(_bitmap, new RotateTransform(-90))
            : _bitmap;
        // Encodes the visible orientation as PNG, then plays a sound once the file is written.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = System.IO.File.Create(path);
        encoder.Save(stream);
        System.Media.SystemSounds.Asterisk.Play();
    }

    // 전체 화면은 창을 숨기지 않고 테두리만 없앤다.
    private void OnFullScreen(object sender, RoutedEventArgs e)
    {
        // Toggles; the saved state, style and resize mode are restored on the second call.
        _fullScreen = !_fullScreen;
        if (_fullScreen)
        {
            _stateBeforeFullScreen = WindowState;
            _styleBeforeFullScreen = WindowStyle;
            _resizeBeforeFullScreen = ResizeMode;
            WindowState = WindowState.Normal;   // Maximized 상태에서는 WindowStyle 이 적용되지 않는다.
            // No border and no resizing while in full screen.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Maximizing after removing the border makes the window fill the screen.
            WindowState = WindowState.Maximized;
        }
        else
        {
            // Style and resize mode are restored before state, so a restored maximized window gets
            // its frame back.
            WindowStyle = _styleBeforeFullScreen;
            ResizeMode = _resizeBeforeFullScreen;
            WindowState = _stateBeforeFullScreen;
        }
    }

    /// <summary>
    /// Maps each hotkey id to its action. OnSound and OnMore index this table by id, so every id
    /// they use must be added here.
    /// </summary>
    private void BuildActions()
    {
        // One shared, empty event argument for handlers that ignore it.
        var none = new RoutedEventArgs();
        void Add(string id, Action action) => _actions[id] = action;
        Add("back", () => OnBack(this, none));
        Add("home", () => OnHome(this, none));
        Add("recents", () => OnRecents(this, none));
        Add("rotate", () => OnRotate(this, none));
        Add("shake", () => OnDevice(Engine.ShakeAsync));
        Add("volumeUp", () => OnVolumeUp(this, none));
        Add("volumeDown", () => OnVolumeDown(this, none));
        Add("mute", () => OnDevice(ToggleMuteAsync));
        Add("screenshot", () => OnScreenshot(this, none));
        Add("record", ToggleRecording);
        Add("fullscreen", () => OnFullScreen(this, none));
        Add("install", ChooseApk);
        Add("keySettings", () => OnKeySettings(this, none));
        // Toggles the preference through SetPrefs, which saves it and redraws labels.
        Add("showKeys", () => SetPrefs(_prefs with { ShowKeys = !_prefs.ShowKeys }));
        Add("mouseLock", ToggleMouseLock);
        Add("settings", () => OnSettings(this, none));
        Add("manager", AppLauncher.OpenManager);
    }

    /// <summary>
    /// Runs a device command with the serial, or shows a 3-second hint if the device is not booted
    /// or connected.
    /// </summary>
    private async void OnDevice(Func<string, Task> work)
    {
        if (!_booted || _connection is not { } connection)
        {
            ShowHint(L.T("안드로이드가 켜진 뒤에 쓸 수 있습니다."), 3);
            return;
        }
        await work(connection.Serial);
    }

    /// <summary>
    /// Shows a hint in the edit hint bar. It does nothing while editing, because that bar then
    /// holds the editor instructions.
    /// </summary>
    private async void ShowHint(string text, double? seconds = null)
    {
        if (_edit != EditStep.Off) return;
        // The version is captured so a later hint is not hidden by this call's timer.
        var version = ++_hintVersion;
        EditHintText.Text = text;
        EditHint.Visibility = Visibility.Visible;
        // Without a duration, the hint stays until another hint or the editor replaces it.
        if (seconds is not { } delay) return;
        await Task.Delay(TimeSpan.FromSeconds(delay));
        // Hides only if no newer hint has appeared and the editor has not taken over the bar.
        if (version == _hintVersion && _edit == EditStep.Off) EditHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows splash ads on the cover, rotating every few seconds (8 by default), and refreshes the
    /// ad set in the background.
    /// </summary>
    private void StartAds()
    {
        SplashAdHost.Content = _splashAd;
        AdCard.Prefetch(_adSet);
        _splashOrder = Ads.Rotation(Ads.ForSlot(_adSet, "splash", "windows"));
        NextSplashAd();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_adSet.Rules?.SplashRotateSeconds ?? 8) };
        // The timer keeps ticking after boot but advances ads only while the cover is visible.
        timer.Tick += (_, _) => { if (Cover.Visibility == Visibility.Visible) NextSplashAd(); };
        timer.Start();
        RefreshAdsAsync();
    }

    private async Task RefreshAdsAsync()
    {
        // A null refresh keeps the current ad set.
        if (await Ads.RefreshAsync(_adSet.Version) is not { } fresh) return;
        _adSet = fresh;
        AdCard.Prefetch(_adSet);
        _splashOrder = Ads.Rotation(Ads.ForSlot(_adSet, "splash", "windows"));
    }

    /// <summary>
    /// With no splash ads, the host hides and the loading box is centred instead.
    /// </summary>
    private void NextSplashAd()
    {
        var any = _splashOrder.Count > 0;
        SplashAdHost.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        LoadingBox.VerticalAlignment = any ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        // Wraps around the list. Example: with 3 ads, index 4 shows ad 1.
        if (any) _splashAd.Show(_splashOrder[_splashIndex++ % _splashOrder.Count]);
    }

    /// <summary>
    /// Starts the promo timer once. The first card appears after the first delay (300 seconds by
    /// default); later ones follow at the repeat interval (1800 seconds by default).
    /// </summary>
    private void SchedulePromoAds()
    {
        if (_promoTimer is not null) return;
        _promoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_adSet.Rules?.PromoFirstSeconds ?? 300) };
        _promoTimer.Tick += (_, _) =>
        {
            // After the first tick, the interval switches to the repeat period.
            _promoTimer.Interval = TimeSpan.FromSeconds(_adSet.Rules?.PromoEverySeconds ?? 1800);
            ShowPromoAd();
        };
        _promoTimer.Start();
    }

    private void ShowPromoAd()
    {
        // Skips while a card is showing, the mouse is locked, the editor is open, or the rules
        // disallow promos.
        if (_promoAd is not null || _mouseLocked || _edit != EditStep.Off || !Ads.PromoAllowed(_adSet.Rules)) return;
        if (Ads.Pick(Ads.ForSlot(_adSet, "promo", "windows"), null) is not { } ad) return;
        var card = new AdCard(AdCard.Kind.Promo, false);
        card.Show(ad);
        // The card's own close button clears it immediately.
        card.Closed += HidePromoAd;
        PromoAdHost.Content = card;
        _promoAd = card;
        Ads.RecordPromo();
        var hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_adSet.Rules?.PromoShowSeconds ?? 12) };
        // Each card gets its own hide timer, which stops after one tick.
        hide.Tick += (_, _) =>
        {
            hide.Stop();
            // Hides only if this card is still the one showing.
            if (_promoAd == card) HidePromoAd();
        };
        hide.Start();
    }

    private void HidePromoAd()
    {
        PromoAdHost.Content = null;
        _promoAd = null;
    }

    private async void RunPreinstall(string serial)
    {
        // Runs the preinstall off the UI thread; the result lists the installed ads.
        var installed = await Task.Run(() => Preinstall.RunAsync(serial, _adSet));
        // With no installs, no hint is shown.
        if (installed.Count == 0) return;
        ShowHint(L.F($"추천 게임을 설치했습니다: {string.Join(", ", installed.Select(ad => ad.Title))}. 필요 없으면 지워도 다시 설치되지 않습니다."), 7);
    }

    /// <summary>
    /// Checks for a release. A manual check always reports the result; an automatic one prompts
    /// only when ShouldPrompt allows it.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        var release = await Task.Run(() => Updater.CheckAsync());
        // A null result means there is no newer release.
        if (release is null)
        {
            if (manual) MessageBox.Show(this, L.F($"Aircade {Updater.Current} 을 쓰고 있습니다."), L.T("최신 버전입니다"));
            return;
        }
        if (!manual && !Updater.ShouldPrompt(release)) return;
        // Null release notes are dropped so only the restart notice remains.
        var text = string.Join("\n\n", new[] { release.Notes, L.T("업데이트하면 안드로이드가 다시 시작됩니다. 설치한 게임과 데이터는 그대로입니다.") }.Where(t => t is not null));
        if (MessageBox.Show(this, text, L.F($"새 버전이 나왔습니다 ({release.Version})"),
                            MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            // Declining is recorded so ShouldPrompt can suppress later automatic prompts.
            Updater.Decline(release);
            return;
        }
        await UpdateAsync(release);
    }

    private async Task UpdateAsync(ReleaseInfo info)
    {
        var install = AppContext.BaseDirectory;
        // Checks that the install folder is writable before downloading.
        if (!Updater.CanWrite(install))
        {
            UpdateFailed(L.T("앱이 있는 폴더에 쓸 수 없습니다."));
            return;
        }
        Cover.Visibility = Visibility.Visible;
        SetupPanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;
        Status.Text = L.T("새 버전을 받는 중…");
        StatusDetail.Visibility = Visibility.Collapsed;
        try
        {
            // Downloads and prepares the new version off the UI thread, returning what
            // Updater.Launch needs.
            var fresh = await Task.Run(() => Updater.PrepareAsync(info));
            Status.Text = L.T("업데이트하고 다시 켜는 중…");
            // Same shutdown order as RestartAppAsync: mark stopped, cancel loops, stop the engine,
            // then launch and close.
            _stopped = true;
            _closing.Cancel();
            var running = _connection ?? Engine.RunningConnection();
            if (running is not null) await Engine.StopAsync(running);
            Updater.Launch(fresh, install);
            _quitConfirmed = true;
            Close();
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException)
        {
            // After a failure, the cover is shown again only if the device had not booted.
            Cover.Visibility = _booted ? Visibility.Collapsed : Visibility.Visible;
            UpdateFailed(error.Message);
        }
    }

    private void UpdateFailed(string reason)
    {
        // OK opens the download page; Cancel just closes the message.
        if (MessageBox.Show(this, reason + L.T(" 다운로드 페이지에서 새 버전을 받아 바꿔 주세요."), L.T("업데이트하지 못했습니다"),
                            MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            OpenLink("https://vendor.example/aircade");
    }

    private void OnManager(object sender, RoutedEventArgs e) => AppLauncher.OpenManager();

    /// <summary>
    /// Builds a 16-unit menu icon by scaling a 20-unit stroked path from the app resource named
    /// Icon. plus the name.
    /// </summary>
    private static Viewbox MenuIcon(string name) => new()
    {
        Width = 16,
        Height = 16,
        Child = new System.Windows.Shapes.Path
        {
            Width = 20,
            Height = 20,
            Data = (System.Windows.Media.Geometry)Application.Current.FindResource("Icon." + name),
            Stroke = Brushes.Gray,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        }
    };

    /// <summary>
    /// Builds the sound menu beside the button. Names come from the default hotkey list, shortcuts
    /// from the current table, and clicks run the same actions as the hotkeys.
    /// </summary>
    private void OnSound(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Left };
        // Only mute shows a check mark, reflecting the last state the device reported.
        foreach (var (id, isChecked) in new[] { ("volumeUp", false), ("volumeDown", false), ("mute", _muted) })
        {
            var item = new MenuItem
            {
                Header = HotkeyTable.Defaults.First(d => d.Id == id).Name,
                IsChecked = isChecked,
                InputGestureText = _hotkeys.Key(id)?.Title ?? ""
            };
            // The action is fetched before the lambda is created, so the click runs that captured
            // action.
            var action = _actions[id];
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the More menu. Item and Command add to whatever target points at, and Group adds a
    /// submenu and redirects target into it.
    /// </summary>
    private void OnMore(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Left };
        var target = menu.Items;

        void Item(string title, Action action, bool isChecked = false, string? gesture = null)
        {
            var item = new MenuItem { Header = title, IsChecked = isChecked, InputGestureText = gesture ?? "" };
            item.Click += (_, _) => action();
            target.Add(item);
        }

        // Uses a hotkey's default name and current shortcut, and runs its action from the table.
        void Command(string id, bool isChecked = false)
            => Item(HotkeyTable.Defaults.First(d => d.Id == id).Name, _actions[id], isChecked, _hotkeys.Key(id)?.Title);

        void Group(string title, string icon)
        {
            var group = new MenuItem { Header = title, Icon = MenuIcon(icon) };
            menu.Items.Add(group);
            // Later items go into this submenu until target is reassigned.
            target = group.Items;
        }

        Command("manager");
        menu.Items.Add(new Separator());
        Group(L.T("기기"), "home");
        Command("back");
        Command("home");
        Command("recents");
        target.Add(new Separator());
        Command("rotate");
        Command("shake");
        target.Add(new Separator());
        Item(L.T("비행기 모드"), () => OnDevice(ToggleAirplaneAsync), _airplane);
        Item(L.T("위치 지정…"), ChooseLocation);
        Item(L.T("메모리 정리"), () => OnDevice(CleanMemoryAsync));
        Group(L.T("소리"), "volume-up");
        Command("volumeUp");
        Command("volumeDown");
        Command("mute", _muted);
        Group(L.T("화면·파일"), "folder-media");
        Command("screenshot");
        Command("record", _recorder is not null);
        target.Add(new Separator());
        Command("install");
        Item(L.T("공유 폴더 열기"), () => OnDevice(OpenSharedFolderAsync));
        Item(L.T("미디어 폴더 열기"), () => OnDevice(OpenMediaFolderAsync));
        Group(L.T("키·마우스"), "keymap");
        Command("keySettings");
        Command("showKeys", _prefs.ShowKeys);
        target.Add(BuildProfileMenu());
        Command("mouseLock", _mouseLocked);
        Group(L.T("창"), "fullscreen");
        Command("fullscreen");
        Item(L.T("항상 위"), () => SetPrefs(_prefs with { AlwaysOnTop = !_prefs.AlwaysOnTop }), _prefs.AlwaysOnTop);
        // Back to the top level before the final separator and the help group.
        target = menu.Items;
        menu.Items.Add(new Separator());
        Group(L.T("도움말"), "report");
        Item(L.T("문제 신고…"), () => OnReportProblem(this, new RoutedEventArgs()));
        Item(L.T("광고 문의…"), () => OpenLink(AdInquiry.Page("menu").ToString()));
        target.Add(new Separator());
        Item(L.T("개인정보 처리방침"), () => OpenLink("https://vendor.example/aircade/privacy"));
        Item(L.T("이용약관"), () => OpenLink("https://vendor.example/aircade/terms"));
        Item(L.T("MelleTia가 만든 서비스"), () => OpenLink("https://vendor.example/apps?from=aircade&lang=ko"));
        // Runs a manual check that always reports its result.
        Item(L.F($"업데이트 확인… (지금 {Updater.Current})"), () => CheckForUpdatesAsync(manual: true));
        menu.IsOpen = true;
    }

    private static void OpenLink(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Builds the key profile submenu for the current game, or a disabled placeholder before any
    /// game is known.
    /// </summary>
    private MenuItem BuildProfileMenu()
    {
        var root = new MenuItem { Header = L.T("키 프로필") };

        void Item(string title, Action action, bool isChecked = false, bool enabled = true)
        {
            var item = new MenuItem { Header = title, IsChecked = isChecked, IsEnabled = enabled };
            item.Click += (_, _) => action();
            root.Items.Add(item);
        }

        if (_package is not { } package)
        {
            root.Items.Add(new MenuItem { Header = L.T("게임을 켠 뒤에 쓸 수 있습니다"), IsEnabled = false });
            return root;
        }
        foreach (var name in _keyMaps.Profiles(package))
            Item(KeyMapStore.DisplayName(name), () => SwitchProfile(name), name == _profile);
        root.Items.Add(new Separator());
        Item(L.T("새 프로필…"), NewProfile);
        // The default profile cannot be deleted; it is the fallback after any deletion.
        Item(L.T("지금 프로필 삭제"), DeleteProfile, enabled: _profile != KeyMapStore.DefaultProfile);
        root.Items.Add(new Separator());
        Item(L.T("내보내기…"), ExportKeys);
        Item(L.T("불러오기…"), ImportKeys);
        return root;
    }

    /// <summary>
    /// Releases held keys, then activates, stores and loads the named profile for the current game.
    /// </summary>
    private void SwitchProfile(string name)
    {
        if (_package is not { } package) return;
        // Release happens before the map changes, so it goes through the old mapper.
        ReleaseHeldKeys();
        _keyMaps.SetActive(package, name);
        _profile = name;
        LoadKeyMap(_keyMaps.Load(package, name));
        ShowHint(L.F($"키 프로필: {KeyMapStore.DisplayName(name)}"), 2);
    }

    /// <summary>
    /// Saves a copy of the current map under a new name and switches to it.
    /// </summary>
    private void NewProfile()
    {
        if (_package is not { } package || _keyMap is null) return;
        if (TextPrompt.Ask(this, L.T("새 키 프로필"), L.T("지금 설정을 복사해 새 프로필을 만듭니다."), "") is not { } typed) return;
        var name = KeyMapStore.CleanName(typed);
        // A null result from CleanName or an existing name is rejected with a hint.
        if (name is null || _keyMaps.Profiles(package).Contains(name))
        {
            ShowHint(L.T("쓸 수 없는 이름입니다."), 3);
            return;
        }
        _keyMaps.Save(_keyMap, name);
        SwitchProfile(name);
    }

    /// <summary>
    /// Deletes the active profile and falls back to the default.
    /// </summary>
    private void DeleteProfile()
    {
        if (_package is not { } package) return;
        _keyMaps.Delete(package, _profile);
        SwitchProfile(KeyMapStore.DefaultProfile);
    }

    private void ExportKeys()
    {
        // Nothing to export without a loaded map.
        if (_keyMap is null) return;
        // The suggested file name combines the game package and profile name.
        var dialog = new SaveFileDialog
        {
            Filter = L.T("키 설정 (*.json)|*.json"),
            FileName = _package + " " + _profile + ".json"
        };
        if (dialog.ShowDialog(this) != true) return;
        File.WriteAllText(dialog.FileName, _keyMap.ToJson());
        ShowHint(L.T("키 설정을 내보냈습니다."), 2);
    }

    private void ImportKeys()
    {
        if (_package is not { } package) return;
        var dialog = new OpenFileDialog { Filter = L.T("키 설정 (*.json)|*.json") };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Import returns the name of the stored profile, and the window switches to it.
            SwitchProfile(_keyMaps.Import(dialog.FileName, package));
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or IOException)
        {
            // Unreadable files or malformed JSON only produce a hint.
            ShowHint(L.T("이 파일은 키 설정이 아닙니다."), 3);
        }
    }

    /// <summary>
    /// Input from mouse buttons under lock and from the gamepad. In key choice, a press assigns its
    /// name; otherwise only names bound in the current map are sent.
    /// </summary>
    private void External(string name, bool down)
    {
        if (_edit == EditStep.ChooseKey && down)
        {
            AssignKey(name);
            return;
        }
        // Nothing is sent while editing, without a mapper, or for an unbound name.
        if (_edit != EditStep.Off || _keyMapper is not { } mapper || !mapper.IsBound(name)) return;
        SendMapped(down ? mapper.KeyDown(name) : mapper.KeyUp(name));
    }

    private void StartGamepad(string serial)
    {
        // Created once per window; disposed when the window closes.
        if (_gamepad is not null) return;
        // Callbacks are, in order: buttons, stick look movement (ignored while editing), look
        // release, connection changes, and the device's vibration state.
        _gamepad = new GamepadPoller(External,
            (dx, dy) => { if (_edit == EditStep.Off && _keyMapper is { } mapper) SendMapped(mapper.LookMove(dx, dy)); },
            () => { if (_keyMapper is { } mapper) SendMapped(mapper.ReleaseLook()); },
            connected => ShowHint(connected ? L.T("게임패드 연결됨. 키 설정에서 버튼을 지정할 수 있습니다.") : L.T("게임패드 연결이 끊겼습니다."), 4),
            () => Engine.IsVibratingAsync(serial));
    }

    /// <summary>
    /// Toggles mouse lock. Locking requires a look area in the current map and editing to be off.
    /// </summary>
    private void ToggleMouseLock()
    {
        if (_mouseLocked)
        {
            UnlockMouse();
            return;
        }
        if (_keyMap?.HasLook != true || _edit != EditStep.Off)
        {
            ShowHint(L.T("먼저 키 설정에서 시점 영역을 정하세요. 자리를 클릭한 뒤 오른쪽 클릭입니다."), 4);
            return;
        }
        _mouseLocked = true;
        // Capture keeps move events coming even when the cursor is over other parts of the window.
        ScreenArea.CaptureMouse();
        ScreenArea.Cursor = Cursors.None;
        Crosshair.Visibility = _prefs.ShowCrosshair ? Visibility.Visible : Visibility.Collapsed;
        // Centring sets the reference point that LockedMouseMoved measures from.
        CenterCursor();
        ShowHint(L.T("마우스 잠금 중. 풀려면 Esc"), 2);
    }

    private void UnlockMouse()
    {
        // Calling this when not locked does nothing, so focus and game changes can call it freely.
        if (!_mouseLocked) return;
        _mouseLocked = false;
        // Lifts the look touch before giving the cursor back.
        if (_keyMapper is { } mapper) SendMapped(mapper.ReleaseLook());
        ScreenArea.ReleaseMouseCapture();
        Crosshair.Visibility = Visibility.Collapsed;
        ApplyCursor();
    }

    private void CenterCursor()
    {
        // PointToScreen returns physical pixels, which SetCursorPos and GetCursorPos also use.
        _lockCenter = ScreenArea.PointToScreen(new Point(ScreenArea.ActualWidth / 2, ScreenArea.ActualHeight / 2));
        SetCursorPos((int)_lockCenter.X, (int)_lockCenter.Y);
    }

    /// <summary>
    /// Turns cursor movement from the centre into look movement, then snaps the cursor back.
    /// </summary>
    private void LockedMouseMoved()
    {
        if (!GetCursorPos(out var cursor)) return;
        double dx = cursor.X - (int)_lockCenter.X;
        double dy = cursor.Y - (int)_lockCenter.Y;
        // A move with no offset, such as the one re-centring can cause, sends nothing.
        if (dx == 0 && dy == 0) return;
        SetCursorPos((int)_lockCenter.X, (int)_lockCenter.Y);
        var (_, _, scale) = _geometry.Fit(ScreenArea.ActualWidth, ScreenArea.ActualHeight);
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Screen pixels are divided by scale times DPI to get display units, then multiplied by
        // sensitivity. Example: scale 0.5 and DPI 1.25 give a factor of sensitivity / 0.625, so a
        // 10-pixel move at sensitivity 1 becomes 16. The 0.01 floor avoids division by zero.
        var factor = _prefs.LookSensitivity / Math.Max(scale * dpi, 0.01);
        if (_keyMapper is { } mapper) SendMapped(mapper.LookMove(dx * factor, dy * factor));
    }

    /// <summary>
    /// Rotation requires a booted device.
    /// </summary>
    private void OnRotate(object sender, RoutedEventArgs e) => OnDevice(async serial =>
    {
        // Unlocks and releases keys first, since the coordinates they used are about to change.
        UnlockMouse();
        ReleaseHeldKeys();
        var rotated = !_geometry.Rotated;
        // The device is rotated first; the local geometry changes only after that succeeds.
        await Engine.SetRotatedAsync(serial, rotated);
        _geometry = _geometry with { Rotated = rotated };
        // The image is turned by -90 degrees to match.
        Screen.LayoutTransform = rotated ? new RotateTransform(-90) : Transform.Identity;
        // Rebuilds the mapper and labels for the rotated display size.
        if (_keyMap is not null) LoadKeyMap(_keyMap);
        FitRotatedWindow();
    });

    /// <summary>
    /// Resizes a normal-state window to the rotated shape, keeping the screen area's longest side
    /// where the work area allows.
    /// </summary>
    private void FitRotatedWindow()
    {
        if (WindowState != WindowState.Normal) return;
        var chrome = ActualWidth - ScreenArea.ActualWidth - SidebarWidth;
        var reserved = ActualHeight - ScreenArea.ActualHeight;
        var work = SystemParameters.WorkArea;
        var longest = Math.Max(ScreenArea.ActualWidth, ScreenArea.ActualHeight);
        double width = _geometry.DisplayWidth;
        double height = _geometry.DisplayHeight;
        // Example: if the longest side is 960 and the display is 1920 by 1080, the scale is at
        // most 0.5, giving a 960 by 540 screen area.
        var scale = Math.Min(longest / Math.Max(width, height), Math.Min((work.Width - SidebarWidth - chrome) / width, (work.Height - reserved) / height));
        Width = Math.Round(width * scale) + SidebarWidth + chrome;
        Height = Math.Round(height * scale) + reserved;
        // Pulls the window back inside the work area if the new size pushes it past the bottom or
        // right edge.
        if (Top + Height > work.Bottom) Top = work.Top;
        if (Left + Width > work.Right) Left = Math.Max(work.Left, work.Right - Width);
    }

    private async Task ToggleMuteAsync(string serial)
    {
        // The device returns the new mute state, which the menu check mark then shows.
        _muted = await Engine.ToggleMuteAsync(serial);
        ShowHint(_muted ? L.T("음소거") : L.T("음소거 해제"), 2);
    }

    private async Task ToggleAirplaneAsync(string serial)
    {
        // Stores the airplane state the device reports, for the menu check mark.
        _airplane = await Engine.ToggleAirplaneAsync(serial);
        ShowHint(_airplane ? L.T("비행기 모드 켬") : L.T("비행기 모드 끔"), 2);
    }

    private async Task CleanMemoryAsync(string serial)
    {
        // The device reports the freed memory in MB.
        var freed = await Engine.CleanMemoryAsync(serial);
        ShowHint(L.F($"메모리 정리: {freed} MB 확보"), 3);
    }

    private void ChooseLocation()
    {
        // Prefills the prompt with the saved location, or an example coordinate.
        if (TextPrompt.Ask(this, L.T("위치 지정"), L.T("위도, 경도를 입력하세요. 예: 37.5665, 126.9780"),
                           SettingsStore.Current.Location?.Text ?? "37.5665, 126.9780") is not { } typed) return;
        // Parse returns null for malformed input or values outside the latitude and longitude
        // ranges.
        if (GeoPoint.Parse(typed) is not { } point)
        {
            ShowHint(L.T("위도는 -90~90, 경도는 -180~180 사이여야 합니다."), 4);
            return;
        }
        // Saved even without a device; it is sent only if the device is booted.
        SettingsStore.Current.Location = point;
        OnDevice(async serial =>
        {
            await Engine.SetLocationAsync(serial, point);
            ShowHint(L.T("위치를 지정했습니다."), 2);
        });
    }

    private void ChooseApk()
    {
        var dialog = new OpenFileDialog
        {
            Filter = L.T("안드로이드 앱 (*.apk;*.apks;*.xapk)|*.apk;*.apks;*.xapk"),
            Multiselect = true
        };
        // All selected files go through the same path as dropped files.
        if (dialog.ShowDialog(this) == true) HandleFiles(dialog.FileNames);
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        // Highlights only when the drag carries files.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) DropHighlight.Visibility = Visibility.Visible;
    }

    private void OnDragLeave(object sender, DragEventArgs e) => DropHighlight.Visibility = Visibility.Collapsed;

    private void OnDrop(object sender, DragEventArgs e)
    {
        DropHighlight.Visibility = Visibility.Collapsed;
        // Non-file drops are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) HandleFiles(files);
    }

    private void HandleStartupFiles()
    {
        // Files passed at start-up are handled once, after boot.
        if (App.StartupFiles.Length != 0) HandleFiles(App.StartupFiles);
    }

    /// <summary>
    /// Handles files one at a time: app packages are installed, and any other file is copied to the
    /// device's download folder.
    /// </summary>
    private void HandleFiles(IEnumerable<string> files) => OnDevice(async serial =>
    {
        foreach (var file in files)
        {
            var name = System.IO.Path.GetFileName(file);
            if (Engine.IsInstallable(file))
            {
                ShowHint(L.F($"{name} 설치 중…"));
                var failure = await Engine.InstallAsync(serial, file);
                // A null failure means success; failures stay visible longer.
                ShowHint(failure is null ? L.F($"{name} 설치 완료") : L.F($"설치 실패: {failure}"), failure is null ? 3 : 6);
            }
            else
            {
                ShowHint(L.F($"{name} 보내는 중…"));
                // Returns whether the copy succeeded.
                var sent = await Engine.PushDownloadAsync(serial, file);
                ShowHint(sent ? L.T("안드로이드의 다운로드 폴더로 보냈습니다.") : L.F($"{name} 을(를) 보내지 못했습니다."), 4);
            }
        }
    });

    /// <summary>
    /// Opens the folder with the shell, in Explorer.
    /// </summary>
    private static void OpenFolder(string path)
        => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    private async Task OpenSharedFolderAsync(string serial)
    {
        ShowHint(L.T("공유 폴더를 맞추는 중…"));
        // Syncs before opening, so the PC folder shows the device's current files.
        await Engine.SyncSharedFolderAsync(serial);
        ShowHint(L.T("안드로이드의 Download/Aircade 폴더와 맞췄습니다."), 3);
        OpenFolder(Engine.SharedFolder);
    }

    private async Task OpenMediaFolderAsync(string serial)
    {
        ShowHint(L.T("사진과 동영상을 가져오는 중…"));
        // Pulls media from the device before opening the PC folder.
        await Engine.PullMediaAsync(serial);
        ShowHint(L.T("가져왔습니다."), 2);
        OpenFolder(Engine.MediaFolder);
    }

    /// <summary>
    /// Toggles recording. Stopping saves the file or files; starting needs a booted device.
    /// </summary>
    private async void ToggleRecording()
    {
        if (_recorder is { } recording)
        {
            // The field is cleared before the save finishes, so the title and menus stop showing
            // recording while it saves.
            _recorder = null;
            Title = BaseTitle;
            ShowHint(L.T("녹화를 저장하는 중…"));
            var count = await recording.StopAsync();
            // Stop reports how many files were written; more than one gives a count.
            ShowHint(count > 1 ? L.F($"녹화 파일 {count}개를 저장했습니다.") : L.T("녹화를 저장했습니다."), 3);
            return;
        }
        if (!_booted || _connection is not { } connection)
        {
            ShowHint(L.T("안드로이드가 켜진 뒤에 쓸 수 있습니다."), 3);
            return;
        }
        // Recordings are written to the preferred save folder.
        _recorder = new ScreenRecorder(connection.Serial, _prefs.EffectiveSaveFolder);
        _recorder.Start();
        Title = BaseTitle + L.T(" ● 녹화 중");
        ShowHint(L.T("녹화를 시작했습니다."), 2);
    }

    /// <summary>
    /// Saves the preferences as defaults and applies them right away.
    /// </summary>
    private void SetPrefs(AppPreferences prefs)
    {
        _prefs = prefs;
        SettingsStore.Default.App = prefs;
        ApplyPreferences();
    }

    private void SetHotkeys(HotkeyTable table)
    {
        _hotkeys = table;
        // Only stores the table; HandleShortcut reads it on the next key press.
        SettingsStore.Default.Hotkeys = table;
    }

    private void ApplyPreferences()
    {
        // Full screen keeps its own resize mode, so this is skipped there.
        if (!_fullScreen) ResizeMode = _prefs.LockWindowSize ? ResizeMode.CanMinimize : ResizeMode.CanResize;
        // Display preferences are sent only after boot and only when changed.
        if (_prefs.Display != _appliedDisplay && _booted && _connection is { } connection)
        {
            _appliedDisplay = _prefs.Display;
            Engine.ApplyDisplayPrefsAsync(connection.Serial, _appliedDisplay);
        }
        Topmost = _prefs.AlwaysOnTop;
        // A null argument leaves that setting of the gate unchanged, so the frame limit and power
        // saving are set separately.
        _gate.Configure(_prefs.FrameLimit, null);
        ApplyPowerSaving();
        ApplyCursor();
        // Hidden at once when turned off; the next timer tick shows it when turned on.
        if (!_prefs.ShowFps) FpsChip.Visibility = Visibility.Collapsed;
        // The crosshair is updated only while locked.
        if (_mouseLocked) Crosshair.Visibility = _prefs.ShowCrosshair ? Visibility.Visible : Visibility.Collapsed;
        DrawKeyLabels();
    }

    /// <summary>
    /// Power saving applies only while the window is minimized and the preference is on.
    /// </summary>
    private void ApplyPowerSaving()
        => _gate.Configure(null, _prefs.PowerSave && WindowState == WindowState.Minimized);

    private void ApplyCursor()
    {
        // Locked always hides the cursor; otherwise the preferred style is used.
        ScreenArea.Cursor = _mouseLocked ? Cursors.None : _prefs.Cursor switch
        {
            CursorStyle.Cross => Cursors.Cross,
            CursorStyle.Hidden => Cursors.None,
            _ => Cursors.Arrow
        };
    }

    private void StartFpsCounter()
    {
        // Ticks once a second, so the received count is frames per second.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += OnFpsTick;
        timer.Start();
    }

    private void OnFpsTick(object? sender, EventArgs e)
    {
        // The count is drained on every tick even when hidden, so it never spans more than one
        // second.
        var received = _gate.TakeReceived();
        if (!_prefs.ShowFps) return;
        FpsLabel.Text = $"{received} ";
        // Below 30 fps, the warning colour is used.
        FpsLabel.Foreground = (Brush)FindResource(received < 30 ? "Warning" : "Text.Primary");
        FpsChip.Visibility = Visibility.Visible;
    }

    private async Task CheckCameraAsync(string serial)
    {
        var settings = SettingsStore.Current.Load();
        // Does nothing unless the camera setting is on and the device reports zero cameras.
        if (!settings.Camera || await Engine.CameraCountAsync(serial) != 0) return;
        // Only future starts are affected; the running device keeps its camera setting.
        SettingsStore.Current.Save(settings with { Camera = false });
        ShowHint(L.T("PC 카메라를 찾지 못했습니다. 다음 실행부터 가상 카메라를 씁니다."), 6);
    }

    private async Task LoadCompatRulesAsync(string serial)
    {
        // Loads the stored rules, fetches the GPU string and starts a refresh, then advises for a
        // game already in front.
        _compatRules = CompatRules.Load();
        _gpu = await Engine.GraphicsInfoAsync(serial);
        CompatRules.RefreshAsync(_compatRules.Version);
        if (_package is { } package) AdviseCompatibility(package);
    }

    /// <summary>
    /// Builds a context from game, graphics, app version, host and GPU. Each rule gives its advice
    /// only until dismissed.
    /// </summary>
    private void AdviseCompatibility(string package)
    {
        var settings = SettingsStore.Current.Load();
        var host = HostLimits.Current;
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0";
        var context = new CompatContext(package, CompatRules.GraphicsName(settings.Graphics), version, host.MemoryMB, host.Processors, _gpu, "windows");
        if (CompatRules.Advice(_compatRules, context, settings, host) is not { } advice) return;
        if (_prefs.DismissedCompatRules.Contains(advice.RuleId)) return;
        // Advice without settings is informational: shown once, then dismissed.
        if (advice.Settings is null)
        {
            ShowHint(advice.Message, 6);
            SetPrefs(_prefs with { DismissedCompatRules = [.. _prefs.DismissedCompatRules, advice.RuleId] });
            return;
        }
        if (MessageBox.Show(this, advice.Message + L.T("\n\n적용하고 다시 시작할까요? '아니요'를 누르면 다시 묻지 않습니다."),
                            L.T("이 게임에 맞는 설정이 있습니다"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            // Yes starts a trial with the suggested settings and restarts into it.
            SettingsStore.Current.BeginTrial(advice.Settings);
            RestartAppAsync();
            return;
        }
        // No is recorded, so this rule does not ask again.
        SetPrefs(_prefs with { DismissedCompatRules = [.. _prefs.DismissedCompatRules, advice.RuleId] });
    }

    private void SaveWindowBounds()
    {
        // Saves only a normal, unrotated window, since other sizes do not match the default
        // layout.
        if (WindowState != WindowState.Normal || _geometry.Rotated) return;
        // Stores the engine resolution too, so a resolution change invalidates these bounds.
        SettingsStore.Current.WindowBounds = [Engine.Width, Engine.Height, Left, Top, Width, Height];
    }

    private void RestoreWindowBounds()
    {
        // Needs exactly six saved values; anything else keeps the computed size.
        if (SettingsStore.Current.WindowBounds is not [var engineWidth, var engineHeight, var left, var top, var width, var height]) return;
        // Bounds from another engine resolution are ignored.
        if ((int)engineWidth != Engine.Width || (int)engineHeight != Engine.Height) return;
        var desktop = new System.Windows.Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                              SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // A saved rectangle entirely off the current virtual desktop is ignored.
        if (!desktop.IntersectsWith(new System.Windows.Rect(left, top, width, height))) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    // 가로세로 비율을 끝까지 유지: 한 변을 바꾸면 다른 변을 비율에 맞춰 바꾼다.
    private const int WmSizing = 532;

    /// <summary>
    /// Handles the resize-drag message (532 is WM_SIZING). It rewrites the proposed window
    /// rectangle so the screen area keeps the display's aspect ratio.
    /// </summary>
    private nint KeepAspectRatio(nint handle, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmSizing) return IntPtr.Zero;
        // The edge id: 3 is the top edge and 6 the bottom; 4 and 5 are the top corners.
        var edge = wParam.ToInt32();
        var rect = Marshal.PtrToStructure<Rect>(lParam);
        GetWindowRect(handle, out var outer);
        GetClientRect(handle, out var client);
        // Frame thickness, computed as outer width minus client width, in physical pixels.
        var chrome = outer.Right - outer.Left - client.Right;
        var reserved = outer.Bottom - outer.Top - client.Bottom;
        // Example: a sidebar of 52 at 150% DPI is 78 pixels.
        int sidebar = (int)(SidebarWidth * VisualTreeHelper.GetDpi(this).DpiScaleX);
        if (edge is 3 or 6)   // 위·아래 끝에서 끄는 경우 → 높이 기준으로 너비를 맞춘다.
        {
            var height = rect.Bottom - rect.Top - reserved;
            // Width follows height. Example: a 1080 by 1920 display with a 960-pixel screen height
            // gives 540, plus sidebar and frame; integer division truncates.
            rect.Right = rect.Left + height * _geometry.DisplayWidth / _geometry.DisplayHeight + sidebar + chrome;
        }
        else
        {
            // Height follows width: screen width times display height over display width, plus the
            // reserved height.
            var height = (rect.Right - rect.Left - chrome - sidebar) * _geometry.DisplayHeight / _geometry.DisplayWidth + reserved;
            if (edge is 3 or 4 or 5) rect.Top = rect.Bottom - height;   // 위쪽 모서리에서 끄는 경우 아래를 고정한다
            else rect.Bottom = rect.Top + height;
        }
        // Writes the adjusted rectangle back for Windows to use.
        Marshal.StructureToPtr(rect, lParam, fDeleteOld: false);
        handled = true;
        // Returning 1 with handled set tells Windows the rectangle was changed.
        return new IntPtr(1);
    }

    /// <summary>
    /// Same layout as the Win32 RECT, for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Moves the cursor in screen pixels.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    /// <summary>
    /// Reads the cursor position in screen pixels.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
    /// <summary>
    /// Gets the outer window bounds in screen pixels.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint handle, out Rect rect);
    /// <summary>
    /// The client origin is always 0,0, so Right and Bottom are the client width and height.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint handle, out Rect rect);
    /// <summary>
    /// Same layout as the Win32 POINT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }
}
