using System.Net.WebSockets;
using System.Text.Json;

namespace WinTools.Core;

/// <summary>Канал инструментов: WebSocket к серверу (/api/tools), по которому ИИ вызывает инструменты программы.
/// Каждый вызов выполняется отдельно и отменяется, когда сервер его отменил или связь закрылась; после обрыва — переподключение.</summary>
public class ToolChannel : IDisposable
{
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(5);
    private readonly Uri url;
    private readonly Func<string?> token;
    private readonly Func<ToolCall, CancellationToken, Task<ToolResult>> handler;
    private readonly CancellationTokenSource stop = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly Dictionary<string, CancellationTokenSource> calls = new();

    public event Action<bool>? StateChanged;
    public bool Connected { get; private set; }

    public ToolChannel(string server, Func<string?> token, Func<ToolCall, CancellationToken, Task<ToolResult>> handler)
    {
        url = new Uri("ws" + server.TrimEnd('/')[4..] + "/api/tools"); // http→ws, https→wss
        this.token = token;
        this.handler = handler;
    }

    public void Start() => _ = Task.Run(Loop);

    private async Task Loop()
    {
        while (!stop.IsCancellationRequested)
        {
            if (token() is { Length: > 0 } t)
            {
                try { await Session(t); }
                catch (Exception e) when (!stop.IsCancellationRequested) { Log.Error("канал инструментов", e); }
                catch { }
            }
            try { await Task.Delay(Pause, stop.Token); } catch { return; }
        }
    }

    private async Task Session(string t)
    {
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + t);
        await ws.ConnectAsync(url, stop.Token);
        using var live = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        Log.Info("канал инструментов: на связи");
        Set(true);
        try
        {
            var buf = new byte[64 * 1024];
            using var msg = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, stop.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                Dispatch(ws, msg.ToArray(), live.Token);
                msg.SetLength(0);
            }
        }
        finally
        {
            live.Cancel();
            Set(false);
            Log.Info("канал инструментов: связь прервана");
        }
    }

    private void Dispatch(WebSocket ws, byte[] data, CancellationToken live)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            string id = root.GetProperty("call_id").GetString() ?? "";
            switch (root.GetProperty("type").GetString())
            {
                case "call":
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(live);
                    lock (calls) calls[id] = cts;
                    var call = root.Deserialize<ToolCall>()!;
                    _ = Task.Run(() => Run(ws, call, cts));
                    break;
                case "cancel":
                    lock (calls) if (calls.TryGetValue(id, out var c)) c.Cancel();
                    break;
            }
        }
        catch (Exception e) { Log.Error("канал инструментов: сообщение", e); }
    }

    private async Task Run(WebSocket ws, ToolCall c, CancellationTokenSource cts)
    {
        ToolResult r;
        try { r = await handler(c, cts.Token); }
        catch (OperationCanceledException) { r = ToolResult.Fail("выполнение отменено", "отменено"); }
        catch (Exception e) { Log.Error("инструмент " + c.Name, e); r = ToolResult.Fail(e.Message); }
        finally { lock (calls) { calls.Remove(c.CallId); cts.Dispose(); } }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { type = "result", call_id = c.CallId, result = r });
        await sending.WaitAsync();
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, stop.Token); }
        catch (Exception e) { Log.Error("канал инструментов: отправка итога " + c.Name, e); }
        finally { sending.Release(); }
    }

    private void Set(bool on)
    {
        Connected = on;
        if (!stop.IsCancellationRequested) StateChanged?.Invoke(on);
    }

    public void Dispose() => stop.Cancel();
}
