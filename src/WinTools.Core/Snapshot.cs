using System.Text.Json;

namespace WinTools.Core;

/// <summary>
/// Сбор состояния компьютера: каждая часть снимается своим PowerShell-модулем через <see cref="Ps"/>.
/// </summary>
public static class Snapshot
{
    /// <summary>Части состояния. Порядок отражается на экране и должен совпасть с тем, что знает сервер.</summary>
    static readonly (string Key, string Module, string Args, string Title)[] Parts =
    [
        ("system",    "SystemInfo",     "",               "Система"),
        ("devices",   "Devices",        "-ProblemsOnly",  "Устройства"),
        ("events",    "EventLog",       "-Days 14",       "Журналы событий"),
        ("disks",     "Disks",          "",               "Диски"),
        ("bsod",      "Minidumps",      "",               "Синие экраны"),
        ("startup",   "Startup",        "",               "Автозагрузка"),
        ("services",  "Services",       "",               "Службы"),
        ("security",  "Security",       "",               "Безопасность"),
        ("network",   "Network",        "",               "Сеть"),
        ("updates",   "WindowsUpdate",  "",               "Обновления"),
        ("processes", "Processes",      "-Top 8",         "Нагрузка"),
        ("programs",  "Programs",       "",               "Программы"),
    ];

    /// <summary>Сколько разделов снимается — чтобы показать ход работы долям процента.</summary>
    public static int Count => Parts.Length;

    /// <summary>
    /// Собрать все сведения и вернуть словарь, который уходит на сервер.
    /// progress(текущая часть, номер) — для полоски; ct — чтобы можно было остановить.
    /// </summary>
    public static async Task<Dictionary<string, object?>> Collect(
        Action<string, int>? progress = null, CancellationToken ct = default)
    {
        // Part keys are written into the same dictionary, so they must not reuse these names.
        var res = new Dictionary<string, object?>
        {
            ["collected_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            ["app_version"] = Paths.Version,
            ["machine"] = Machine.Info(),
        };
        int done = 0;
        // Не больше трёх модулей сразу.
        var gate = new SemaphoreSlim(3);

        // All parts start at once and the semaphore lets three run. The dictionary is not
        // thread-safe, hence the locks below.
        await Task.WhenAll(Parts.Select(async p =>
        {
            // The wait stays outside try, so a cancelled wait neither releases a slot it never
            // took nor counts as done.
            await gate.WaitAsync(ct);
            try
            {
                // progress can be called from several tasks at once, so the callback must tolerate
                // concurrent calls.
                progress?.Invoke(p.Title, done);
                // 240 seconds matches the "4 minutes" text below.
                var r = await Ps.RunScript(p.Module, p.Args, 240, ct);
                object value;
                // Empty output becomes JSON null rather than a parse error. Unparsable output
                // keeps at most 300 characters of stderr.
                try { value = JsonSerializer.Deserialize<JsonElement>(r.Output.Trim() == "" ? "null" : r.Output.Trim()); }
                catch (JsonException) { value = new { error = r.Error == "" ? "непонятный вывод" : r.Error[..Math.Min(300, r.Error.Length)] }; }
                // A timeout replaces whatever partial output was parsed.
                if (r.TimedOut) value = new { error = "не успело за 4 минуты" };

                // программы: серверу уходят только имя, версия и издатель.
                if (p.Key == "programs" && value is JsonElement el && el.ValueKind == JsonValueKind.Array)
                    value = el.EnumerateArray().Select(x => new
                    {
                        name = x.GetProperty("name").GetString(),
                        version = x.GetProperty("version").GetString(),
                        publisher = x.GetProperty("publisher").GetString(),
                    }).ToList();

                lock (res) res[p.Key] = value;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                lock (res) res[p.Key] = new { error = e.Message };
            }
            finally
            {
                Interlocked.Increment(ref done);
                progress?.Invoke(p.Title, done);
                gate.Release();
            }
        }));
        return res;
    }
}
