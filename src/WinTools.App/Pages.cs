/*
 * Builds two WPF pages that a MainWindow hosts: a computer check page and a device driver page.
 * CheckPage collects a system snapshot and shows progress for each step. It then asks the API to
 * create a report, waits for the finished report and renders its score, findings and suggested
 * actions; each action either runs through the window's RunTool or is handed to the chat.
 * DriversPage gets a device list from the "Devices" script (or from built-in sample JSON in demo
 * mode) and sorts it by error code. For each device it offers a driver search through the API,
 * install and rollback through named tools, and a chat question. Both pages share the window's
 * Api, RunTool and Chat, and build every visual with Ui helpers.
 */
using WinTools.Core;

namespace WinTools.App;

// ============================ «Проверка компьютера» ============================

public class CheckPage
{
    public System.Windows.FrameworkElement Root { get; }
    /// <summary>
    /// progress holds the bar and status label only while Run is working; result holds the rendered
    /// report or an error card.
    /// </summary>
    private readonly System.Windows.Controls.StackPanel progress = new();
    private readonly System.Windows.Controls.StackPanel result = new();
    private readonly MainWindow w;
    private readonly System.Windows.Controls.Button runBtn;
    /// <summary>
    /// running blocks overlapping checks and stops LoadLast during one; loadedOnce limits the
    /// last-report load to the first Loaded event.
    /// </summary>
    private bool running, loadedOnce;

    public CheckPage(MainWindow w)
    {
        this.w = w;
        var (scroll, body) = Ui.Page("Проверка компьютера", "Соберём сведения о системе — железо, драйверы, журналы ошибок, диски, синие экраны, безопасность, обновления — и ИИ составит понятное заключение. Проверка ничего не меняет и идёт 1–3 минуты.");
        Root = scroll;
        runBtn = Ui.Btn("Проверить компьютер", () => Run(), "Primary");
        runBtn.Padding = new System.Windows.Thickness(18, 9, 18, 9); runBtn.FontSize = 15;
        body.Children.Add(Ui.Row(runBtn));
        body.Children.Add(progress);
        body.Children.Add(result);
        // Loaded can fire again each time the page re-enters the visual tree, so LoadLast carries
        // its own once-only guard.
        scroll.Loaded += async (_, _) => await LoadLast();
    }

    // Показать последний отчёт — чтобы страница не выглядела пустой и ожидающей.
    private async Task LoadLast()
    {
        // Skipped in demo mode and while a check runs, so a fresh check is not replaced by an
        // older report.
        if (loadedOnce || App.Demo || running) return;
        // Set before the first await, so a second Loaded during the request cannot start a second
        // load.
        loadedOnce = true;
        try
        {
            // Takes the first report with status "done" in the order Reports returns them; pending
            // and failed reports are passed over.
            var br = (await w.Api.Reports()).FirstOrDefault(r => r.Status == "done");
            // The Count check leaves the page alone if something has already been put into result
            // by the time the list arrives.
            if (br != null && result.Children.Count == 0) await OpenReport(br.Id, "Последняя проверка");
        }
        catch (Exception e) { Log.Error("последний отчёт", e); }
    }

    public async Task Run()
    {
        if (running) return;
        // Both panels are cleared so an earlier report or error does not stay next to the new
        // progress bar.
        running = true; runBtn.IsEnabled = false; result.Children.Clear(); progress.Children.Clear();
        // Maximum equals Snapshot.Count, so the done counter from the callback maps straight onto
        // the bar value.
        var bar = new System.Windows.Controls.ProgressBar { Height = 6, Maximum = Snapshot.Count, Margin = new System.Windows.Thickness(0, 10, 0, 6) };
        var label = Ui.Muted("Собираю сведения о системе…");
        progress.Children.Add(bar); progress.Children.Add(label);
        try
        {
            // The callback is wrapped in Dispatcher.Invoke so the bar and label are changed on the
            // UI thread, wherever Collect calls it from. Example: with Count 12 and done 5 the
            // label reads "(5 из 12)"; when done reaches 12 it switches to "Сведения собраны".
            var facts = await Snapshot.Collect((title, done) => w.Dispatcher.Invoke(() =>
            {
                bar.Value = done; label.Text = done < Snapshot.Count ? $"Собираю сведения: {title}… ({done} из {Snapshot.Count})" : "Сведения собраны";
            }));
            label.Text = "ИИ изучает сведения и пишет заключение… (до минуты)";
            // The server phase gives no step counts, so the bar switches to indeterminate until
            // the report comes back.
            bar.IsIndeterminate = true;
            var id = await w.Api.CreateReport(facts, false);
            var r = await w.Api.WaitReport(id);
            progress.Children.Clear();
            ShowReport(r, "Результат проверки");
            // Only for a signed-in user, refreshes the daily spend and limit. Any failure here is
            // swallowed so a finished check is not turned into an error card.
            if (w.Me != null) { try { var me = await w.Api.Me(); w.UpdateLimit(me.SpentToday, me.DayLimit, me.DayLimitKop); } catch { } }
        }
        catch (ApiException ex) when (ex.DayLimit)
        {
            // A daily-limit error shows the server's message as a warning card and is not logged.
            progress.Children.Clear();
            result.Children.Add(Ui.Card(Ui.Text(ex.Message, 14, "Warn")));
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown in red; the finally below re-enables the
            // button in every case, these included.
            Log.Error("проверка", ex);
            progress.Children.Clear();
            result.Children.Add(Ui.Card(Ui.Text("Проверка не удалась: " + ex.Message, 14, "Bad")));
        }
        finally { running = false; runBtn.IsEnabled = true; }
    }

    public async Task OpenReport(long id, string title = "Отчёт проверки")
    {
        // On failure the error card is appended rather than replacing anything, so whatever result
        // already shows stays.
        try { ShowReport(await w.Api.Report(id), title); }
        catch (Exception e) { result.Children.Add(Ui.Card(Ui.Text("Отчёт не открылся: " + e.Message, 14, "Bad"))); }
    }

    public void ShowReport(Report r, string title)
    {
        result.Children.Clear();
        if (r.Status != "done")
        {
            // Status "error" shows the server's Summary text; any other status that is not "done"
            // is treated as still in progress.
            result.Children.Add(Ui.Card(Ui.Text(r.Status == "error" ? "Заключение не получено: " + r.Summary : "Заключение ещё готовится…", 14, "Warn")));
            return;
        }
        var a = r.Analysis;
        // Оценка
        var header = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        // A negative health in the analysis counts as absent and falls back to the report-level
        // value, e.g. -1 shows r.Health.
        var gauge = Ui.Gauge(a.Health >= 0 ? a.Health : r.Health, 74);
        System.Windows.Controls.DockPanel.SetDock(gauge, System.Windows.Controls.Dock.Left);
        header.Children.Add(gauge);
        // Kind "scheduled" is labelled as planned; every other value is shown as manual.
        var left = Ui.Col(Ui.Text(title, 17, "Text", System.Windows.FontWeights.SemiBold), Ui.Muted($"{r.Local:dd.MM.yyyy HH:mm} · {(r.Kind == "scheduled" ? "плановая" : "вручную")} · ИИ: {r.Cost}", 12.5), Ui.Text(a.Summary, 14, "Text", null, new System.Windows.Thickness(0, 6, 0, 0)));
        left.Margin = new System.Windows.Thickness(16, 0, 0, 0);
        header.Children.Add(left);
        result.Children.Add(Ui.Card(header, new System.Windows.Thickness(0, 14, 0, 10)));

        // Находки
        if (a.Problems.Count > 0)
        {
            result.Children.Add(Ui.H2("Что найдено"));
            foreach (var p in a.Problems)
            {
                var dp = new System.Windows.Controls.DockPanel();
                var sev = Ui.Severity(p.Severity); System.Windows.Controls.DockPanel.SetDock(sev, System.Windows.Controls.Dock.Left);
                dp.Children.Add(sev);
                var col = Ui.Col(Ui.Text(p.Title, 14.5, "Text", System.Windows.FontWeights.SemiBold));
                // Empty Detail or Fix strings are skipped, so the card gets no blank lines.
                if (p.Detail != "") col.Children.Add(Ui.Muted(p.Detail, 13));
                if (p.Fix != "") col.Children.Add(Ui.Text("→ " + p.Fix, 13.5, "Text", null, new System.Windows.Thickness(0, 4, 0, 0)));
                dp.Children.Add(col);
                result.Children.Add(Ui.Card(dp, new System.Windows.Thickness(0, 0, 0, 6)));
            }
        }

        // Предлагаемые действия — кнопка выполняет действие (или отдаёт его ИИ-чату).
        if (a.Actions.Count > 0)
        {
            result.Children.Add(Ui.H2("Что можно сделать"));
            result.Children.Add(Ui.Muted("Каждое действие покажет, что именно изменится, и выполнится только после «Выполнить».", 12.5));
            foreach (var act in a.Actions)
            {
                var statusText = Ui.Muted("", 12.5);
                // Declared before Ui.Btn assigns it, so the click handler can disable its own
                // button.
                System.Windows.Controls.Button btn = null!;
                btn = Ui.Btn(act.Title, async () =>
                {
                    btn.IsEnabled = false; statusText.Text = "Выполняю…";
                    // DoAction's text, or the exception message, becomes the status line; the
                    // button is re-enabled after either outcome.
                    try { statusText.Text = await DoAction(act); }
                    catch (Exception ex) { statusText.Text = "Ошибка: " + ex.Message; }
                    btn.IsEnabled = true;
                });
                var dp = new System.Windows.Controls.DockPanel();
                System.Windows.Controls.DockPanel.SetDock(btn, System.Windows.Controls.Dock.Right);
                btn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                dp.Children.Add(btn);
                // Falls back to the action title when Why is empty.
                dp.Children.Add(Ui.Col(Ui.Text(act.Why == "" ? act.Title : act.Why, 13.5), statusText));
                result.Children.Add(Ui.Card(dp, new System.Windows.Thickness(0, 6, 0, 0)));
            }
        }

        // Opens the chat tied to this report's id.
        result.Children.Add(Ui.Row(Ui.Btn("Обсудить с ИИ", () => w.Chat.StartAbout(r.Id), "Primary", new System.Windows.Thickness(0, 14, 8, 0))));
    }

    // Поиск драйвера и обновление программ отдаём в ИИ-чат, где решает пользователь;
    // остальные действия выполняются прямо отсюда.
    private async Task<string> DoAction(SuggestedAction act)
    {
        // These two tools go to the chat as a prompt instead of running. For FindDriver, Args is
        // appended as raw JSON text only when it is an object.
        if (act.Tool is "FindDriver" or "AppUpdates")
        {
            await w.Chat.StartAbout(null, act.Tool == "FindDriver"
                ? "Найди и предложи драйвер: " + act.Title + (act.Args.ValueKind == System.Text.Json.JsonValueKind.Object ? " " + act.Args.ToString() : "")
                : "Проверь, какие программы можно обновить, и предложи обновить важные.");
            return "Передал ИИ в чат.";
        }
        // Args that are not a JSON object (missing, null, array) are replaced by an empty object,
        // so RunTool always receives an object.
        var rr = await w.RunTool(act.Tool, act.Args.ValueKind == System.Text.Json.JsonValueKind.Object ? act.Args : new { });
        // Removes every "Ошибка: " occurrence so the ✕ mark is not followed by a second error
        // prefix, then trims the text to 600 characters.
        return (rr.Ok ? "✓ " : "✕ ") + MainWindow.Trim(rr.Content.Replace("Ошибка: ", ""), 600);
    }
}

// ============================ «Драйверы» ============================

public class DriversPage
{
    public System.Windows.FrameworkElement Root { get; }
    /// <summary>
    /// Rebuilt on each Load: a status line, an error, or one card per device.
    /// </summary>
    private readonly System.Windows.Controls.StackPanel list = new();
    private readonly MainWindow w;

    public DriversPage(MainWindow w)
    {
        this.w = w;
        var (scroll, body) = Ui.Page("Драйверы", "Устройства с ошибкой и без драйвера. Драйвер ищется в каталоге Microsoft Update по коду оборудования — наш сервер скачивает его через зарубежный канал и проверяет; программа сохраняет прежний драйвер, чтобы его можно было вернуть.");
        Root = scroll;
        // Load is fire-and-forget here; its own catch turns a listing failure into a message in
        // list.
        body.Children.Add(Ui.Row(Ui.Btn("Проблемные устройства", () => _ = Load(true), "Primary"), Ui.Btn("Все устройства", () => _ = Load(false), "Outline")));
        body.Children.Add(list);
        // Loads problem devices automatically only while list is empty, so coming back to the page
        // keeps the last list shown.
        scroll.Loaded += async (_, _) => { if (list.Children.Count == 0) await Load(true); };
    }

    private async Task Load(bool problemsOnly)
    {
        list.Children.Clear(); list.Children.Add(Ui.Muted("Опрашиваю устройства…"));
        List<System.Text.Json.JsonElement> devs;
        try
        {
            // Demo mode uses a fixed sample list; otherwise the script runs with -ProblemsOnly
            // when filtering and with no argument otherwise.
            var json = App.Demo
                ? "[{\"name\":\"Ethernet Controller\",\"class\":\"Net\",\"instance_id\":\"PCI\\\\VEN_8086&DEV_15B8&SUBSYS_86721043&REV_00\\\\3&11583659&0&FE\",\n  \"error\":28,\"error_text\":\"драйвер не установлен\",\"hardware_ids\":[\"PCI\\\\VEN_8086&DEV_15B8&SUBSYS_86721043&REV_00\"],\"driver_version\":null},\n {\"name\":\"PCI-контроллер Simple Communications\",\"class\":\"\",\"instance_id\":\"PCI\\\\VEN_8086&DEV_A13A\\\\3&1\",\"error\":28,\n  \"error_text\":\"драйвер не установлен\",\"hardware_ids\":[\"PCI\\\\VEN_8086&DEV_A13A&SUBSYS_86941043&REV_31\"],\"driver_version\":null}]"
                : (await Ps.RunScript("Devices", problemsOnly ? "-ProblemsOnly" : "")).Output;
            // Blank script output becomes "[]", so the no-device case parses to an empty list; a
            // null result becomes an empty list too.
            devs = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(string.IsNullOrWhiteSpace(json) ? "[]" : json) ?? new();
        }
        catch (Exception e) { list.Children.Clear(); list.Children.Add(Ui.Text("Не удалось получить список устройств: " + e.Message, 14, "Bad")); return; }

        list.Children.Clear();
        if (devs.Count == 0) { list.Children.Add(Ui.Card(Ui.Text(problemsOnly ? "✓ Все устройства работают, драйверы на месте." : "Устройства не найдены.", 14.5, "Ok"))); return; }
        // Highest error code first, then by class; e.g. error 28 sorts before 0, and a missing
        // error counts as 0.
        foreach (var d in devs.OrderByDescending(x => Int(x, "error")).ThenBy(x => Str(x, "class")))
            list.Children.Add(DeviceCard(d));
    }

    /// <summary>
    /// Str and Int return "" or 0 when the key is absent or has another JSON kind, so partial
    /// entries still render.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
    private static int Int(System.Text.Json.JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetInt32() : 0;

    private System.Windows.FrameworkElement DeviceCard(System.Text.Json.JsonElement d)
    {
        var name = Str(d, "name"); var inst = Str(d, "instance_id"); var err = Int(d, "error");
        // A missing or non-array hardware_ids gives an empty list, which hides the search button
        // below; empty strings are dropped.
        var hw = d.TryGetProperty("hardware_ids", out var hid) && hid.ValueKind == System.Text.Json.JsonValueKind.Array ? hid.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != "").ToList() : new List<string>();

        var body = new System.Windows.Controls.StackPanel();
        var head = new System.Windows.Controls.DockPanel();
        // The tag appears only for a nonzero error, using error_text if non-empty, else "ошибка"
        // plus the number.
        if (err != 0) { var tag = Ui.Tag(Str(d, "error_text") is { Length: > 0 } t ? t : "ошибка " + err, "Bad", "BadSoft"); System.Windows.Controls.DockPanel.SetDock(tag, System.Windows.Controls.Dock.Right); head.Children.Add(tag); }
        head.Children.Add(Ui.Text(name == "" ? "Неизвестное устройство" : name, 14.5, "Text", System.Windows.FontWeights.SemiBold));
        body.Children.Add(head);
        var drv = Str(d, "driver_version");
        // Joins class, driver summary and first hardware id with " · ", dropping empty parts; e.g.
        // class "Net", no driver, id X gives "Net · драйвера нет · X".
        body.Children.Add(Ui.Muted(string.Join(" · ", new[] { Str(d, "class"), drv != "" ? $"драйвер {drv} от {Str(d, "driver_date")} ({Str(d, "driver_provider")})" : "драйвера нет", hw.FirstOrDefault() ?? "" }.Where(x => x != "")), 12.5));

        // Shared by search results and rollback output under this card; Search clears it, rollback
        // only appends.
        var found = new System.Windows.Controls.StackPanel();
        var acts = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        if (hw.Count > 0) acts.Children.Add(Ui.Btn("Найти драйвер", () => _ = Search(hw, inst, name, found)));
        // The rollback button exists only if LastBackup finds a backup for this instance id when
        // the card is built; a later backup appears after reloading.
        var backup = Actions.LastBackup(inst);
        if (backup != null) acts.Children.Add(Ui.Btn("Откатить (" + backup.Title + ")", async () =>
        {
            var rr = await w.RunTool("RollbackDriver", new { instance_id = inst });
            found.Children.Add(Ui.Text((rr.Ok ? "✓ " : "✕ ") + rr.Content, 13, rr.Ok ? "Ok" : "Bad"));
        }));
        // The prompt includes at most the first two hardware ids.
        acts.Children.Add(Ui.Btn("Спросить ИИ", () => w.Chat.StartAbout(null, $"Разберись с устройством «{name}» (InstanceId {inst}, коды {string.Join(", ", hw.Take(2))}, ошибка {err}). Что с ним и какой драйвер поставить?")));
        body.Children.Add(acts);
        body.Children.Add(found);
        return Ui.Card(body);
    }

    private async Task Search(List<string> hw, string inst, string devName, System.Windows.Controls.StackPanel found)
    {
        found.Children.Clear(); found.Children.Add(Ui.Muted("Ищу в каталоге Microsoft Update…"));
        DriverSearch ds;
        // Demo mode uses DemoData.Drivers; otherwise the hardware ids are sent with the OS family
        // and build.
        try { ds = App.Demo ? DemoData.Drivers : await w.Api.SearchDrivers(hw, Machine.OsFamily, Machine.Build); }
        catch (Exception ex) { found.Children.Clear(); found.Children.Add(Ui.Text("Поиск не удался: " + ex.Message, 13, "Bad")); return; }

        found.Children.Clear();
        if (ds.Items.Count == 0) { found.Children.Add(Ui.Text("В каталоге Microsoft драйвера нет. Спросите ИИ — он поищет на сайте производителя.", 13, "Warn", null!, new System.Windows.Thickness(0, 8, 0, 0))); return; }
        // OsOk false means the matches are for other Windows versions; they are still listed,
        // under a warning.
        if (!ds.OsOk) found.Children.Add(Ui.Text("Под " + Machine.OsFamily + " в каталоге ничего нет — ниже варианты для других версий Windows, они могут не подойти.", 13, "Warn", null!, new System.Windows.Thickness(0, 8, 0, 4)));

        // Only the first five candidates get a row.
        foreach (var c in ds.Items.Take(5))
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            var status = Ui.Muted("", 12.5);
            System.Windows.Controls.Button btn = null!;
            btn = Ui.Btn("Установить", async () =>
            {
                btn.IsEnabled = false;
                // Each row's handler captures its own candidate c, so the install request carries
                // that row's update id, title and version.
                var rr = await w.RunTool("InstallDriver", new { instance_id = inst, update_id = c.Id, title = c.Title, version = c.Version });
                status.Text = (rr.Ok ? "✓ " : "✕ ") + rr.Content;
                status.Foreground = App.Brush(rr.Ok ? "Ok" : "Bad");
                btn.IsEnabled = true;
            }, "Primary");
            System.Windows.Controls.DockPanel.SetDock(btn, System.Windows.Controls.Dock.Right);
            btn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            row.Children.Add(btn);
            // Size is divided by 1048576 to show megabytes, e.g. 3145728 bytes shows "3 МБ"; the
            // products text is trimmed to 90 characters.
            row.Children.Add(Ui.Col(Ui.Text(c.Title ?? "", 13.5, "Text", System.Windows.FontWeights.SemiBold), Ui.Muted($"версия {c.Version} · {c.Date} · {c.Size / 1048576.0:0.#} МБ · {MainWindow.Trim(c.Products, 90)}", 12), status));
            found.Children.Add(row);
        }
    }
}
