/*
 * Builds a WPF card that shows an admin ad in one of three layouts and opens its links in the
 * browser. The constructor creates the image, icon, title, body and CTA controls once and arranges
 * them by Kind. Show then fills those controls from an Ad and can be called again to swap ads.
 * Images go through a disk cache: Prefetch and LoadImage both start DownloadAsync, which writes to
 * the file CacheFile names, and LoadImage reads that file once it exists. The static helpers are
 * internal so SplashAd reuses the image loading, inquiry link and URL opening.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dravitix;

/// <summary>Presentation for an admin <see cref="Ad"/>, shared by the splash,
/// popup and banner surfaces.</summary>
public sealed class AdCard : Border
{
    /// <summary>Card layout variant: <see cref="Splash"/> = splash product slot
    /// (top aligned icon + text column, inline CTA, no close button),
    /// <see cref="Promo"/> = compact popup with a close button, <see cref="Banner"/> = full-width strip.</summary>
    public enum Kind { Splash, Promo, Banner }
    /// <summary>
    /// Kept so Show knows whether to load the large image, which only the Splash layout displays.
    /// </summary>
    private readonly Kind _style;

    /// <summary>
    /// _image is placed only in the Splash layout and stays collapsed in the others.
    /// </summary>
    private readonly Image _image, _icon;
    private readonly TextBlock _title, _body;
    private readonly Button _cta;
    /// <summary>The ad currently displayed.</summary>
    public Ad? Ad { get; private set; }
    /// <summary>
    /// Raised only by the Promo close button, so Splash and Banner cards never raise it.
    /// </summary>
    public event Action? Closed;

    /// <param name="light">Keeps a light surface regardless of the theme. Ignored by Promo.</param>
    public AdCard(Kind style, bool light = false)
    {
        _image = new() { Stretch = Stretch.UniformToFill, Height = 236, Visibility = Visibility.Collapsed };
        _icon = new() { Stretch = Stretch.Uniform };
        _title = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _body = new() { TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
        _cta = new();
        _style = style;
        Brush titleBrush, bodyBrush;
        // Promo always takes theme brushes, which is why light has no effect on it; for the other
        // kinds light swaps the theme brushes for fixed colours.
        if (style == Kind.Promo) { Background = ThemeBrush("Overlay.Toast"); BorderBrush = ThemeBrush("Overlay.Border"); titleBrush = ThemeBrush("Text.Primary"); bodyBrush = ThemeBrush("Text.Secondary"); }
        else if (light) { Background = Brushes.White; BorderBrush = new SolidColorBrush(Color.FromRgb(228, 228, 224)); titleBrush = new SolidColorBrush(Color.FromRgb(23, 24, 26)); bodyBrush = new SolidColorBrush(Color.FromRgb(91, 95, 102)); }
        else { Background = ThemeBrush("Surface1"); BorderBrush = ThemeBrush("Divider"); titleBrush = ThemeBrush("Text.Primary"); bodyBrush = ThemeBrush("Text.Secondary"); }
        BorderThickness = new(1);
        CornerRadius = new(style == Kind.Banner ? 10 : 14);
        Cursor = Cursors.Hand;
        _title.Foreground = titleBrush;
        _title.FontSize = style == Kind.Splash ? 17 : 13;
        _body.Foreground = bodyBrush;
        _body.FontSize = style == Kind.Splash ? 13 : 12;
        // With ellipsis trimming, 18 leaves room for one line of 12pt body text and 36 for two.
        _body.MaxHeight = style == Kind.Banner ? 18 : 36;   // 1·2-line clipping
        _cta.Style = (Style)Application.Current.FindResource("AccentButton");
        if (style != Kind.Splash) { _cta.Height = 26; _cta.Padding = new(10, 0, 10, 0); _cta.FontSize = 12; }
        // Marking Click handled stops it from bubbling further up the element tree.
        _cta.Click += (_, e) => { e.Handled = true; Open(); };
        // A click anywhere on the card opens the current ad; before Show, Ad is null and OpenUrl
        // does nothing.
        MouseLeftButtonUp         += (_, _) => Open();

        var label = new TextBlock { Text = L.T("광고"), FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = bodyBrush, Margin = new(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };

        var icon = new Border { CornerRadius = new(style == Kind.Splash ? 14 : 8), ClipToBounds = true, Child = _icon, VerticalAlignment = VerticalAlignment.Top };

        // Inquiry link is on every card; the tag tells the landing page which surface it came from.
        var inquiry = InquiryLink(style switch
        {
            Kind.Promo  => "promo",
            Kind.Banner => "manager",
            _           => "splash-card",
        }, bodyBrush);
        var header = new DockPanel();
        // The label must be added before _title, because a DockPanel's last child fills the
        // remaining width and the title has to take the rest of the row.
        DockPanel.SetDock(label, style == Kind.Splash ? Dock.Right : Dock.Left);
        header.Children.Add(label);
        header.Children.Add(_title);

        switch (style)
        {
            case Kind.Splash:
                // Image on top, then the icon beside title and body, then the CTA with the inquiry link.
                Width = 460; Padding = new(20);
                icon.Height = icon.Width = 56;
                var startText = new StackPanel { Margin = new(16, 0, 0, 0) };
                startText.Children.Add(header);
                startText.Children.Add(new Border { Height = 6 });
                startText.Children.Add(_body);
                var pitch = new DockPanel();
                // Dock is set before the children are added; startText goes last so it fills the
                // width to the right of the icon.
                DockPanel.SetDock(icon, Dock.Left);
                pitch.Children.Add(icon);
                pitch.Children.Add(startText);
                _cta.HorizontalAlignment = HorizontalAlignment.Right;
                var footer = new DockPanel { Margin = new(0, 14, 0, 0) };
                DockPanel.SetDock(_cta, Dock.Right);
                footer.Children.Add(_cta);
                // The inquiry link is added last, so it fills the space left of the right-docked
                // CTA.
                footer.Children.Add(inquiry);
                var content = new StackPanel();
                content.Children.Add(new Border { CornerRadius = new(10), ClipToBounds = true, Child = _image, Margin = new(0, 0, 0, 16) });
                content.Children.Add(pitch);
                content.Children.Add(footer);
                Child = content;
                break;

            case Kind.Promo:
                Width = 320; Padding = new(14, 12, 12, 10);
                icon.Height = icon.Width = 40;
                // Only the Promo layout gets a close button.
                var close = new Button { Content = "✕", Width = 22, Height = 22, Background = Brushes.Transparent,
                    BorderThickness = new(0), Foreground = bodyBrush, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top };
                close.Click += (_, e) => { e.Handled = true; Closed?.Invoke(); };

                var text = new StackPanel { Margin = new(12, 0, 0, 0) };
                text.Children.Add(header);
                text.Children.Add(_body);

                var promoFooter = new DockPanel { Margin = new(0, 8, 0, 0) };
                DockPanel.SetDock(_cta, Dock.Right);
                promoFooter.Children.Add(_cta);
                promoFooter.Children.Add(inquiry);
                text.Children.Add(promoFooter);

                var row = new DockPanel();
                DockPanel.SetDock(icon, Dock.Left);
                DockPanel.SetDock(close, Dock.Right);
                row.Children.Add(icon);
                row.Children.Add(close);
                // text goes last, so it fills the space between the left icon and the right close
                // button.
                row.Children.Add(text);
                Child = row;
                break;

            case Kind.Banner:
                Height = 56; Padding = new(12, 0, 12, 0);
                icon.Height = icon.Width = 36;
                icon.VerticalAlignment = _cta.VerticalAlignment = VerticalAlignment.Center;

                var middle = new StackPanel { Margin = new(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                middle.Children.Add(header);
                middle.Children.Add(_body);

                var bar = new DockPanel();
                DockPanel.SetDock(icon, Dock.Left);
                DockPanel.SetDock(_cta, Dock.Right);
                // Both sides dock right; _cta is added first and sits at the far edge, inquiry
                // lands just left of it, and middle fills the rest.
                DockPanel.SetDock(inquiry, Dock.Right);
                inquiry.Margin = new(0, 0, 12, 0);
                bar.Children.Add(icon);
                bar.Children.Add(_cta);
                bar.Children.Add(inquiry);
                bar.Children.Add(middle);
                Child = bar;
                break;
        }
    }

    public void Show(Ad ad)
    {
        Ad = ad;
        _title.Text = ad.Title;
        // Body and Cta are optional; missing values become an empty body and a default CTA label.
        _body.Text  = ad.Body ?? "";
        _cta.Content = ad.Cta ?? L.T("자세히 보기");
        _icon.Source = LoadImage(ad.Icon);
        var image = _style == Kind.Splash ? LoadImage(ad.Image) : null;   // no image on the other variants = zero bytes fetched
        _image.Source = image;
        // Collapsing the image keeps a Splash ad without an image from leaving a 236-pixel empty
        // gap.
        _image.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ── Image cache ─────────────────────────────────────────────────
    // Creatives are cached on disk, keyed by the SHA-256 of their URL only: a changed
    // creative behind the same URL stays stale until the cache is cleared.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static string CacheFile(string address)
    {
        // The directory is created only when DownloadAsync first writes a file.
        string cache = Path.Combine(Engine.DataDir, "adcache");
        // The 64-character lowercase hex name is the same for the same address every time, so
        // Prefetch, DownloadAsync and LoadImage all share one entry.
        string name  = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address))).ToLowerInvariant();
        return Path.Combine(cache, name);
    }

    /// <summary>Starts background downloads of every image and icon in the set into
    /// the same cache Show reads.</summary>
    internal static void Prefetch(AdSet set)
    {
        // Image and Icon may be null; OfType drops the nulls, and Distinct starts only one
        // download for an address used by several ads.
        foreach (string address in set.Ads.SelectMany(a => new[] { a.Image, a.Icon }).OfType<string>().Distinct())
            _ = Task.Run(() => DownloadAsync(address));
    }

    private static async Task DownloadAsync(string address)
    {
        string file = CacheFile(address);
        // An existing file counts as cached and is never downloaded again.
        if (File.Exists(file)) return;
        try
        {
            byte[] bytes = await Http.GetByteArrayAsync(address);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to a .tmp file and then moving it over the final name means a reader never
            // sees a partly written file under that name.
            await File.WriteAllBytesAsync(file + ".tmp", bytes);
            File.Move(file + ".tmp", file, true);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) { }
    }

    internal static BitmapImage? LoadImage(string? address)
    {
        // A null or relative address returns null, so the image slot shows nothing.
        if (address is null || !Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)) return null;
        string file  = CacheFile(address);
        bool cached  = File.Exists(file);
        // On a miss, this call still loads from the network URI; the download only fills the cache
        // for later calls.
        if (!cached) _ = Task.Run(() => DownloadAsync(address));
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = cached ? new Uri(file) : uri;   // cached: read from disk
            // OnLoad reads the whole image when it loads, so the cache file is not kept open
            // afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            return img;
        }
        catch (Exception e) when (e is NotSupportedException or UriFormatException or IOException)
        {
            // An unreadable or undecodable image also gives null rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Reads Ad at click time, so it always follows the most recent Show.
    /// </summary>
    private void Open() => OpenUrl(Ad?.Url);

    /// <summary>Brushes are looked up from the current theme's resources.</summary>
    internal static Brush ThemeBrush(string key) => (Brush)Application.Current.FindResource(key);

    internal static TextBlock InquiryLink(string from, Brush color)
    {
        var t = new TextBlock
        {
            Text = L.T("광고 문의"),
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = color,
            Cursor = Cursors.Hand,
            TextDecorations = TextDecorations.Underline,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L.F($"이 자리에 광고하기: {AdInquiry.Email}"),
        };
        // Marking the event handled keeps the card's own MouseLeftButtonUp handler from also
        // opening the ad URL.
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenUrl(AdInquiry.Page(from).ToString()); };
        return t;
    }

    // Single chokepoint for every ad link: only absolute http(s) URLs are opened,
    // so a server-supplied ad cannot open `javascript:` or custom schemes.
    internal static void OpenUrl(string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("https" or "http")) return;
        // UseShellExecute hands the URL to the system's default handler, normally the browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }
}
