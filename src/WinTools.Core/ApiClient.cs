using System;
using System.Net;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

namespace WinTools.Core;

public class ApiException : Exception
{
    public HttpStatusCode Status { get; }
    public string? Code { get; }
    public ApiException(HttpStatusCode status, string? code, string message) : base(message)
    {
        Status = status; Code = code;
    }
    public bool Unauthorized => Status == HttpStatusCode.Unauthorized;
    public bool DayLimit => Code == "day_limit";
}

/// <summary>Клиент сервера продукта: вход устройства, отчёты, каталоги, чат с ИИ.
/// Ошибка сервера приходит как ApiException с кодом и текстом из тела ответа.</summary>
public class ApiClient : IDisposable
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private readonly string server;
    public string? Token { get; set; }

    public ApiClient(string server) : this(server, null) { }
    public ApiClient(string server, string? token) { this.server = server.TrimEnd('/'); Token = token; }

    // ---- вход и аккаунт ----

    public Task<DeviceStart> StartDevice(string machineName, CancellationToken ct) => Post<DeviceStart>("/api/device/start", new { machine_name = machineName }, ct);
    public Task<DevicePoll> PollDevice(string deviceCode, CancellationToken ct) => Post<DevicePoll>("/api/device/poll", new { device_code = deviceCode }, ct);
    public Task<Me> Me() => Get<Me>("/api/me");
    public Task SendMachine(object info) => Post("/api/machine", info);
    public Task Logout() => Post("/api/logout", new { });
    public Task LogAction(string tool, string arg, string result) => Post("/api/actions", new { tool, arg, result });

    // ---- отчёты ----

    public async Task<long> CreateReport(object facts, bool scheduled) =>
        (await Post<JsonElement>("/api/reports", new { facts, scheduled })).GetProperty("id").GetInt64();
    public Task<Report> Report(long id) => Get<Report>($"/api/reports/{id}");
    public Task<List<ReportBrief>> Reports() => Get<List<ReportBrief>>("/api/reports");

    /// <summary>Ждёт заключения ИИ: спрашивает отчёт раз в 2 секунды, пока он готовится.</summary>
    public async Task<Report> WaitReport(long id, CancellationToken ct = default)
    {
        while (true)
        {
            var r = await Report(id);
            if (r.Status != "pending") return r;
            await Task.Delay(2000, ct);
        }
    }

    // ---- каталоги и загрузки ----

    public Task<DriverSearch> SearchDrivers(List<string> hardwareIds, string os, int build) =>
        Post<DriverSearch>("/api/drivers/search", new { hardware_ids = hardwareIds, os, build });
    public Task<List<AppInfo>> SearchApps(string query) => Get<List<AppInfo>>("/api/apps/search?q=" + Uri.EscapeDataString(query));
    public Task<List<AppUpdate>> AppUpdates(JsonElement installed) => Post<List<AppUpdate>>("/api/apps/updates", new { installed });
    public Task<AppInstaller> AppInstaller(string id, CancellationToken ct) => Get<AppInstaller>($"/api/apps/{Uri.EscapeDataString(id)}/installer", ct);
    public Task DriverPackage(string updateId, string file, CancellationToken ct) => Download($"/api/drivers/{Uri.EscapeDataString(updateId)}/download", file, ct);

    /// <summary>Скачивает файл (путь на сервере или полный адрес) в file.</summary>
    public async Task Download(string url, string file, CancellationToken ct)
    {
        using var r = await Send(HttpMethod.Get, url, null, ct, true);
        await using var src = await r.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(file);
        await src.CopyToAsync(dst, ct);
    }

    /// <summary>Скорость загрузки с сервера в Мбит/с: сервер шлёт данные seconds секунд, время меряет клиент.</summary>
    public async Task<double> SpeedTest(int seconds, CancellationToken ct)
    {
        using var r = await Send(HttpMethod.Get, $"/api/speedtest?seconds={seconds}", null, ct, true);
        await using var s = await r.Content.ReadAsStreamAsync(ct);
        var buf = new byte[81920];
        long total = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int n; (n = await s.ReadAsync(buf, ct)) > 0;) total += n;
        return total * 8 / 1e6 / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
    }

    // ---- чат ----

    public Task<List<ChatInfo>> Chats() => Get<List<ChatInfo>>("/api/chats");
    public Task<ChatInfo> CreateChat(string model, long? reportId = null) => Post<ChatInfo>("/api/chats", new { model, report_id = reportId });
    public Task<ChatWithMessages> Chat(long id) => Get<ChatWithMessages>($"/api/chats/{id}");
    public Task StopChat(long chatId) => Post($"/api/chats/{chatId}/stop", new { });

    /// <summary>Отправляет реплику; события ответа отдаются по мере прихода строк.</summary>
    public IAsyncEnumerable<ChatEvent> SendMessage(long chatId, string text, string model, bool cont) =>
        Events(HttpMethod.Post, $"/api/chats/{chatId}/messages", new { text, model, @continue = cont });

    /// <summary>Идущий ответ разговора: что уже сказано, затем остальное.</summary>
    public IAsyncEnumerable<ChatEvent> Follow(long chatId) => Events(HttpMethod.Get, $"/api/chats/{chatId}/follow", null);

    private async IAsyncEnumerable<ChatEvent> Events(HttpMethod method, string path, object? body, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var r = await Send(method, path, body, ct, true);
        using var reader = new StreamReader(await r.Content.ReadAsStreamAsync(ct));
        while (await reader.ReadLineAsync(ct) is { } line)
            if (line.Trim() != "") yield return JsonSerializer.Deserialize<ChatEvent>(line)!;
    }

    // ---- запросы ----

    private async Task<T> Get<T>(string path, CancellationToken ct = default)
    {
        using var r = await Send(HttpMethod.Get, path, null, ct);
        return (await r.Content.ReadFromJsonAsync<T>(ct))!;
    }

    private async Task<T> Post<T>(string path, object body, CancellationToken ct = default)
    {
        using var r = await Send(HttpMethod.Post, path, body, ct);
        return (await r.Content.ReadFromJsonAsync<T>(ct))!;
    }

    private async Task Post(string path, object body) => (await Send(HttpMethod.Post, path, body, default)).Dispose();

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body, CancellationToken ct, bool stream = false)
    {
        var url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : server + path;
        using var req = new HttpRequestMessage(method, url);
        if (Token != null && url.StartsWith(server + "/")) req.Headers.Authorization = new("Bearer", Token);
        if (body != null) req.Content = JsonContent.Create(body, body.GetType());
        var r = await http.SendAsync(req, stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct);
        if (r.IsSuccessStatusCode) return r;
        using (r)
        {
            string text = await r.Content.ReadAsStringAsync(ct), message = $"сервер ответил {(int)r.StatusCode}";
            string? code = null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("error", out var e)) code = e.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m) && m.GetString() is { Length: > 0 } s) message = s;
            }
            catch (JsonException) { }
            throw new ApiException(r.StatusCode, code, message);
        }
    }

    public void Dispose() => http.Dispose();
}
