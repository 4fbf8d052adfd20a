using System.Text.Json;

namespace WinTools.Core.Tests;

public class ToolChannelTests
{
    [Fact]
    public async Task ToolCallReachesRunnerAndResultComesBack()
    {
        string file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "строка журнала\nвторая строка");
        ConfirmRequest? asked = null;
        var events = await Ask(q => { asked = q; return Task.FromResult(true); }, "ReadFile " + JsonSerializer.Serialize(new { path = file }));

        Assert.Equal("ReadFile", Assert.Single(events, e => e.Type == "tool_start").Name);
        var r = Assert.Single(events, e => e.Type == "tool_result");
        Assert.True(r.Ok);
        Assert.Contains("вторая строка", r.Body);
        Assert.Equal(file, asked?.What); // содержимое файла уходит на сервер только с согласия
        File.Delete(file);
    }

    [Fact]
    public async Task RefusedChangeComesBackDeclined()
    {
        int asked = 0;
        var events = await Ask(_ => { asked++; return Task.FromResult(false); }, "RestorePoint {}");

        var r = Assert.Single(events, e => e.Type == "tool_result");
        Assert.False(r.Ok);
        Assert.Equal(ToolResult.Declined().Summary, r.Summary);
        Assert.Equal(1, asked);
    }

    /// <summary>Заглушка, вход, канал с ToolRunner; сообщение в новый чат — события его ответа.</summary>
    private static async Task<List<ChatEvent>> Ask(Func<ConfirmRequest, Task<bool>> confirm, string text)
    {
        await using var s = await StandInServer.Start();
        var runner = new ToolRunner(s.Api, confirm, null);
        using var channel = new ToolChannel(s.Url, () => s.Token, runner.Handle);
        channel.Start();
        for (int i = 0; i < 100 && !channel.Connected; i++) await Task.Delay(50);
        Assert.True(channel.Connected);
        var chat = await s.Api.CreateChat("m");
        return await s.Api.SendMessage(chat.Id, text, "m", false).ToListAsync();
    }
}
