/*
 * Builds a page that lists catalog programs, either from a text search or from an update check,
 * and gives each listed program its own action button. Search and Updates share the one list
 * panel: each clears it, shows a progress line, then replaces it with cards or a single error
 * line, so the call that finishes last decides what is shown. Each card calls back into the main
 * window to run the install tool with its program id. In demo mode, both paths read fixed demo
 * data instead of calling the API.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinTools.Core;

namespace WinTools.App;

// Программы: каталог winget и обновления. Установщики скачиваются с нашего сервера
// (официальные сайты программ недоступны из России) — проверяется хеш и подпись.
public class AppsPage
{
    private readonly MainWindow w;
    public FrameworkElement Root { get; }
    private readonly TextBox query;
    private readonly StackPanel list = new();

    public AppsPage(MainWindow w)
    {
        this.w = w;
        var (scroll, st) = Ui.Page("Программы",
            "Тысячи бесплатных программ из открытого каталога winget. Установщик скачивает наш сервер с официального сайта (в том числе недоступного из России), программа проверяет контрольную сумму и подпись и ставит без лишних вопросов.");
        Root = scroll;

        query = Ui.Field("");
        // The returned task is discarded, so Search must catch its own exceptions, which it does.
        query.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = Search(); };
        st.Children.Add(Ui.Row(query,
            Ui.Btn("Найти", () => _ = Search(), "Primary", new Thickness(8, 0, 8, 0)),
            Ui.Btn("Проверить обновления", () => _ = Updates(), "Outline")));

        // быстрые кнопки — чтобы новому человеку можно было начать одним кликом
        var quick = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        quick.Children.Add(Ui.Muted("Часто ставят: ", 12.5));
        // Each pair is a shown label and the text put into the search box. Filling the box before
        // searching leaves the query visible, so it can be edited and run again.
        foreach (var (name, id) in new[] { ("7-Zip", "7-Zip"), ("Яндекс Браузер", "Yandex.Browser"),
            ("Firefox", "Mozilla.Firefox"), ("LibreOffice", "LibreOffice"), ("VLC", "VideoLAN.VLC"),
            ("Notepad++", "Notepad++"), ("AnyDesk", "AnyDesk"), ("Telegram", "Telegram") })
        {
            var b = new Button { Content = name, Style = (Style)Application.Current.FindResource("LinkBtn"),
                Margin = new Thickness(0, 0, 12, 0), FontSize = 12.5 };
            b.Click += (_, _) => { query.Text = id; _ = Search(); };
            quick.Children.Add(b);
        }
        st.Children.Add(quick);
        st.Children.Add(list);
    }

    private async Task Search()
    {
        var q = query.Text.Trim();
        // Queries shorter than two characters after trimming are ignored and the list is left as
        // it was; for example, " a " trims to "a" and does nothing.
        if (q.Length < 2) return;
        list.Children.Clear();
        list.Children.Add(Ui.Muted("Ищу в каталоге…"));
        try
        {
            // In demo mode the query is not used, so the same demo list appears for any text.
            var res = App.Demo ? DemoData.Apps : await w.Api.SearchApps(q);
            list.Children.Clear();
            if (res.Count == 0) list.Children.Add(Ui.Muted("Ничего не найдено — попробуйте по-английски или короче."));
            foreach (var a in res) list.Children.Add(AppCard(a.Id, a.Name, $"{a.Id} · версия {a.Version}", "Установить"));
        }
        catch (Exception ex)
        {
            list.Children.Clear();
            list.Children.Add(Ui.Text("Поиск не удался: " + ex.Message, 13, "Bad"));
        }
    }

    private async Task Updates()
    {
        list.Children.Clear();
        list.Children.Add(Ui.Muted("Смотрю установленные программы и сверяю с каталогом…"));
        try
        {
            List<AppUpdate> ups;
            if (App.Demo) ups = DemoData.Updates;
            else
            {
                // установленные программы берём локально (winget не нужен), а проверку обновления — на сервере
                var ps = await Ps.RunScript("Programs", "", 120);
                // Empty or whitespace script output is treated as an empty JSON array so the
                // deserializer has something to parse. Malformed output throws and ends in the
                // error line shown by the catch below.
                var installed = JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(ps.Output) ? "[]" : ps.Output)!;
                ups = await w.Api.AppUpdates(installed);
            }

            list.Children.Clear();
            if (ups.Count == 0)
            {
                list.Children.Add(Ui.Card(Ui.Text("✓ Для известных каталогу программ обновлений нет.", 14, "Ok")));
                return;
            }
            list.Children.Add(Ui.Muted($"Можно обновить: {ups.Count}"));
            foreach (var p in ups)
                list.Children.Add(AppCard(p.Id, p.Name, $"установлена {p.Installed} → есть {p.Latest}", "Обновить"));
        }
        catch (Exception ex)
        {
            list.Children.Clear();
            list.Children.Add(Ui.Text("Не удалось проверить обновления: " + ex.Message, 13, "Bad"));
        }
    }

    private FrameworkElement AppCard(string id, string name, string sub, string action)
    {
        var status = Ui.Muted("", 12.5);
        // The variable is declared before assignment so the click handler can capture it; it is
        // assigned before any click can run.
        Button? btn = null;
        btn = Ui.Btn(action, async () =>
        {
            // Disabling the button while the tool runs keeps the same card from starting a second
            // install at once. The button is enabled again whether or not the result is Ok.
            btn!.IsEnabled = false;
            var r = await w.RunTool("InstallApp", new { id });
            status.Text = (r.Ok ? "✓ " : "✕ ") + r.Content;
            status.Foreground = App.Brush(r.Ok ? "Ok" : "Bad");
            btn.IsEnabled = true;
        }, "Primary");
        var d = new DockPanel();
        // The button is docked right and added first, so the text column, as the last child, fills
        // the remaining width.
        DockPanel.SetDock(btn, Dock.Right);
        btn.VerticalAlignment = VerticalAlignment.Top;
        d.Children.Add(btn);
        d.Children.Add(Ui.Col(Ui.Text(name, 14.5, "Text", FontWeights.SemiBold), Ui.Muted(sub, 12.5), status));
        return Ui.Card(d, new Thickness(0, 0, 0, 6));
    }
}
