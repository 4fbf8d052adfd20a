// Заменяет конец канала инструментов на сервере продукта: держит WebSocket программы (по одному на токен),
// отправляет ей вызовы инструментов и ждёт их итоги.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace WinTools.StandIn;

public class ToolHub
{
    private sealed class Channel(WebSocket ws)
    {
        public readonly WebSocket Ws = ws;
        public readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement?>> Pending = new();
        private readonly SemaphoreSlim sending = new(1, 1);

        public async Task<bool> Send(object msg)
        {
            await sending.WaitAsync();
            try { await Ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, default); return true; }
            catch { return false; }
            finally { sending.Release(); }
        }
    }

    private readonly ConcurrentDictionary<string, Channel> channels = new();

    public bool Connected(string token) => channels.TryGetValue(token, out var c) && c.Ws.State == WebSocketState.Open;

    /// <summary>Обслуживает WebSocket программы до его закрытия; новое подключение с тем же токеном заменяет старое.</summary>
    public async Task Accept(HttpContext ctx, string token)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var ch = new Channel(ws);
        if (channels.TryGetValue(token, out var old)) old.Ws.Abort();
        channels[token] = ch;
        try
        {
            var buf = new byte[64 * 1024];
            using var msg = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, ctx.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); break; }
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                using var doc = JsonDocument.Parse(msg.ToArray());
                msg.SetLength(0);
                var root = doc.RootElement;
                if (root.GetProperty("type").GetString() == "result" && ch.Pending.TryRemove(root.GetProperty("call_id").GetString() ?? "", out var p))
                    p.TrySetResult(root.GetProperty("result").Clone());
            }
        }
        catch (Exception) { } // обрыв связи
        finally
        {
            channels.TryRemove(new KeyValuePair<string, Channel>(token, ch));
            foreach (var p in ch.Pending.Values) p.TrySetResult(null);
        }
    }

    /// <summary>Вызов инструмента у программы: итог (JSON ToolResult) или null, если программы нет на связи
    /// или связь прервалась. При отмене ct программе уходит cancel, а итог (уже «отменено») всё равно ждётся.</summary>
    public async Task<JsonElement?> Call(string token, string callId, string name, JsonElement args, bool changes, CancellationToken ct)
    {
        if (!channels.TryGetValue(token, out var ch)) return null;
        var done = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        ch.Pending[callId] = done;
        if (!await ch.Send(new { type = "call", call_id = callId, name, args, changes }))
        {
            ch.Pending.TryRemove(callId, out _);
            return null;
        }
        using var reg = ct.Register(() => _ = ch.Send(new { type = "cancel", call_id = callId }));
        return await done.Task;
    }
}
