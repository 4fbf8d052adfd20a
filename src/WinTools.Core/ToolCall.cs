using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinTools.Core;

/// <summary>Вызов инструмента: от ИИ через канал инструментов или с кнопки страницы.</summary>
public class ToolCall
{
    [JsonPropertyName("call_id")] public string CallId { get; init; } = "";
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("args")] public JsonElement Args { get; init; }
    [JsonPropertyName("changes")] public bool Changes { get; init; }

    private JsonElement? Get(string key) =>
        Args.ValueKind == JsonValueKind.Object && Args.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    public string Str(string key, string def = "") =>
        Get(key) is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : v.ToString()) : def;

    public bool Bool(string key) => Get(key) is { ValueKind: JsonValueKind.True };

    public int Int(string key, int def) => Get(key) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : def;

    public List<string> List(string key) => Get(key) switch
    {
        { ValueKind: JsonValueKind.Array } a => a.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()).ToList(),
        { ValueKind: JsonValueKind.String } s => [s.GetString() ?? ""],
        _ => []
    };
}

/// <summary>Итог инструмента. Content уходит ИИ, Summary и Body — на экран.</summary>
public class ToolResult
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("content")] public string Content { get; init; } = "";
    [JsonPropertyName("summary")] public string Summary { get; init; } = "";
    [JsonPropertyName("body")] public string Body { get; init; } = "";
    [JsonPropertyName("lang")] public string Lang { get; init; } = "";
    [JsonPropertyName("json")] public string? Json { get; init; }
    [JsonPropertyName("executed")] public bool Executed { get; init; }

    public static ToolResult Fail(string message, string summary = "ошибка") =>
        new() { Ok = false, Content = message, Summary = summary, Body = message };

    public static ToolResult Declined() =>
        new() { Ok = false, Content = "Пользователь отказался от этого действия: ничего не выполнено.", Summary = "отклонено" };
}

/// <summary>Что спрашивается у пользователя перед изменением в системе.</summary>
public record ConfirmRequest(string Tool, string Title, string What, string Details, string Risk, bool RestorePoint);
