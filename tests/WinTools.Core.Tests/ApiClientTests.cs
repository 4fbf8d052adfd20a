using System.Text.Json;

namespace WinTools.Core.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task SignsInThroughVerifyUrl()
    {
        await using var s = await StandInServer.Start("--Email", "ivan@example.com");
        using var api = new ApiClient(s.Url);
        var st = await api.StartDevice("pc", default);
        Assert.Equal("pending", (await api.PollDevice(st.DeviceCode, default)).Status);
        await new HttpClient().GetStringAsync(st.VerifyUrl);
        var p = await api.PollDevice(st.DeviceCode, default);
        Assert.Equal(("ok", "ivan@example.com"), (p.Status, p.Email));
        api.Token = p.Token;
        Assert.Equal("ivan@example.com", (await api.Me()).Email);
        Assert.Equal("expired", (await api.PollDevice("нет-такого", default)).Status);
    }

    [Fact]
    public async Task ReportFindsDeviceErrorAndLowersHealth()
    {
        await using var s = await StandInServer.Start();
        var broken = JsonSerializer.Deserialize<JsonElement>("""
            {"devices":[{"name":"Сетевой адаптер","instance_id":"PCI\\VEN_8086&DEV_15B8\\3&1","error":28,"error_text":"драйвер не установлен"}],
             "disks":{"volumes":[{"drive":"C:","size_gb":100,"free_gb":60}]}}
            """);
        var healthy = new { devices = Array.Empty<object>() };
        var ids = await Task.WhenAll(s.Api.CreateReport(broken, false), s.Api.CreateReport(healthy, true));
        var (bad, good) = (await s.Api.WaitReport(ids[0]), await s.Api.WaitReport(ids[1]));

        Assert.Equal(("done", 1, "manual"), (bad.Status, bad.Critical, bad.Kind));
        Assert.True(bad.Health < good.Health);
        var problem = Assert.Single(bad.Analysis.Problems);
        Assert.Equal("critical", problem.Severity);
        Assert.Contains("Сетевой адаптер", problem.Title);
        var act = Assert.Single(bad.Analysis.Actions);
        Assert.Equal(("FindDriver", @"PCI\VEN_8086&DEV_15B8\3&1"), (act.Tool, act.Args.GetProperty("instance_id").GetString()));
        Assert.Equal(ids.OrderDescending(), (await s.Api.Reports()).Select(r => r.Id)); // новые сверху; два запроса идут одновременно
    }

    [Fact]
    public async Task ChatStreamsAnswerAndStoresIt()
    {
        await using var s = await StandInServer.Start();
        var chat = await s.Api.CreateChat("m");
        var events = await s.Api.SendMessage(chat.Id, "Почему тормозит компьютер?", "m", false).ToListAsync();

        Assert.True(events.Count(e => e.Type == "delta") >= 2);
        Assert.Equal("done", events[^1].Type);
        Assert.Equal("Почему тормозит компьютер?", Assert.Single(await s.Api.Chats(), c => c.Id == chat.Id).Title);
        var stored = await s.Api.Chat(chat.Id);
        Assert.Equal(["user", "assistant"], stored.Messages.Select(m => m.Role));
        Assert.Equal(string.Concat(events.Where(e => e.Type == "delta").Select(e => e.Text)), stored.Messages[1].Content);

        // без канала инструментов каждый вызов отвечает «нет связи»; после трёх ответ упирается в предел, «продолжить» доделывает остальное
        var tools = await s.Api.SendMessage(chat.Id, string.Join("\n", Enumerable.Range(1, 4).Select(i => $"ReadFile {{\"path\":\"/tmp/{i}\"}}")), "m", false).ToListAsync();
        Assert.Equal(3, tools.Count(e => e.Type == "tool_result" && !e.Ok));
        Assert.Equal("tool_limit", tools[^1].Status);
        var rest = await s.Api.SendMessage(chat.Id, "", "m", true).ToListAsync();
        Assert.Equal("/tmp/4", JsonDocument.Parse(Assert.Single(rest, e => e.Type == "tool_start").Arg!).RootElement.GetProperty("path").GetString());
        Assert.Null(rest[^1].Status);
    }

    [Fact]
    public async Task DayLimitAndLogoutRefuse()
    {
        await using var s = await StandInServer.Start("--DayLimitKop", "1");
        await s.Api.WaitReport(await s.Api.CreateReport(new { }, false));
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => s.Api.CreateReport(new { }, false))).DayLimit);
        var chat = await s.Api.CreateChat("m");
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => s.Api.SendMessage(chat.Id, "привет", "m", false).ToListAsync().AsTask())).DayLimit);

        await s.Api.Logout();
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => s.Api.Me())).Unauthorized);
    }
}
