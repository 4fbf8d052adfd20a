using System.Windows;
using WinTools.Core;

namespace WinTools.App;

/// <summary>Запуск: --scheduled (плановая проверка без окна), --demo, --page KEY, --screenshot PATH.</summary>
public partial class App : Application
{
    public static bool Demo { get; private set; }
    public static string StartPage { get; private set; } = "check";
    public static string? ScreenshotPath { get; private set; }

    public static System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)Current.FindResource(key);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var a = e.Args;
        string? Next(int i) => i + 1 < a.Length ? a[i + 1] : null;
        for (int i = 0; i < a.Length; i++)
            switch (a[i])
            {
                case "--demo": Demo = true; break;
                case "--page": StartPage = Next(i) ?? StartPage; i++; break;
                case "--screenshot": ScreenshotPath = Next(i); i++; break;
                case "--scheduled": Shutdown(await Scheduled.Run()); return;
            }
        new MainWindow().Show();
    }
}
