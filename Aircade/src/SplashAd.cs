using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dravitix;

/// <summary>Full-background splash ad. With an image: the image, a shade and a text block
/// bottom-left. Without one: a solid colour from ad.Color with a centred icon (rounded rect),
/// title, body and CTA.</summary>
public sealed class SplashAd : Grid
{
    public Ad? Ad { get; private set; }

    private readonly Image _image = new() { Stretch = Stretch.UniformToFill,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Rectangle _shade = new() { IsHitTestVisible = false };   // gradient behind the text when an image is shown
    private readonly Image _icon = new() { Stretch = Stretch.Uniform };
    private readonly Border _iconBox = new() { ClipToBounds = true };          // CornerRadius ← icon size × 0.22
    private readonly TextBlock _title = new() { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.White };
    private readonly TextBlock _body = new() { TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(0xD5, 0xD7, 0xDB)) };
    private readonly Button _cta = new();
    private readonly StackPanel _text = new();

    public SplashAd()
    {
        // The UniformToFill image overflows the grid on one axis, and clipping keeps it inside the
        // surface.
        ClipToBounds = true;
        Cursor = Cursors.Hand;
        _shade.Fill = new LinearGradientBrush
        {
            StartPoint = new(0, 1), EndPoint = new(0.6, 0.2),   // bottom-left → top-right, fading out
            GradientStops =
            {
                new(Color.FromArgb(0xEB, 0x0A, 0x0B, 0x0D), 0),
                new(Color.FromArgb(0x78, 0x0A, 0x0B, 0x0D), 0.45),
                new(Color.FromArgb(0x00, 0x0A, 0x0B, 0x0D), 0.8),
            },
        };
        _iconBox.Child = _icon;
        _cta.Style = (Style)Application.Current.FindResource("AccentButton");
        _cta.HorizontalAlignment = HorizontalAlignment.Left;
        _cta.Margin = new(0, 14, 0, 0);
        // Handled stops the CTA click from also raising the grid's mouse-up handler, which would
        // open the URL twice.
        _cta.Click += (_, e) => { e.Handled = true; Open(); };
        _iconBox.HorizontalAlignment = HorizontalAlignment.Left;
        _iconBox.Margin = new(0, 0, 0, 12);
        _body.Margin = new(0, 6, 0, 0);

        _text.Children.Add(_iconBox);
        _text.Children.Add(_title);
        _text.Children.Add(_body);
        _text.Children.Add(_cta);

        // Ad label in the top-left corner.
        var adBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x9E, 0x0E, 0x0F, 0x11)), CornerRadius = new(4),
            Padding = new(6, 1, 6, 2), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new(16),
            Child = new TextBlock { Text = L.T("광고"), Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold },
        };
        // Grid children later in the list are drawn on top: the image first, then the shade over
        // it, then text and the label row.
        Children.Add(_image);
        Children.Add(_shade);
        Children.Add(_text);
        // Inquiry link on every surface, including the splash.
        var inquiry = AdCard.InquiryLink("splash", Brushes.White);
        inquiry.HorizontalAlignment = HorizontalAlignment.Left;
        inquiry.VerticalAlignment = VerticalAlignment.Top;
        // The 56 left margin clears the 16-margin ad badge; 17 top lines its text up with the
        // badge's text.
        inquiry.Margin = new(56, 17, 0, 0);   // on the ad label's row, right of it
        Children.Add(adBadge);
        Children.Add(inquiry);

        MouseLeftButtonUp += (_, _) => Open();
        // Sizes depend on ActualWidth and ActualHeight, so every resize recomputes them.
        SizeChanged += (_, _) => Arrange();
    }

    private void Arrange()
    {
        // Text and icon scale with the surface size. With an image the text block sits
        // bottom-left over the shade; without one it is centred and the icon is larger.
        bool hasImage = _image.Source is not null;
        // The scale is 1 at 1000×560. A 1500×700 surface gives min(1.5, 1.25) = 1.25; very small or large
        // windows are held between 0.6 and 1.4.
        double scale = Math.Clamp(Math.Min(ActualWidth / 1000, ActualHeight / 560), 0.6, 1.4);
        _title.FontSize = Math.Round(30 * scale);
        _body.FontSize = Math.Round(15 * scale);
        // At scale = 1 the icon is 64 with an image and round(89.6) = 90 without one, giving a corner
        // radius of 19.8.
        double icon = Math.Round(64 * scale * (hasImage ? 1 : 1.4));   // larger icon in the solid variant
        _iconBox.Width = _iconBox.Height = icon;
        _iconBox.CornerRadius = new(icon * 0.22);
        _shade.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
        // The text is capped at half the width so it stays over the darker left part of the shade.
        if (hasImage) { _text.HorizontalAlignment = HorizontalAlignment.Left; _text.VerticalAlignment = VerticalAlignment.Bottom;  _text.Margin = new(Math.Round(40 * scale), 0, 0, 72); _text.MaxWidth = Math.Min(ActualWidth * 0.5, 520 * scale);
            _title.TextAlignment = _body.TextAlignment = TextAlignment.Left; _iconBox.HorizontalAlignment = _cta.HorizontalAlignment = HorizontalAlignment.Left; }
        else { _text.HorizontalAlignment = HorizontalAlignment.Center; _text.VerticalAlignment = VerticalAlignment.Center;  _text.Margin = new(32, 0, 32, 40); _text.MaxWidth = 560 * scale; _title.TextAlignment = _body.TextAlignment = TextAlignment.Center;  _iconBox.HorizontalAlignment = _cta.HorizontalAlignment = HorizontalAlignment.Center; }
    }

    public void Show(Ad ad)
    {
        Ad = ad;
        _title.Text = ad.Title;
        _body.Text  = ad.Body ?? "";
        _cta.Content = ad.Cta ?? L.T("자세히 보기");
        _icon.Source = AdCard.LoadImage(ad.Icon);
        _image.Source = AdCard.LoadImage(ad.Image);
        string? hex = ad.Color;
        // A missing, empty or unparsable colour falls back to the dark default.
        Color color = Color.FromRgb(0x17, 0x18, 0x1B);
        try { if (hex is not null && ColorConverter.ConvertFromString(hex) is Color c) color = c; }
        catch (FormatException) { }
        Background = new SolidColorBrush(color);
        // Layout depends on whether an image is set, so it is redone for each ad, not only on
        // resize.
        Arrange();
    }

    private void Open() => AdCard.OpenUrl(Ad?.Url);
}
