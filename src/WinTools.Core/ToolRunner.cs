/*
 * Routes tool calls from the AI to local work and returns a ToolResult for each. Handle sends
 * names listed in ReadScripts to Read, which runs a PowerShell script with arguments built from
 * the call and formats its JSON output. ReadFile and PowerShell handle file reads and raw
 * commands, and the remaining change tools go through Change. Change awaits the confirm callback,
 * optionally creates a restore point, runs the action and turns exceptions other than cancellation
 * into failed results. The optional status callback gets progress text and is cleared with an
 * empty string when work ends.
 */
namespace WinTools.Core;

/// <summary>Исполнитель инструментов ИИ. Запросы на изменение выполняются только после
/// подтверждения пользователя; часть из них сначала создаёт точку восстановления системы.</summary>
public class ToolRunner
{
    private readonly ApiClient api;
    /// <summary>
    /// Called before any change, a file read, or a PowerShell command that ReadOnlyCheck rejects;
    /// false makes the caller return ToolResult.Declined().
    /// </summary>
    private readonly Func<ConfirmRequest, Task<bool>> confirm;
    /// <summary>
    /// May be null, so every call uses ?.Invoke; an empty string clears the progress text.
    /// </summary>
    private readonly Action<string>? status;

    public ToolRunner(ApiClient api, Func<ConfirmRequest, Task<bool>> confirm, Action<string>? status = null)
    {
        this.api = api;
        this.confirm = confirm;
        this.status = status;
    }

    /// <summary>
    /// Unknown tool names produce a failure result rather than an exception, so the AI is told to
    /// update the program.
    /// </summary>
    public async Task<ToolResult> Handle(ToolCall c, CancellationToken ct)
    {
        Log.Info($"инструмент {c.Name}");
        // The ReadScripts lookup runs before the switch, so a name present there never reaches any
        // switch arm.
        if (ReadScripts.ContainsKey(c.Name)) return await Read(c, ct);
        // Each arm passes a risk level and a restore-point flag to Change; only InstallApp,
        // UninstallApp and ServiceSet request a restore point. InstallDriver shows title, falling
        // back to update_id, and Trim drops the trailing space when version is empty.
        return c.Name switch
        {
            "ReadFile" => await ReadFile(c),
            "PowerShell" => await PowerShell(c, ct),
            "InstallDriver" => await Change(c, "Установить драйвер", $"{c.Str("title", c.Str("update_id", ""))} {c.Str("version", "")}".Trim(),
                $"Устройство: {c.Str("instance_id", "")}\nИсточник: каталог Microsoft Update (через сервер), подпись проверяется перед установкой.\nТекущий драйвер будет сохранён для отката.",
                "medium", false, () => Actions.InstallDriver(api, c.Str("instance_id", ""), c.Str("update_id", ""), c.Str("title", "драйвер"), status, ct)),
            "RollbackDriver" => await Change(c, "Откатить драйвер", Actions.LastBackup(c.Str("instance_id", ""))?.Title ?? c.Str("instance_id", ""),
                "Будет возвращён прежний драйвер, установленный до программы.", "medium", false,
                () => Actions.RollbackDriver(c.Str("instance_id", ""), ct)),
            "InstallApp" => await Change(c, "Установить программу", c.Str("id", ""),
                "Установщик скачает сервер из официального источника (каталог winget), программа проверит контрольную сумму и подпись.",
                "low", true, () => Actions.InstallApp(api, c.Str("id", ""), status, ct)),
            "UninstallApp" => await Change(c, "Удалить программу", c.Str("name", ""), "Будет запущен штатный деинсталлятор программы.", "medium", true,
                () => Actions.UninstallApp(c.Str("name", ""), ct)),
            "RunRepair" => await Repair(c, ct),
            "Cleanup" => await Cleanup(c, ct),
            "StartupToggle" => await Change(c, c.Bool("enable") ? "Включить в автозагрузке" : "Выключить из автозагрузки", c.Str("name", ""),
                "Программа перестанет (или снова начнёт) запускаться при входе в Windows. Вернуть можно здесь же.", "low", false,
                () => Actions.StartupToggle(c.Str("name", ""), c.Bool("enable"), ct)),
            "ServiceSet" => await Change(c, "Изменить службу", c.Str("name", ""), $"Действие: {c.Str("action", "—")}; тип запуска: {c.Str("start_type", "без изменений")}",
                "medium", true, () => Actions.ServiceSet(c.Str("name", ""), c.Str("action", ""), c.Str("start_type", ""), ct)),
            "RestorePoint" => await Change(c, "Создать точку восстановления", c.Str("description", "ИИ-мастер Windows"), "Снимок системных файлов и реестра, к которому можно вернуться.", "low", false,
                () => Actions.RestorePoint(c.Str("description", "ИИ-мастер Windows"), ct)),
            _ => ToolResult.Fail($"инструмента {c.Name} в этой версии программы нет — обновите программу")
        };
    }

    // ---- чтение ----

    public static readonly Dictionary<string, string> ReadScripts = new()
    {
        ["SystemInfo"] = "SystemInfo",
        ["Devices"] = "Devices",
        ["EventLog"] = "EventLog",
        ["Disks"] = "Disks",
        ["Minidumps"] = "Minidumps",
        ["Startup"] = "Startup",
        ["Services"] = "Services",
        ["Programs"] = "Programs",
        ["Security"] = "Security",
        ["Network"] = "Network",
        ["WindowsUpdate"] = "WindowsUpdate",
        ["Processes"] = "Processes",
    };

    /// <summary>
    /// Read-only tools run without confirmation; only the arguments differ per tool.
    /// </summary>
    private async Task<ToolResult> Read(ToolCall c, CancellationToken ct)
    {
        // String arguments are passed through Ps.Q, and numbers are clamped. For example, days=365
        // becomes -Days 90 and top=100 becomes -Top 40; defaults are 7 and 12.
        string args = c.Name switch
        {
            "Devices" => (c.Bool("problems_only") ? "-ProblemsOnly " : "")
                         + (c.Str("class") != "" ? "-Class " + Ps.Q(c.Str("class")) : ""),
            "EventLog" => $"-Days {Math.Clamp(c.Int("days", 7), 1, 90)}"
                          + (c.Str("log") != "" ? " -Log " + Ps.Q(c.Str("log")) : "")
                          + (c.Str("level") != "" ? " -Level " + Ps.Q(c.Str("level")) : ""),
            "Services" => (c.Str("filter") != "" ? "-Filter " + Ps.Q(c.Str("filter")) + " " : "") + (c.Bool("non_microsoft") ? "-NonMicrosoft" : ""),
            "Programs" => c.Str("filter") != "" ? "-Filter " + Ps.Q(c.Str("filter")) : "",
            "Network" => c.Str("target") != "" ? "-Target " + Ps.Q(c.Str("target")) : "",
            "Processes" => $"-Top {Math.Clamp(c.Int("top", 12), 3, 40)}",
            _ => ""
        };
        // The script name is the dictionary value for the tool, with a limit of 240 passed to
        // RunScript.
        var r = await Ps.RunScript(ReadScripts[c.Name], args, 240, ct);
        if (r.TimedOut) return ToolResult.Fail("сбор сведений занял слишком долго", "долго");
        string json = r.Output.Trim();
        // Empty output counts as failure, with the script's error text if any, otherwise "нет
        // данных".
        if (json == "") return ToolResult.Fail(r.Error == "" ? "нет данных" : r.Error);

        string extra = "";
        // The speed test runs only for Network with speedtest set; its failure does not fail the
        // read and is appended as a message instead.
        if (c.Name == "Network" && c.Bool("speedtest"))
        {
            try
            {
                double mbit = await api.SpeedTest(10, ct);
                extra = string.Format("\nСкорость загрузки с сервера: {0:0.#} Мбит/с", mbit);
            }
            catch (Exception e) { extra = "\nЗамер скорости не удался: " + e.Message; }
        }
        // This case returns the raw JSON in Json with no Body or Lang, and skips summarising and
        // reindenting.
        if (c.Name == "Programs" && c.Bool("json"))
            return new ToolResult { Ok = true, Content = json, Json = json, Summary = "список программ" };
        // Content keeps the compact JSON for the AI, while Body holds the indented copy.
        return new ToolResult
        {
            Ok = true,
            Content = json + extra,
            Summary = Summarize(c.Name, json),
            Body = Pretty(json) + extra,
            Lang = "json"
        };
    }

    /// <summary>
    /// Builds a short count for display. Any parse error, missing property or wrong value kind
    /// falls back to "готово". For example, three devices where one has error 43 give "3 устр., с
    /// ошибкой 1". The when guard covers all three names in its arm, so a non-array root also ends
    /// in the default.
    /// </summary>
    private static string Summarize(string tool, string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            return tool switch
            {
                "Devices" when root.ValueKind == System.Text.Json.JsonValueKind.Array =>
                    $"{root.GetArrayLength()} устр., с ошибкой {root.EnumerateArray().Count(x => x.TryGetProperty("error", out var e) && e.GetInt32() != 0)}",
                "EventLog" => $"{root.GetProperty("groups").GetArrayLength()} видов ошибок",
                "Minidumps" => $"{root.GetProperty("dumps").GetArrayLength()} дампов",
                "Disks" => $"{root.GetProperty("volumes").GetArrayLength()} томов",
                "Startup" or "Services" or "Programs" when root.ValueKind == System.Text.Json.JsonValueKind.Array => $"{root.GetArrayLength()} шт.",
                _ => "готово"
            };
        }
        catch { return "готово"; }
    }

    public static string Pretty(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return System.Text.Json.JsonSerializer.Serialize(doc.RootElement,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        catch { return json; }
    }

    private async Task<ToolResult> ReadFile(ToolCall c)
    {
        string raw = c.Str("path", "");
        // Environment variables are expanded, so %TEMP%\setup.log resolves before the existence
        // check.
        string path = Environment.ExpandEnvironmentVariables(raw);
        if (!File.Exists(path)) return ToolResult.Fail("файл не найден: " + path);
        string name = Path.GetFileName(path).ToLowerInvariant();
        // The block list matches only the lowercased file name and runs before the user is asked.
        if (name is "sam" or "security" or "system" || name.EndsWith(".key") || name.EndsWith(".pfx") || name.Contains("password"))
            return ToolResult.Fail("этот файл не читается — он может содержать секреты");
        // Defaults to 200 lines, clamped to 10..2000.
        int tail = Math.Clamp(c.Int("tail", 200), 10, 2000);
        // в файле могут быть ключи и пароли, которых список выше не знает: содержимое уходит на сервер только с согласия
        if (!await confirm(new ConfirmRequest(c.Name, "Прочитать файл", path, $"ИИ получит до {tail} последних строк этого файла.", "low", false)))
            return ToolResult.Declined();
        // Sharing ReadWrite and Delete lets the read succeed on files that another process keeps
        // open for writing.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // UTF-8 is assumed, but the true flag lets a byte-order mark select another encoding.
        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true);
        string text = await sr.ReadToEndAsync();
        // Splitting on '\n' leaves any '\r' in place. A trailing newline yields an empty last
        // element that counts as one of the tail lines.
        var lines = text.Split('\n');
        string tailText = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - tail)));
        // The character cap keeps the end of the text. The line count in Summary is computed
        // before this cut, so it may overstate what is returned.
        if (tailText.Length > 60000) tailText = tailText[^60000..];
        return new ToolResult { Ok = true, Content = tailText, Summary = $"{Math.Min(tail, lines.Length)} строк", Body = tailText };
    }

    /// <summary>
    /// Commands that ReadOnlyCheck accepts run at once, with no confirmation and no restore point.
    /// All others need high-risk confirmation and always get a restore point first.
    /// </summary>
    private async Task<ToolResult> PowerShell(ToolCall c, CancellationToken ct)
    {
        string cmd = c.Str("command", "");
        // The default is 120, clamped to 5..1800, and the same value is used on both paths.
        int timeout = Math.Clamp(c.Int("timeout", 120), 5, 1800);
        if (ReadOnlyCheck.IsReadOnly(cmd))
            return Result(await Ps.Run(cmd, timeout, ct), false);

        if (!await confirm(new ConfirmRequest("PowerShell", "Выполнить команду PowerShell", c.Str("purpose", "без объяснения"), cmd, "high", true)))
            return ToolResult.Declined();
        status?.Invoke("Точка восстановления…");
        // The restore point is created only after the user agrees and before the command runs. Its
        // returned text is appended to Content.
        string rp = await Actions.RestorePoint("Перед командой ИИ-мастера", ct);
        status?.Invoke("Выполняю команду…");
        PsResult r;
        // finally clears the status even if Ps.Run throws.
        try { r = await Ps.Run(cmd, timeout, ct); } finally { status?.Invoke(""); }
        Log.Action("PowerShell", cmd, r.Ok ? "выполнено" : $"код {r.ExitCode}");
        var res = Result(r, true);
        // Copies the formatted result, appends the restore-point note and marks Executed, since
        // the command was actually started.
        return new ToolResult { Ok = res.Ok, Content = res.Content + "\n(" + rp + ")", Summary = res.Summary, Body = res.Body, Lang = res.Lang, Executed = true };
    }

    /// <summary>
    /// Output is cut to 30000 characters with a marker. A timeout always gives Ok = false.
    /// Otherwise Ok follows the exit code, and Summary reads "выполнено" or "прочитано" depending
    /// on changed, or "код N".
    /// </summary>
    private static ToolResult Result(PsResult r, bool changed)
    {
        string text = r.Text;
        if (text.Length > 30000) text = text[..30000] + "\n… (обрезано)";
        if (r.TimedOut) return new ToolResult { Ok = false, Content = "Команда не завершилась за отведённое время. " + text, Summary = "долго", Executed = changed };
        return new ToolResult
        {
            Ok = r.ExitCode == 0,
            Content = text == "" ? "(команда ничего не вывела)" : text,
            Summary = r.ExitCode == 0 ? (changed ? "выполнено" : "прочитано") : $"код {r.ExitCode}",
            Body = text,
            Lang = "text"
        };
    }

    // ---- действия с подтверждением ----

    private async Task<ToolResult> Repair(ToolCall c, CancellationToken ct)
    {
        string sc = c.Str("scenario", "");
        // Unknown scenarios fail before any confirmation.
        if (!Actions.Repairs.TryGetValue(sc, out var meta)) return ToolResult.Fail("нет такого сценария: " + sc);
        // The wu_reset, net_reset and chkdsk scenarios get medium risk and a restore point; sfc
        // and dism get low risk without one.
        bool heavy = sc is "wu_reset" or "net_reset" or "chkdsk";
        return await Change(c, "Ремонт", meta.name, sc switch
        {
            "sfc" => "Проверит и восстановит системные файлы Windows. Займёт 10–30 минут.",
            "dism" => "Скачает с Windows Update и восстановит повреждённые компоненты. До часа.",
            "wu_reset" => "Остановит службы обновления, отложит кэш обновлений и запустит службы снова.",
            "net_reset" => "Сбросит настройки сети к исходным. Понадобится перезагрузка; ручные настройки IP/VPN могут потребовать повторной настройки.",
            "chkdsk" => "Проверка диска на ошибки файловой системы.",
            _ => ""
        }, heavy ? "medium" : "low", heavy, () => Actions.RunRepair(sc, c.Str("drive", ""), ct));
    }

    private async Task<ToolResult> Cleanup(ToolCall c, CancellationToken ct)
    {
        // Unknown target names are dropped silently. If none remain, the failure lists every valid
        // key.
        var targets = c.List("targets").Where(Actions.CleanTargets.ContainsKey).ToList();
        if (targets.Count == 0) return ToolResult.Fail("не указаны цели очистки: " + string.Join(", ", Actions.CleanTargets.Keys));
        // Analysis mode only estimates size, so it runs without confirmation, and the first output
        // line becomes the Summary.
        if (c.Bool("analyze"))
        {
            status?.Invoke("Оцениваю объём…");
            string t;
            try { t = await Actions.Cleanup(targets, true, ct); } finally { status?.Invoke(""); }
            return new ToolResult { Ok = true, Content = t, Summary = t.Split('\n')[0], Body = t };
        }
        // Cleanup never requests a restore point.
        return await Change(c, "Очистка", string.Join(", ", targets.Select(x => Actions.CleanTargets[x].name)),
            "Удаляются только временные и служебные файлы (старше 2 часов); ваши документы не затрагиваются.",
            "low", false, () => Actions.Cleanup(targets, false, ct));
    }

    /// <summary>
    /// Shared path for confirmed changes: confirm, then an optional restore point, then run.
    /// OperationCanceledException is rethrown so cancellation reaches the caller instead of
    /// becoming a failed result.
    /// </summary>
    private async Task<ToolResult> Change(ToolCall c, string title, string what, string details, string risk, bool restorePoint, Func<Task<string>> run)
    {
        string purpose = c.Str("purpose", "");
        // Any purpose text is shown to the user on its own line under what.
        bool ok = await confirm(new ConfirmRequest(c.Name, title, what + (purpose != "" ? "\n" + purpose : ""), details, risk, restorePoint));
        if (!ok) return ToolResult.Declined();
        try
        {
            string rp = "";
            // The restore-point description combines the title and target, and its result text is
            // appended in parentheses.
            if (restorePoint) { status?.Invoke("Точка восстановления…"); rp = "\n(" + await Actions.RestorePoint("Перед: " + title + " " + what) + ")"; }
            status?.Invoke(title + "…");
            string r = await run();
            return new ToolResult { Ok = true, Content = r + rp, Summary = "выполнено", Body = r + rp, Executed = true };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            Log.Error("действие " + c.Name, e);
            // Executed stays true on failure because the restore point or the action may already
            // have begun. The finally block then clears the status.
            return new ToolResult { Ok = false, Content = "Ошибка: " + e.Message, Summary = "ошибка", Executed = true };
        }
        finally { status?.Invoke(""); }
    }
}
