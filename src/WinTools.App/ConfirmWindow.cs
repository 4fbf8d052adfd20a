using System.Windows;
using System.Windows.Controls;
using WinTools.Core;

namespace WinTools.App;

/// <summary>Перед изменением в системе (и перед отправкой файла ИИ): что будет сделано, риск, точка восстановления — «Выполнить» или «Отмена».</summary>
public class ConfirmWindow : Window
{
    /// <summary>Зовётся и из потока канала инструментов — окно открывается в потоке интерфейса.</summary>
    public static Task<bool> Ask(ConfirmRequest r) =>
        Application.Current.Dispatcher.InvokeAsync(() => new ConfirmWindow(r).ShowDialog() == true).Task;

    private ConfirmWindow(ConfirmRequest r)
    {
        Title = "Подтвердите действие";
        Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        if (Application.Current.MainWindow is { IsVisible: true } mw) { Owner = mw; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var p = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        p.Children.Add(Ui.Text(r.Title, 18, "Text", FontWeights.SemiBold, new Thickness(0, 0, 0, 8)));
        if (r.What != "") p.Children.Add(Ui.Text(r.What, 14, "Text", null, new Thickness(0, 0, 0, 8)));
        if (r.Details != "") { var d = Ui.Mono(r.Details, 260); d.Margin = new Thickness(0, 0, 0, 10); p.Children.Add(d); }
        var (risk, brush) = r.Risk switch { "high" => ("высокий", "Bad"), "medium" => ("средний", "Warn"), _ => ("низкий", "Ok") };
        p.Children.Add(Ui.Text("Риск: " + risk, 13.5, brush, FontWeights.SemiBold));
        p.Children.Add(Ui.Muted(r.RestorePoint ? "Сначала будет создана точка восстановления — к ней можно вернуться." : "Точка восстановления не создаётся.", 12.5));
        var ok = Ui.Btn("Выполнить", () => DialogResult = true, "Primary");
        var no = Ui.Btn("Отмена", () => DialogResult = false, "Outline", new Thickness(0));
        no.IsCancel = true;
        var row = Ui.Row(ok, no);
        row.HorizontalAlignment = HorizontalAlignment.Right; row.Margin = new Thickness(0, 16, 0, 0);
        p.Children.Add(row);
        Content = p;
    }
}
