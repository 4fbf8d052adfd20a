// Заглушка вместо сервера продукта (вход, ИИ-отчёты, ИИ-чат, каталоги драйверов и программ), которого в этом
// репозитории нет. Состояние в памяти; каждый ответ вычисляется из присланного: заключение — из сведений о компьютере,
// ответ чата — из реплики, вызовы инструментов уходят программе по каналу инструментов (ToolHub).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WinTools.StandIn;

public static class StandIn
{
    /// <summary>Собирает приложение; настройки Port (0 — любой свободный), Email, DayLimitKop — из командной строки или окружения.</summary>
    public static WebApplication Create(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        b.WebHost.UseUrls($"http://127.0.0.1:{b.Configuration.GetValue("Port", 5080)}");
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        b.Services.AddSingleton<ToolHub>();
        var app = b.Build();
        new Server(app.Configuration, app.Services.GetRequiredService<ToolHub>()).Map(app);
        return app;
    }
}

internal class Server(IConfiguration cfg, ToolHub hub)
{
    private record Rep(long Id, string Status, string Kind, int Health, int Critical, string Summary, string Cost, DateTime Created, Analysis? Analysis);
    private record Analysis(int Health, string Summary, List<Problem> Problems, List<Act> Actions);
    private record Problem(string Severity, string Title, string Detail, string Fix);
    private record Act(string Tool, string Title, string Why, object Args);
    private record Msg(long Id, string Role, string Content, object? Meta, string Model, long CostKop);
    private class Login(string user, string machine) { public string User = user, Machine = machine; public DateTime Expires = DateTime.UtcNow.AddMinutes(10); public bool Approved; }

    private class Chat
    {
        public long Id, CostKop;
        public long? ReportId;
        public string Title = "", Model = "";
        public DateTime Updated = DateTime.UtcNow;
        public bool Running;
        public List<Msg> Messages = [];
        public List<string> Events = [];               // строки NDJSON идущего (или последнего) ответа
        public TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource Stop = new();
        public List<(string Name, JsonElement Args)> Rest = []; // вызовы, не выполненные из-за предела
        public object Info => new { Id, Title, Updated, Cost = Rub(CostKop), Running };
    }

    private const int ToolLimit = 3;
    private static readonly string[] Models = ["anthropic/claude-sonnet-5.5", "anthropic/claude-haiku-5.5"];
    private static readonly string[] ChangeTools = ["InstallDriver", "RollbackDriver", "InstallApp", "UninstallApp", "RunRepair",
        "Cleanup", "StartupToggle", "ServiceSet", "RestorePoint", "PowerShell"];
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web)
        { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Regex ToolLine = new(@"^\s*([A-Z][A-Za-z]+)\s*(\{.*\})\s*$");
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

    private readonly string email = cfg.GetValue("Email", "user@example.com")!;
    private readonly long limit = cfg.GetValue("DayLimitKop", 10000L);
    private readonly JsonElement catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "catalog.json"))).RootElement;
    private readonly string package = Path.Combine(Data, "package.bin");
    private readonly object gate = new();
    private readonly Dictionary<string, Login> logins = [];
    private readonly HashSet<string> tokens = [];
    private readonly List<Rep> reports = [];
    private readonly List<Chat> chats = [];
    private readonly List<JsonElement> machines = [], actions = [];
    private long spent, ids;
    private DateTime day = DateTime.UtcNow.Date;

    public void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.Use(async (c, next) =>
        {
            var p = c.Request.Path.Value ?? "";
            if (p.StartsWith("/api/") && !p.StartsWith("/api/device/") && !Valid(Bearer(c)))
                await Error(401, "unauthorized", "Вход не выполнен или больше не действует — войдите снова.").ExecuteAsync(c);
            else await next(c);
        });
        app.Map("/api/tools", c => hub.Accept(c, Bearer(c)!));

        // ---- вход устройства ----
        app.MapPost("/api/device/start", (HttpContext c, JsonElement b) =>
        {
            string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), user = $"{Random.Shared.Next(1000, 10000)}-{Random.Shared.Next(1000, 10000)}";
            lock (gate) logins[code] = new Login(user, Str(b, "machine_name"));
            return new { device_code = code, user_code = user, verify_url = $"{c.Request.Scheme}://{c.Request.Host}/device?code={user}", expires_in = 600, interval = 2 };
        });
        app.MapGet("/device", (string? code) =>
        {
            lock (gate)
            {
                if (logins.Values.FirstOrDefault(x => x.User == code && x.Expires > DateTime.UtcNow) is not { } l)
                    return Results.Text("Код не найден или истёк — начните вход в программе заново.", "text/plain; charset=utf-8", statusCode: 404);
                l.Approved = true;
                return Results.Text($"Вход подтверждён: {email}, компьютер «{l.Machine}», код {code}. Вернитесь в программу — это окно можно закрыть.", "text/plain; charset=utf-8");
            }
        });
        app.MapPost("/api/device/poll", (JsonElement b) =>
        {
            lock (gate)
            {
                var code = Str(b, "device_code");
                if (!logins.TryGetValue(code, out var l) || l.Expires < DateTime.UtcNow) return Results.Json(new { status = "expired" });
                if (!l.Approved) return Results.Json(new { status = "pending" });
                logins.Remove(code);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                tokens.Add(token);
                return Results.Json(new { status = "ok", token, email });
            }
        });
        app.MapPost("/api/logout", (HttpContext c) => { lock (gate) tokens.Remove(Bearer(c)!); return Results.Ok(); });
        app.MapGet("/api/me", (HttpContext c) =>
        {
            lock (gate)
                return new
                {
                    email, spent_today = Rub(Spent()), day_limit = LimitText, day_limit_kop = limit, scheduled_days = 7, models = Models,
                    latest = new { version = "1.0.0", url = $"{c.Request.Scheme}://{c.Request.Host}/" }
                };
        });
        app.MapPost("/api/machine", (JsonElement b) => { lock (gate) machines.Add(b); return Results.Ok(); });
        app.MapPost("/api/actions", (JsonElement b) => { lock (gate) actions.Add(b); return Results.Ok(); });

        // ---- отчёты: заключение пишется в фоне из присланных сведений ----
        app.MapPost("/api/reports", (JsonElement b) =>
        {
            var facts = b.TryGetProperty("facts", out var f) ? f : default;
            Rep r;
            lock (gate)
            {
                if (Over()) return DayLimit();
                r = new Rep(Next(), "pending", Bool(b, "scheduled") ? "scheduled" : "manual", -1, 0, "", "", DateTime.UtcNow, null);
                reports.Insert(0, r);
            }
            _ = Task.Run(async () =>
            {
                await Task.Delay(300);
                var a = Analyze(facts);
                long cost = 20 + facts.GetRawText().Length / 1000;
                lock (gate)
                {
                    Charge(cost);
                    reports[reports.FindIndex(x => x.Id == r.Id)] = r with
                    {
                        Status = "done", Health = a.Health, Critical = a.Problems.Count(p => p.Severity == "critical"), Summary = a.Summary, Cost = Rub(cost), Analysis = a
                    };
                }
            });
            return Results.Json(new { id = r.Id });
        });
        app.MapGet("/api/reports", () => { lock (gate) return reports.Select(r => r with { Analysis = null }).ToList(); });
        app.MapGet("/api/reports/{id:long}", (long id) =>
        {
            lock (gate) return reports.Find(x => x.Id == id) is { } r ? Results.Json(r) : Error(404, "not_found", "Такого отчёта нет.");
        });

        // ---- каталоги и загрузки ----
        app.MapPost("/api/drivers/search", (JsonElement b) =>
        {
            var hw = Items(b, "hardware_ids").Select(x => x.GetString() ?? "").ToList();
            string os = Str(b, "os");
            var items = Items(catalog, "drivers")
                .Where(d => Items(d, "hardware_ids").Any(h => hw.Any(x => x.StartsWith(h.GetString()!, StringComparison.OrdinalIgnoreCase))))
                .Select(d => new { id = Str(d, "id"), title = Str(d, "title"), version = Str(d, "version"), date = Str(d, "date"),
                                   size = new FileInfo(package).Length, products = Str(d, "products") })
                .OrderByDescending(d => os != "" && d.products.Contains(os)).ToList();
            return new { items, os_ok = os != "" && items.Any(d => d.products.Contains(os)) };
        });
        app.MapGet("/api/drivers/{id}/download", (string id) => Find("drivers", id) is null
            ? Error(404, "not_found", "Такого драйвера в каталоге нет.") : Results.File(package, "application/octet-stream", id + ".cab"));
        app.MapGet("/api/apps/search", (string? q) => Items(catalog, "apps")
            .Where(a => q is { Length: > 0 } && (Str(a, "id").Contains(q, StringComparison.OrdinalIgnoreCase) || Str(a, "name").Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new { id = Str(a, "id"), name = Str(a, "name"), version = Str(a, "version") }));
        app.MapPost("/api/apps/updates", (JsonElement b) =>
            from p in Items(b, "installed")
            from a in Items(catalog, "apps")
            where Str(p, "name").Contains(Str(a, "name"), StringComparison.OrdinalIgnoreCase) && V(Str(p, "version")) < V(Str(a, "version"))
            select new { id = Str(a, "id"), name = Str(p, "name"), installed = Str(p, "version"), latest = Str(a, "version") });
        app.MapGet("/api/apps/{id}/installer", (string id) => Find("apps", id) is not { } a ? Error(404, "not_found", "Такой программы в каталоге нет.")
            : Results.Json(new
            {
                id, name = Str(a, "name"), version = Str(a, "version"), file_name = FileName(a), silent = Str(a, "silent"),
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package))), url = $"/api/apps/{Uri.EscapeDataString(id)}/download"
            }));
        app.MapGet("/api/apps/{id}/download", (string id) => Find("apps", id) is not { } a
            ? Error(404, "not_found", "Такой программы в каталоге нет.") : Results.File(package, "application/octet-stream", FileName(a)));
        app.MapGet("/api/speedtest", async (HttpContext c, int? seconds) =>
        {
            var buf = RandomNumberGenerator.GetBytes(64 * 1024);
            var until = DateTime.UtcNow.AddSeconds(Math.Clamp(seconds ?? 5, 1, 30));
            c.Response.ContentType = "application/octet-stream";
            while (DateTime.UtcNow < until) await c.Response.Body.WriteAsync(buf, c.RequestAborted);
        });

        // ---- чат: ответ идёт в фоне, запросы лишь читают его события ----
        app.MapGet("/api/chats", () => { lock (gate) return chats.OrderByDescending(x => x.Updated).Select(x => x.Info).ToList(); });
        app.MapPost("/api/chats", (JsonElement b) =>
        {
            var ch = new Chat { Id = Next(), Model = Str(b, "model"), ReportId = Get(b, "report_id")?.GetInt64() };
            lock (gate) chats.Add(ch);
            return ch.Info;
        });
        app.MapGet("/api/chats/{id:long}", (long id) =>
        {
            lock (gate) return FindChat(id) is { } ch ? Results.Json(new { chat = ch.Info, messages = ch.Messages.ToList() }) : Error(404, "not_found", "Такого разговора нет.");
        });
        app.MapPost("/api/chats/{id:long}/messages", async (HttpContext c, long id, JsonElement b) =>
        {
            var (ch, error) = Start(id, b, Bearer(c)!);
            if (error != null) await error.ExecuteAsync(c);
            else await Stream(c, ch!);
        });
        app.MapGet("/api/chats/{id:long}/follow", async (HttpContext c, long id) =>
        {
            Chat? ch;
            lock (gate) ch = FindChat(id);
            if (ch == null) await Error(404, "not_found", "Такого разговора нет.").ExecuteAsync(c);
            else if (ch.Running) await Stream(c, ch);
        });
        app.MapPost("/api/chats/{id:long}/stop", (long id) =>
        {
            CancellationTokenSource? stop;
            lock (gate) stop = FindChat(id)?.Stop;
            stop?.Cancel();
            return Results.Ok();
        });
    }

    // ---- заключение по сведениям ----

    private static Analysis Analyze(JsonElement facts)
    {
        var problems = new List<Problem>();
        var acts = new List<Act>();
        if (facts.ValueKind == JsonValueKind.Object)
            foreach (var part in facts.EnumerateObject())
                if (part.Value.ValueKind == JsonValueKind.Object && Str(part.Value, "error") is { Length: > 0 } err)
                    problems.Add(new("warning", $"Раздел «{part.Name}» не собран", err, "Повторите проверку; если не поможет — запустите программу от имени администратора."));
        foreach (var d in Items(facts, "devices"))
        {
            if (Int(d, "error") is not (not 0 and var code)) continue;
            string name = Str(d, "name") is { Length: > 0 } n ? n : "Неизвестное устройство", inst = Str(d, "instance_id");
            problems.Add(new("critical", $"{name}: {(Str(d, "error_text") is { Length: > 0 } t ? t : "ошибка " + code)}",
                $"Код ошибки устройства {code} ({inst}).", "Установите подходящий драйвер."));
            acts.Add(new("FindDriver", "Найти драйвер: " + name, $"Устройство «{name}» не работает (код {code}) — нужен драйвер.", new { instance_id = inst }));
        }
        foreach (var v in Items(facts.ValueKind == JsonValueKind.Object && facts.TryGetProperty("disks", out var disks) ? disks : default, "volumes"))
        {
            double size = Num(v, "size_gb"), free = Num(v, "free_gb");
            if (size <= 0 || free / size >= 0.1) continue;
            string drive = Str(v, "drive");
            problems.Add(new(free / size < 0.05 ? "critical" : "warning", $"Диск {drive} почти заполнен", $"Свободно {free / size:P0} места.",
                "Удалите временные файлы и ненужные программы."));
            acts.Add(new("Cleanup", $"Очистить диск {drive}", $"На диске {drive} осталось {free / size:P0} места.", new { targets = new[] { "temp", "wu_cache" } }));
        }
        int critical = problems.Count(p => p.Severity == "critical");
        string summary = problems.Count == 0 ? "Серьёзных проблем не найдено: компьютер в порядке."
            : $"Найдено проблем: {problems.Count}, из них важных: {critical}. Главное: {problems.OrderBy(p => p.Severity != "critical").First().Title}.";
        return new(Math.Clamp(100 - 25 * critical - 10 * (problems.Count - critical), 0, 100), summary, problems, acts);
    }

    // ---- ответ чата ----

    private (Chat?, IResult?) Start(long id, JsonElement b, string token)
    {
        lock (gate)
        {
            if (FindChat(id) is not { } ch) return (null, Error(404, "not_found", "Такого разговора нет."));
            if (ch.Running) return (null, Error(409, "busy", "Разговор ещё отвечает — дождитесь ответа или остановите его."));
            if (Over()) return (null, DayLimit());
            bool cont = Bool(b, "continue");
            string text = cont ? "" : Str(b, "text"), model = Str(b, "model") is { Length: > 0 } m ? m : ch.Model;
            var calls = cont ? ch.Rest : ToolCalls(text);
            string about = ch.Messages.Count == 0 && reports.Find(x => x.Id == ch.ReportId) is { } rep ? $"(отчёт {rep.Id}: {rep.Summary}) " : "";
            if (!cont)
            {
                ch.Messages.Add(new(Next(), "user", text, null, model, 0));
                if (ch.Title == "") ch.Title = Trim(text.Split('\n')[0].Trim(), 60);
            }
            ch.Rest = [];
            ch.Running = true;
            ch.Events = [];
            ch.Stop = new();
            ch.Updated = DateTime.UtcNow;
            var ct = ch.Stop.Token;
            _ = Task.Run(() => Answer(ch, about + text, calls, model, token, ct));
            return (ch, null);
        }
    }

    private async Task Answer(Chat ch, string text, List<(string Name, JsonElement Args)> calls, string model, string token, CancellationToken ct)
    {
        var said = new StringBuilder();
        var results = new List<string>();
        var tools = new List<Msg>(); // сообщения инструментов сохраняются вместе с ответом, когда он кончится
        string? status = null, message = null;
        bool failed = false;
        try
        {
            for (int n = 0; calls.Count > 0; n++)
            {
                if (n == ToolLimit)
                {
                    status = "tool_limit";
                    message = $"ИИ сделал {ToolLimit} вызова инструментов за один ответ и остановился. Осталось вызовов: {calls.Count}. Продолжить?";
                    lock (gate) ch.Rest = calls;
                    break;
                }
                var (name, args) = calls[0];
                calls.RemoveAt(0);
                string callId = "call_" + Next(), arg = Trim(args.GetRawText(), 300);
                bool changes = ChangeTools.Contains(name);
                Emit(ch, new { type = "tool_start", call_id = callId, name, arg, changes });
                var r = await hub.Call(token, callId, name, args, changes, ct);
                bool ok = r is { } x && Bool(x, "ok");
                string summary = r is { } y ? Str(y, "summary") : "нет связи",
                       body = r is { } z ? Str(z, "body") : "Программа на компьютере не на связи — инструмент не выполнен.",
                       content = r is { } w ? Str(w, "content") : body;
                Emit(ch, new { type = "tool_result", call_id = callId, name, ok, summary, body });
                tools.Add(new(Next(), "tool", content, new { name, arg, ok, summary, body }, model, 0));
                results.Add($"- `{name}` — {(ok ? "✓" : "✕")} {summary}");
            }
            foreach (var part in Chunks(Compose(text, results, status, calls.Count), 4))
            {
                ct.ThrowIfCancellationRequested();
                Emit(ch, new { type = "delta", text = part });
                said.Append(part);
                await Task.Delay(30, ct);
            }
        }
        catch (OperationCanceledException) { message = "Ответ остановлен."; }
        catch (Exception e) { failed = true; message = "Ответ не получен: " + e.Message; }

        long cost = 5 + (text.Length + said.Length) / 100;
        object done;
        lock (gate)
        {
            Charge(cost);
            ch.CostKop += cost;
            ch.Updated = DateTime.UtcNow;
            ch.Messages.AddRange(tools);
            ch.Messages.Add(new(Next(), "assistant", said.ToString(), failed ? new { error = message } : status == null ? null : new { status }, model, cost));
            done = new
            {
                type = failed ? "error" : "done", cost = Rub(cost), spent_today = Rub(spent), day_limit = LimitText,
                left_kop = limit > 0 ? Math.Max(0, limit - spent) : -1, status, message
            };
        }
        Emit(ch, new { type = "cost", cost = Rub(cost) });
        Emit(ch, done, end: true);
    }

    /// <summary>Текст ответа из реплики и итогов инструментов (ИИ здесь нет).</summary>
    private static string Compose(string text, List<string> results, string? status, int left)
    {
        var sb = new StringBuilder();
        string plain = string.Join(' ', text.Split('\n').Where(l => !ToolLine.IsMatch(l))).Trim();
        if (plain != "")
            sb.Append($"Вы написали: «{Trim(plain, 200)}» — {plain.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length} слов.\n\n");
        if (results.Count > 0) sb.Append("**Вызовы инструментов:**\n\n").AppendJoin('\n', results).Append("\n\n");
        sb.Append(status == "tool_limit" ? $"Остановился на пределе вызовов; осталось ещё {left}."
            : results.Count > 0 ? "Готово."
            : "Это сервер-заглушка, ИИ здесь нет. Чтобы вызвать инструмент программы, начните строку с его имени и JSON аргументов, например `ReadFile {\"path\":\"C:\\\\Windows\\\\win.ini\"}`.");
        return sb.ToString();
    }

    private static List<(string, JsonElement)> ToolCalls(string text)
    {
        var list = new List<(string, JsonElement)>();
        foreach (var line in text.Split('\n'))
        {
            if (ToolLine.Match(line) is not { Success: true } m) continue;
            try { if (JsonDocument.Parse(m.Groups[2].Value).RootElement is { ValueKind: JsonValueKind.Object } args) list.Add((m.Groups[1].Value, args)); }
            catch (JsonException) { }
        }
        return list;
    }

    private static IEnumerable<string> Chunks(string s, int n)
    {
        for (int i = 0, size = Math.Max(1, s.Length / n); i < s.Length;)
        {
            int j = i + size >= s.Length ? s.Length : s.IndexOf(' ', i + size) is var k and >= 0 ? k + 1 : s.Length;
            yield return s[i..j];
            i = j;
        }
    }

    private void Emit(Chat ch, object e, bool end = false)
    {
        lock (gate)
        {
            ch.Events.Add(JsonSerializer.Serialize(e, J));
            if (end) ch.Running = false;
            var old = ch.Changed;
            ch.Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            old.SetResult();
        }
    }

    /// <summary>Отдаёт события ответа строками NDJSON: сказанное, затем новое по мере появления, до конца ответа.</summary>
    private async Task Stream(HttpContext c, Chat ch)
    {
        c.Response.ContentType = "application/x-ndjson; charset=utf-8";
        for (int i = 0; ;)
        {
            string[] batch;
            Task changed;
            bool running;
            lock (gate) { batch = ch.Events.Skip(i).ToArray(); running = ch.Running; changed = ch.Changed.Task; }
            foreach (var line in batch) await c.Response.WriteAsync(line + "\n", c.RequestAborted);
            await c.Response.Body.FlushAsync(c.RequestAborted);
            i += batch.Length;
            if (!running) return;
            if (batch.Length == 0) await changed.WaitAsync(c.RequestAborted);
        }
    }

    // ---- мелочи ----

    private long Next() => Interlocked.Increment(ref ids);
    private Chat? FindChat(long id) => chats.Find(x => x.Id == id);
    private JsonElement? Find(string list, string id) => Items(catalog, list).Cast<JsonElement?>().FirstOrDefault(x => Str(x!.Value, "id") == id);
    private static string FileName(JsonElement app) => $"{Str(app, "id")}-{Str(app, "version")}-setup.exe";
    private static string? Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
    private bool Valid(string? token) { lock (gate) return token != null && tokens.Contains(token); }
    private long Spent() { if (DateTime.UtcNow.Date != day) (day, spent) = (DateTime.UtcNow.Date, 0); return spent; }
    private void Charge(long kop) => spent = Spent() + kop;
    private bool Over() => limit > 0 && Spent() >= limit;
    private string LimitText => limit > 0 ? Rub(limit) : "без лимита";
    private IResult DayLimit() => Error(402, "day_limit", $"Дневной лимит ИИ исчерпан: потрачено {Rub(spent)} из {Rub(limit)}. Лимит обновится завтра.");
    private static IResult Error(int status, string code, string message) => Results.Json(new { error = code, message }, statusCode: status);
    private static string Rub(long kop) => $"{kop / 100},{kop % 100:00} ₽";
    private static string Trim(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    private static JsonElement? Get(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
    private static string Str(JsonElement e, string k) => Get(e, k) is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText()) : "";
    private static bool Bool(JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.True };
    private static int Int(JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : 0;
    private static IEnumerable<JsonElement> Items(JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : [];

    private static double Num(JsonElement e, string k) => Get(e, k) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : 0;

    private static Version V(string s) =>
        Regex.Match(s, @"\d+(\.\d+){0,3}").Value is var m && Version.TryParse(m.Contains('.') ? m : m + ".0", out var v) ? v : new(0, 0);
}
