using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Dravitix;

/// <summary>창의 한국어 문구를 지금 언어로 바꾼다. 소스 문구가 곧 번역의 키다(L).</summary>
public static class Translate
{
    /// <summary>
    /// XAML에서 쓰는 번역 문구: 붙인 요소(TextBlock, Run, Hyperlink)에 L.T로 바꾼 글을 보인다.
    /// </summary>
    public static readonly DependencyProperty LocalTextProperty = DependencyProperty.RegisterAttached(
        "LocalText", typeof(string), typeof(Translate), new PropertyMetadata(null, OnLocalText));

    public static string? GetLocalText(DependencyObject element) => (string?)element.GetValue(LocalTextProperty);
    public static void SetLocalText(DependencyObject element, string? value) => element.SetValue(LocalTextProperty, value);

    private static void OnLocalText(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        var text = e.NewValue is string source ? L.T(source) : "";
        switch (element)
        {
            case TextBlock block: block.Text = text; break;
            case Run run: run.Text = text; break;
            case Span span:
                span.Inlines.Clear();
                span.Inlines.Add(new Run(text));
                break;
        }
    }

    /// <summary>창 안의 한국어 글자(Title, Text, Content, Header, ToolTip)를 모두 L.T에 통과시킨다.</summary>
    public static void Apply(Window window) => Walk(window);

    /// <summary>Only literal text with Hangul in it is a source text; anything else is left alone.</summary>
    private static bool IsSource(object? value) => value is string s && s.Any(c => c is >= '\uAC00' and <= '\uD7A3');

    private static void Walk(object node)
    {
        if (node is Window window && IsSource(window.Title)) window.Title = L.T(window.Title);
        if (node is FrameworkElement element && IsSource(element.ToolTip)) element.ToolTip = L.T((string)element.ToolTip);
        if (node is HeaderedContentControl headered && IsSource(headered.Header)) headered.Header = L.T((string)headered.Header);
        if (node is HeaderedItemsControl items && IsSource(items.Header)) items.Header = L.T((string)items.Header);
        if (node is ContentControl content && IsSource(content.Content)) content.Content = L.T((string)content.Content);
        if (node is Run run && IsSource(run.Text)) run.Text = L.T(run.Text);
        // A TextBlock or Span holds its text as inlines, so each run is translated on its own.
        if (((node as TextBlock)?.Inlines ?? (node as Span)?.Inlines) is { } inlines)
        {
            foreach (var inline in inlines.ToList()) Walk(inline);
            return;
        }
        if (node is DependencyObject parent)
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<object>().ToList()) Walk(child);
    }
}

/// <summary>{l:T 문구} — XAML 안의 문구를 L.T로 바꾼다.</summary>
public sealed class TExtension : MarkupExtension
{
    public TExtension() { }
    public TExtension(string text) => Text = text;

    public string Text { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Text);
}
