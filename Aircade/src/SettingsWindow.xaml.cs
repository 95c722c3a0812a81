/*
 * Lets the user edit two groups of settings: the Android machine's settings, which only take
 * effect when Apply or Reset hands them to the caller, and the app's own preferences, which are
 * sent out through a callback on every change. The constructor fills each combo box from its
 * option list and selects the current values while _loading is set. Refresh then reads the
 * controls back as a draft and derives the matching preset, the warning notes and whether Apply is
 * enabled. Handlers that change selections themselves raise _loading around the change, so they do
 * not set off one another. Apply and Reset expose their results through the Chosen, ChosenLocale,
 * ChosenStorage and ResetRequested properties, and close the dialog with DialogResult true.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Dravitix;

/// <summary>
/// Settings — the Android machine first (what a phone gets, how it starts, the screen), then this app's own preferences.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// LanguageChoice shows a "keep current language" entry first, so item i maps to Languages[i -
    /// 1], and this order must match the list built in the constructor.
    /// </summary>
    private static readonly (string Code, string Name)[] Languages =
    [
        ("ko-KR", "한국어"), ("en-US", "English"), ("ja-JP", "日本語"),
        ("zh-CN", "简体中文"), ("zh-TW", "繁體中文"), ("es-ES", "Español"), ("fr-FR", "Français"),
        ("de-DE", "Deutsch"), ("pt-BR", "Português"), ("ru-RU", "Русский"), ("id-ID", "Bahasa Indonesia"),
        ("th-TH", "ไทย"), ("vi-VN", "Tiếng Việt"),
    ];

    private static readonly GraphicsMode[] Modes = Enum.GetValues<GraphicsMode>();
    /// <summary>
    /// Item i of FrameLimitChoice maps to FrameLimits[i], and 0 is shown as the unlimited entry.
    /// </summary>
    private static readonly int[] FrameLimits = [0, 30, 60, 90];

    private readonly EngineSettings _initial;
    private readonly HostLimits _limits = HostLimits.Current;
    private readonly int? _currentStorage = Engine.CurrentStorageGB;
    /// <summary>
    /// Sizes that still fit in the PC's free space once the current storage is wiped; other sizes
    /// are listed but disabled.
    /// </summary>
    private readonly int[] _storageAllowed = Storage.Allowed(Engine.FreeGBAfterWipe);
    /// <summary>
    /// Storage.Choices plus the installed size, with duplicates removed and sorted ascending, so
    /// that an installed size outside the standard choices can still be selected; StorageChoice
    /// indexes into this array.
    /// </summary>
    private readonly int[] _storageSizes;
    private AppPreferences _prefs;
    private readonly Action<AppPreferences> _onPrefs;
    private readonly Action _onHotkeys;
    /// <summary>
    /// Stays true while code sets controls, so the change handlers return early instead of treating
    /// that as user input.
    /// </summary>
    private bool _loading = true;

    public EngineSettings Chosen { get; private set; }
    public string? ChosenLocale { get; private set; }
    public bool ResetRequested { get; private set; }

    /// <summary>The storage size to build, or null to keep what is installed.</summary>
    public int? ChosenStorage { get; private set; }

    public SettingsWindow(EngineSettings current, string? locale, AppPreferences prefs, Action<AppPreferences> onPrefs, Action onHotkeys)
    {
        InitializeComponent();
        Translate.Apply(this);

        // For example, if Choices held 16 and 64 and 32 were installed, the list becomes 16, 32,
        // 64; if 32 were already a choice, Distinct keeps a single copy.
        _storageSizes = Storage.Choices.Concat(_currentStorage is { } c ? [c] : []).Distinct().Order().ToArray();
        StorageChoice.ItemsSource = _storageSizes.Select(size =>
        {
            // The installed size is always enabled and tagged as current, even when it would not
            // fit after a wipe.
            var full = !_storageAllowed.Contains(size);
            return new ComboBoxItem
            {
                Content = Storage.Title(size) + (size == _currentStorage ? L.T(" (지금)") : full ? L.T(" (PC 공간 부족)") : ""),
                IsEnabled = size == _currentStorage || !full,
            };
        }).ToList();
        // With no installed size, the smallest entry is preselected.
        StorageChoice.SelectedIndex = _currentStorage is { } cur ? Array.IndexOf(_storageSizes, cur) : 0;
        AdEmail.Text = AdInquiry.Email;

        _initial = current;
        _prefs = prefs;
        _onPrefs = onPrefs;
        _onHotkeys = onHotkeys;

        // Application options
        FrameLimitChoice.ItemsSource = FrameLimits.Select(f => f == 0 ? L.T("제한 없음") : $"{f} FPS").ToList();
        CursorChoice.ItemsSource = new[] { L.T("기본 화살표"), L.T("십자선"), L.T("숨김") };
        AppLanguageChoice.ItemsSource = new[] { L.T("Windows 언어 따르기") }
            .Concat(L.Supported.Select(s => s.Name)).ToList();
        // FindIndex gives -1 for a null or unknown language, so adding 1 lands on entry 0, which
        // follows the Windows language.
        AppLanguageChoice.SelectedIndex = L.Supported.ToList().FindIndex(s => s.Code == prefs.Language) + 1;
        FolderLabel.Text = prefs.EffectiveSaveFolder;
        FpsBox.IsChecked = prefs.ShowFps;
        TopBox.IsChecked = prefs.AlwaysOnTop;
        PowerBox.IsChecked = prefs.PowerSave;
        CrosshairBox.IsChecked = prefs.ShowCrosshair;
        KeysBox.IsChecked = prefs.ShowKeys;
        LockSizeBox.IsChecked = prefs.LockWindowSize;
        ConfirmQuitBox.IsChecked = prefs.ConfirmQuit;
        TouchSoundBox.IsChecked = prefs.TouchSound;
        PopupBox.IsChecked = prefs.NotificationPopups;
        NavBarBox.IsChecked = prefs.HideNavigationBar;
        // A saved frame limit that is not in FrameLimits falls back to index 0, the unlimited
        // entry.
        FrameLimitChoice.SelectedIndex = Math.Max(0, Array.IndexOf(FrameLimits, prefs.FrameLimit));
        // The three cursor entries must stay in the same order as the CursorStyle values, because
        // the enum is used directly as the index.
        CursorChoice.SelectedIndex = (int)prefs.Cursor;
        SensitivitySlider.Value = prefs.LookSensitivity;
        OpacitySlider.Value = prefs.KeyOpacity;

        // Android machine
        CameraBox.IsChecked = current.Camera;
        MicBox.IsChecked = current.Microphone;
        TextureBox.IsChecked = current.NativeTextures;
        GpuBox.IsChecked = current.PreferDedicatedGpu;

        Preset.ItemsSource = DevicePresets.All.Select(DevicePresets.Title).Append(L.T("사용자 지정")).ToList();
        Cores.ItemsSource = _limits.CoreOptions.Select(c => L.F($"{c}개")).ToList();
        Memory.ItemsSource = _limits.MemoryOptions.Select(m => $"{m / 1024} GB").ToList();
        ScreenSize.ItemsSource = Resolution.All.Select(r => r.Title).ToList();
        Dpi.ItemsSource = DeviceProfile.DpiChoices.Select(d => d.ToString()).ToList();
        Fps.ItemsSource = DeviceProfile.FpsChoices.Select(f => $"{f} FPS").ToList();

        // For a locale not in Languages, FirstOrDefault returns a default tuple whose Name is
        // null, so the raw locale code is shown; a null locale produces the label with no name.
        var currentName = Languages.FirstOrDefault(l => l.Code == locale).Name ?? locale;
        LanguageChoice.ItemsSource = new[] { currentName is null ? L.T("지금 언어 유지") : L.F($"지금 언어 유지 ({currentName})") }
            .Concat(Languages.Select(l => l.Name)).ToList();
        LanguageChoice.SelectedIndex = 0;

        GraphicsChoice.ItemsSource = new[] { L.T("자동 (권장)"), L.T("소프트웨어 (느림, 그래픽이 깨질 때)") };
        // GraphicsChoice entries are indexed by Modes, so the two labels must follow the order of
        // the GraphicsMode values.
        GraphicsChoice.SelectedIndex = Array.IndexOf(Modes, current.Graphics);
        PublicDns.IsChecked = current.PublicDns;
        // Show runs while _loading is still true, so the one Refresh call below computes the
        // preset, notes and Apply state once everything is filled in.
        Show(current.Device);
        _loading = false;
        Refresh();
    }

    private void Show(DeviceProfile device)
    {
        // A value missing from its option list selects the first option rather than leaving the
        // box empty.
        Cores.SelectedIndex = IndexOf(_limits.CoreOptions, device.Cores);
        Memory.SelectedIndex = IndexOf(_limits.MemoryOptions, device.MemoryMB);
        ScreenSize.SelectedIndex = IndexOf(Resolution.All, device.Resolution);
        Dpi.SelectedIndex = IndexOf(DeviceProfile.DpiChoices, device.Dpi);
        Fps.SelectedIndex = IndexOf(DeviceProfile.FpsChoices, device.Fps);
    }

    /// <summary>
    /// Returns 0 instead of -1 for a missing value, which keeps every SelectedIndex valid for
    /// Draft.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> list, T value) => Math.Max(0, list.ToList().IndexOf(value));

    private DeviceProfile Draft
    {
        get
        {
            // Builds a new profile from the selected indexes; this relies on each device combo box
            // having a selection, which Show guarantees.
            var screen = Resolution.All[ScreenSize.SelectedIndex];
            return new DeviceProfile(_limits.CoreOptions[Cores.SelectedIndex], _limits.MemoryOptions[Memory.SelectedIndex],
                screen.Width, screen.Height, DeviceProfile.DpiChoices[Dpi.SelectedIndex], DeviceProfile.FpsChoices[Fps.SelectedIndex]);
        }
    }

    private EngineSettings DraftSettings => new(Draft, Modes[GraphicsChoice.SelectedIndex], PublicDns.IsChecked == true,
        CameraBox.IsChecked == true, MicBox.IsChecked == true, TextureBox.IsChecked == true, GpuBox.IsChecked == true);

    /// <summary>
    /// Math.Max guards against a -1 selection by reading the first size.
    /// </summary>
    private int DraftStorage => _storageSizes[Math.Max(0, StorageChoice.SelectedIndex)];

    /// <summary>
    /// Always false when no installed size is known, so Apply never wipes in that case.
    /// </summary>
    private bool StorageChanged => _currentStorage is { } cur && DraftStorage != cur;

    /// <summary>The chosen locale, or null to keep whatever the device already has.</summary>
    private string? DraftLocale => LanguageChoice.SelectedIndex <= 0 ? null : Languages[LanguageChoice.SelectedIndex - 1].Code;

    private void Refresh()
    {
        var device = Draft;
        // Matching yields a preset enum value or null; the value is cast to an int and used as a
        // position in DevicePresets.All, and null selects the trailing custom entry at index
        // All.Count.
        var named = DevicePresets.Matching(device, _limits);
        // Guarded so that setting Preset here does not run OnPresetChanged and overwrite the
        // user's values with the preset.
        _loading = true;
        Preset.SelectedIndex = named is { } preset ? (int)preset : DevicePresets.All.Count;
        _loading = false;

        // The first note always explains what Apply will do: a full wipe when the storage size
        // changes, otherwise a restart that keeps the data.
        var notes = new List<string> { StorageChanged ? L.T("⚠ 저장 공간을 바꾸면 기기가 초기화됩니다. 설치한 게임, 로그인한 계정, 게임 저장 데이터가 모두 지워집니다.") : L.T("적용하면 안드로이드가 다시 시작됩니다. 설치한 게임과 데이터는 그대로입니다.") };
        if (device.Resolution.IsPortrait) notes.Add(L.T("세로 화면에서는 가로 기준으로 만든 키 설정 위치가 맞지 않을 수 있습니다."));
        // Compares total pixel counts, so a portrait screen with the same dimensions as the
        // default does not trigger the note.
        if (device.Width * device.Height > Engine.DefaultScreenWidth * Engine.DefaultScreenHeight) notes.Add(L.T("해상도를 높이면 게임이 느려질 수 있습니다."));
        if (device.Fps > 60) notes.Add(L.T("60 FPS 를 넘게 설정해도 게임이 지원해야 빨라집니다."));
        if (TextureBox.IsChecked == true) notes.Add(L.T("텍스처가 깨지거나 검게 나오면 이 항목을 끄세요."));
        Note.Text = string.Join("\n", notes);
        // Apply is enabled only when the draft settings differ from the initial ones, a new
        // Android language is picked, or the storage size changes.
        ApplyButton.IsEnabled = DraftSettings != _initial || DraftLocale is not null || StorageChanged;
    }

    private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // The custom entry has no profile to load, so only the notes and Apply state are updated.
        if (Preset.SelectedIndex >= DevicePresets.All.Count) { Refresh(); return; }
        _loading = true;
        // Loading a preset sets five boxes; _loading keeps each of them from triggering its own
        // Refresh, leaving a single Refresh afterwards.
        Show(DevicePresets.Profile(DevicePresets.All[Preset.SelectedIndex], _limits));
        _loading = false;
        Refresh();
    }

    private void OnResolutionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _loading = true;
        // Picking a resolution replaces the DPI with that resolution's matching value, which
        // discards any DPI chosen earlier.
        Dpi.SelectedIndex = IndexOf(DeviceProfile.DpiChoices, Resolution.All[ScreenSize.SelectedIndex].MatchingDpi);
        _loading = false;
        Refresh();
    }

    private void OnValueChanged(object sender, RoutedEventArgs e) { if (!_loading) Refresh(); }

    /// <summary>Preferences apply immediately, without waiting for Apply.</summary>
    private void OnPreferenceChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Rebuilds every preference from the controls, so any single change sends a full snapshot
        // to the callback.
        _prefs = _prefs with
        {
            ShowFps = FpsBox.IsChecked == true,
            AlwaysOnTop = TopBox.IsChecked == true,
            PowerSave = PowerBox.IsChecked == true,
            ShowCrosshair = CrosshairBox.IsChecked == true,
            ShowKeys = KeysBox.IsChecked == true,
            FrameLimit = FrameLimits[FrameLimitChoice.SelectedIndex],
            Cursor = (CursorStyle)CursorChoice.SelectedIndex,
            LookSensitivity = SensitivitySlider.Value,
            KeyOpacity = OpacitySlider.Value,
            LockWindowSize = LockSizeBox.IsChecked == true,
            ConfirmQuit = ConfirmQuitBox.IsChecked == true,
            TouchSound = TouchSoundBox.IsChecked == true,
            NotificationPopups = PopupBox.IsChecked == true,
            HideNavigationBar = NavBarBox.IsChecked == true,
            Language = AppLanguageChoice.SelectedIndex <= 0 ? null : L.Supported[AppLanguageChoice.SelectedIndex - 1].Code,
        };
        // With no app language set, the language is resolved from the Windows UI culture,
        // mirroring the "follow Windows" entry.
        var effective = string.IsNullOrEmpty(_prefs.Language) ? L.Resolve([System.Globalization.CultureInfo.CurrentUICulture.Name]) : _prefs.Language;
        // The restart note appears only when the effective language differs from the running one,
        // and it is looked up in the new language.
        AppLanguageNote.Text = effective == L.Current ? "" : L.Lookup("Aircade 를 다시 열면 바뀝니다.", effective);
        _onPrefs(_prefs);
    }

    private void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = _prefs.EffectiveSaveFolder };
        // Cancelling the folder dialog leaves the preferences unchanged and sends nothing.
        if (dialog.ShowDialog(this) != true) return;
        _prefs = _prefs with { SaveFolder = dialog.FolderName };
        FolderLabel.Text = dialog.FolderName;
        _onPrefs(_prefs);
    }

    private void OnHotkeys(object sender, RoutedEventArgs e) => _onHotkeys();

    private void OnAdGuide(object sender, RoutedEventArgs e) => AdCard.OpenUrl(AdInquiry.Page("settings").ToString());
    /// <summary>
    /// UseShellExecute lets the system's default handler open the mail URI; the returned process
    /// object is disposed immediately.
    /// </summary>
    private void OnAdMail(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(AdInquiry.Mail(Updater.Current).ToString()) { UseShellExecute = true })?.Dispose();

    /// <summary>Asks before wiping the Android machine back to first boot; the caller carries out the wipe.</summary>
    private void OnReset(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not wipe the machine.
        var answer = MessageBox.Show(this,
            L.F($"설치한 게임, 로그인한 계정, 게임 저장 데이터가 모두 지워지고 되돌릴 수 없습니다. 저장 공간은 {Storage.Title(DraftStorage)} 로 만들어집니다.\n\n안드로이드를 처음 상태로 되돌릴까요?"),
            L.T("기기 초기화"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        // Only ResetRequested and ChosenStorage are set here; Chosen and ChosenLocale are left
        // unset.
        ResetRequested = true;
        ChosenStorage = DraftStorage;
        DialogResult = true;
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // The confirmation appears only when the storage size changes, and answering No cancels
        // the whole Apply, including every other change.
        if (StorageChanged && MessageBox.Show(this,
            L.F($"안드로이드 저장 공간은 만든 뒤에 크기를 바꿀 수 없어서, {Storage.Title(DraftStorage)} 로 바꾸면 기기를 처음 상태로 되돌립니다.\n\n") +
            L.T("설치한 게임, 로그인한 계정, 게임 저장 데이터가 모두 지워지고 되돌릴 수 없습니다. 다른 설정 변경도 함께 적용됩니다.\n\n") +
            L.T("모두 지우고 바꿀까요?"),
            L.T("저장 공간 변경 — 기기 초기화"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Otherwise ChosenStorage stays null, which tells the caller to keep the installed
        // storage.
        if (StorageChanged) ChosenStorage = DraftStorage;
        Chosen = DraftSettings;
        ChosenLocale = DraftLocale;
        DialogResult = true;
    }
}
