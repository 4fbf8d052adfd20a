/*
 * Builds two WPF pages for MainWindow, each exposing as Root the scroll viewer that Ui.Page
 * returns. RepairPage turns Actions.CleanTargets into checkboxes and Actions.Repairs into one card
 * each, sending every action through w.RunTool as a tool name plus an anonymous argument object
 * and showing the returned Content. Its three security buttons instead pass a fixed prompt to the
 * chat. ReportsPage reads the actions log once when built, loads the report list whenever its
 * scroll viewer is loaded, and opens a clicked report on the check page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

using WinTools.Core;

namespace WinTools.App;

// ===================== Ремонт и очистка =====================
public class RepairPage
{
    private readonly MainWindow w;
    public FrameworkElement Root { get; }

    public RepairPage(MainWindow w)
    {
        this.w = w;
        var (scroll, page) = Ui.Page("Ремонт и очистка",
            "Проверенные сценарии для частых проблем. Перед изменениями программа покажет, что будет сделано, и создаст точку восстановления.");
        Root = scroll;

        page.Children.Add(Ui.H2("Очистка диска"));
        var opts = new WrapPanel();
        var boxes = new List<(string key, CheckBox box)>();
        foreach (var (key, (label, _)) in Actions.CleanTargets)
        {
            var cb = new CheckBox { Content = label, Foreground = App.Brush("Text"),
                Margin = new Thickness(0, 0, 18, 8),
                IsChecked = key is "temp" or "wu_cache" or "thumbnails" or "dumps" };
            boxes.Add((key, cb));
            opts.Children.Add(cb);
        }
        page.Children.Add(opts);
        var cleanOut = Ui.Muted("");
        page.Children.Add(Ui.Row(
            Ui.Btn("Оценить объём", async () => {
                // The checked keys are collected at click time, so the current boxes decide what
                // is sent. Both buttons make the same Cleanup call and differ only in the analyze
                // flag. With nothing checked, an empty list is still sent.
                cleanOut.Text = (await w.RunTool("Cleanup", new { targets = boxes.Where(b => b.box.IsChecked == true).Select(b => b.key).ToList(), analyze = true })).Content;
            }, "Outline"),
            Ui.Btn("Очистить", async () => {
                cleanOut.Text = (await w.RunTool("Cleanup", new { targets = boxes.Where(b => b.box.IsChecked == true).Select(b => b.key).ToList(), analyze = false })).Content;
            })));
        page.Children.Add(cleanOut);

        page.Children.Add(Ui.H2("Ремонт Windows"));
        foreach (var (key, (label, _, _)) in Actions.Repairs)
        {
            // Any key not listed falls to the empty string, so a repair without a hint still gets
            // a card.
            var how = key switch {
                "sfc" => "Если Windows ведёт себя странно, падают системные программы.",
                "dism" => "Если sfc не смог всё исправить или не ставятся обновления.",
                "wu_reset" => "Обновления не скачиваются или зависают на одном проценте.",
                "net_reset" => "Интернет пропал после VPN, вируса или «оптимизатора».",
                "dns_flush" => "Сайты не открываются по имени, но открываются по адресу.",
                "spooler" => "Печать зависла, документы висят в очереди.",
                "icons" => "Значки на рабочем столе показываются неправильно.",
                "time_sync" => "Часы спешат или отстают, сайты ругаются на сертификат.",
                "defender_update" => "Базы антивируса устарели.",
                "defender_scan" => "Быстрая проверка на вирусы (Defender).",
                "chkdsk" => "Ошибки диска, файлы не открываются.",
                _ => ""};
            var res = Ui.Muted("");
            var row = new DockPanel();
            var btn = Ui.Btn("Запустить", async () => {
                // key and res are declared inside the loop, so each button's lambda captures its
                // own card's scenario and result line.
                res.Text = "…";
                var r = await w.RunTool("RunRepair", new { scenario = key });
                // The result is prefixed with a check or cross from r.Ok, and its Content is
                // passed through MainWindow.Trim with a limit of 1500.
                res.Text = (r.Ok ? "✓ " : "✕ ") + MainWindow.Trim(r.Content, 1500);
            }, "Outline");
            // The button is docked right and added first, so the column added last fills the rest
            // of the DockPanel.
            DockPanel.SetDock(btn, Dock.Right);
            btn.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(btn);
            row.Children.Add(Ui.Col(Ui.Text(label, 14, weight: FontWeights.SemiBold), Ui.Muted(how, 12.5), res));
            page.Children.Add(Ui.Card(row, new Thickness(0, 0, 0, 6)));
        }

        page.Children.Add(Ui.H2("Безопасность и сеть"));
        page.Children.Add(Ui.Row(
            Ui.Btn("Проверить безопасность", () => Ask("Проверь безопасность этого компьютера: антивирус, брандмауэр, открытые порты, подозрительная автозагрузка, файл hosts. Объясни простыми словами и предложи, что исправить."), "Outline"),
            Ui.Btn("Проверить сеть и скорость", () => Ask("Проверь сеть: адаптеры, DNS, связь с интернетом и скорость (Network с speedtest). Если что-то не так — предложи исправление."), "Outline"),
            Ui.Btn("Почему тормозит?", () => Ask("Компьютер тормозит. Посмотри нагрузку (Processes), автозагрузку, диски, память и журналы — найди причины и предложи, что сделать."), "Outline")));
        page.Children.Add(output);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so output is already set when the
    /// constructor adds it to the page.
    /// </summary>
    private readonly TextBlock output = Ui.Muted("");

    /// <summary>
    /// Passes null as StartAbout's first argument and returns its task to the button.
    /// </summary>
    private System.Threading.Tasks.Task Ask(string text) => w.Chat.StartAbout(null, text);
}

// ===================== Отчёты =====================
public class ReportsPage
{
    private readonly MainWindow w;
    public FrameworkElement Root { get; }
    private readonly StackPanel list = new();

    public ReportsPage(MainWindow w)
    {
        this.w = w;
        var (scroll, page) = Ui.Page("Отчёты", "История проверок этого компьютера. Плановая проверка идёт сама раз в неделю.");
        Root = scroll;
        page.Children.Add(list);
        page.Children.Add(Ui.H2("Журнал изменений"));
        page.Children.Add(Ui.Muted("Всё, что программа меняла в системе, — с датой и результатом. Файл: " + Paths.ActionsLog, 12.5));
        string actions = "";
        // Reverse needs every line, so the whole log is read to keep its last 100 lines, last line
        // first. Any exception leaves actions empty, and the placeholder text is shown. The log is
        // read only here, not again on later loads.
        try { if (File.Exists(Paths.ActionsLog)) actions = string.Join("\n", File.ReadLines(Paths.ActionsLog).Reverse().Take(100)); } catch { }
        page.Children.Add(Ui.Mono(actions == "" ? "изменений пока не было" : actions.Replace('\t', ' '), 300));
        // Loaded can fire again when the page is shown again; Load clears the list first, so cards
        // are not duplicated.
        scroll.Loaded += async (_, _) => await Load();
    }

    private async System.Threading.Tasks.Task Load()
    {
        list.Children.Clear();
        List<ReportBrief> items;
        // Demo mode takes the report list from DemoData without calling the API. A failure shows
        // its message in place of the list and stops.
        try { items = App.Demo ? DemoData.ReportList : await w.Api.Reports(); }
        catch (Exception e)
        { list.Children.Add(Ui.Text("Не удалось загрузить отчёты: " + e.Message, 13, "Bad")); return; }
        if (items.Count == 0) { list.Children.Add(Ui.Muted("Проверок ещё не было — откройте «Проверка».")); return; }
        foreach (var r in items)
        {
            DockPanel panel = new() { Cursor = System.Windows.Input.Cursors.Hand };
            var g = Ui.Gauge(r.Health, 44);
            DockPanel.SetDock(g, Dock.Left);
            panel.Children.Add(g);
            // With Critical = 2 the headline ends "· важных: 2" and uses the Bad colour. Any Kind
            // other than "scheduled" is shown as manual.
            var text = Ui.Col(Ui.Text($"{r.Local:dd.MM.yyyy HH:mm} · {(r.Kind == "scheduled" ? "плановая" : "вручную")}" +
                    (r.Critical > 0 ? $" · важных: {r.Critical}" : ""), 14, r.Critical > 0 ? "Bad" : "Text", FontWeights.SemiBold),
                Ui.Muted(MainWindow.Trim(r.Status == "done" ? r.Summary : $"{r.Status} {r.Summary}", 260), 12.5));
            text.Margin = new Thickness(12, 0, 0, 0);
            panel.Children.Add(text);
            var card = Ui.Card(panel, new Thickness(0, 0, 0, 6));
            // Switches to the check page first, then opens the report by its Id.
            card.MouseLeftButtonUp += (_, _) => { w.Show("check"); w.Check.OpenReport(r.Id, "Отчёт проверки"); };
            list.Children.Add(card);
        }
    }
}
