using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WinTools.Core;

namespace WinTools.App;

/// <summary>Кирпичики страниц: заголовки, тексты, кнопки, карточки, оценка здоровья.</summary>
public static class Ui
{
    private static Style St(string key) => (Style)Application.Current.FindResource(key);

    public static (ScrollViewer, StackPanel) Page(string title, string lead)
    {
        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 24), MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Left };
        body.Children.Add(H1(title));
        body.Children.Add(Text(lead, 14, "Muted", null, new Thickness(0, 0, 0, 14)));
        return (new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, body);
    }

    public static Button Btn(string text, Action onClick, string? style = null, Thickness? margin = null)
    {
        var b = Make(text, style, margin);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button Btn(string text, Func<Task> onClick, string? style = null, Thickness? margin = null)
    {
        var b = Make(text, style, margin);
        b.Click += async (_, _) =>
        {
            try { await onClick(); }
            catch (Exception e) { Log.Error("кнопка «" + text + "»", e); }
        };
        return b;
    }

    private static Button Make(string text, string? style, Thickness? margin) =>
        new() { Content = text, Style = St(style ?? "Outline"), Margin = margin ?? new Thickness(0, 0, 8, 0) };

    public static StackPanel Row(params UIElement[] items) => Panel(Orientation.Horizontal, new Thickness(0, 4, 0, 8), items);
    public static StackPanel Col(params UIElement[] items) => Panel(Orientation.Vertical, new Thickness(0), items);

    private static StackPanel Panel(Orientation o, Thickness m, UIElement[] items)
    {
        var p = new StackPanel { Orientation = o, Margin = m };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    public static TextBlock Text(string text, double size = 14, string brush = "Text", FontWeight? weight = null, Thickness? margin = null) => new()
    {
        Text = text, FontSize = size, Foreground = App.Brush(brush), FontWeight = weight ?? FontWeights.Normal,
        Margin = margin ?? new Thickness(0), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    };

    public static TextBlock Muted(string text, double size = 13) => Text(text, size, "Muted");
    public static TextBlock H1(string text) => Text(text, 24, "Text", FontWeights.SemiBold, new Thickness(0, 0, 0, 6));
    public static TextBlock H2(string text) => Text(text, 17, "Text", FontWeights.SemiBold, new Thickness(0, 18, 0, 8));

    public static Border Card(UIElement child, Thickness? margin = null, string background = "Panel") => new()
    {
        Child = child, Background = App.Brush(background), BorderBrush = App.Brush("Line"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12), Margin = margin ?? new Thickness(0, 0, 0, 8),
    };

    /// <summary>Здоровье 0–100 кольцом с числом; −1 — «?».</summary>
    public static FrameworkElement Gauge(int health, double size)
    {
        var color = health < 0 ? "Faint" : health >= 80 ? "Ok" : health >= 50 ? "Warn" : "Bad";
        var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top };
        g.Children.Add(new Ellipse { Stroke = App.Brush(color), StrokeThickness = Math.Max(3, size / 12) });
        var t = Text(health < 0 ? "?" : health.ToString(), size * 0.36, color, FontWeights.SemiBold);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        g.Children.Add(t);
        return g;
    }

    public static FrameworkElement Severity(string severity)
    {
        var t = severity switch
        {
            "critical" => Tag("важно", "Bad", "BadSoft"),
            "warning" => Tag("внимание", "Warn", "WarnSoft"),
            _ => Tag("к сведению", "Accent", "AccentSoft"),
        };
        t.Width = 96; t.Margin = new Thickness(0, 0, 12, 0);
        return t;
    }

    public static Border Tag(string text, string foreground, string background) => new()
    {
        Child = Text(text, 12, foreground, FontWeights.SemiBold), Background = App.Brush(background),
        CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2, 8, 3), VerticalAlignment = VerticalAlignment.Top,
    };

    public static TextBox Field(string text) => new() { Text = text, Style = St("Field"), Width = 340 };

    public static TextBox Mono(string text, double maxHeight) => new()
    {
        Text = text, IsReadOnly = true, MaxHeight = maxHeight, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
        FontFamily = (FontFamily)Application.Current.FindResource("MonoFont"), Foreground = App.Brush("Text"),
        Background = App.Brush("CodeBg"), BorderBrush = App.Brush("Line"), Padding = new Thickness(8, 6, 8, 6),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
}
