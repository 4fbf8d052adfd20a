using System.Text.Json;

namespace WinTools.Core.Tests;

/// <summary>Действия так, как их вызывает ИИ через ToolRunner; здесь — только то, что не меняет систему.</summary>
public class ActionsTests
{
    private bool asked, allow;
    private readonly List<string> statuses = [];

    private Task<ToolResult> Call(string name, object args)
    {
        using var api = new ApiClient("http://127.0.0.1:1");
        var runner = new ToolRunner(api, _ => { asked = true; return Task.FromResult(allow); }, statuses.Add);
        return runner.Handle(new ToolCall { Name = name, Args = JsonSerializer.SerializeToElement(args) }, default);
    }

    [Fact]
    public async Task UnknownCleanupTargetOrRepairFailsAndRepairWithoutArgumentsRuns()
    {
        var clean = await Call("Cleanup", new { targets = new[] { "нет" }, analyze = true });
        Assert.False(clean.Ok);
        Assert.Contains("temp", clean.Content);
        Assert.Contains("wu_cache", clean.Content);

        var repair = await Call("RunRepair", new { scenario = "нет" });
        Assert.False(repair.Ok);
        Assert.Contains("нет", repair.Content);
        Assert.False(asked);

        allow = true; // команда без аргументов идёт в PowerShell; здесь такого командлета нет — код завершения, не исключение
        var update = await Call("RunRepair", new { scenario = "defender_update" });
        Assert.True(update.Ok, update.Content);
        Assert.StartsWith("Обновление баз Defender: код завершения", update.Content);
    }

    [Fact]
    public async Task CleanupAnalyzeSumsOldFilesAndDeletesNothing()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, was = Environment.GetEnvironmentVariable("TEMP") ?? "";
        string old = Path.Combine(dir, "old.tmp"), fresh = Path.Combine(dir, "fresh.tmp");
        File.WriteAllBytes(old, new byte[5000]);
        File.WriteAllBytes(fresh, new byte[7000]);
        File.SetLastWriteTime(old, DateTime.Now.AddHours(-3));
        Environment.SetEnvironmentVariable("TEMP", dir); // цель temp — %TEMP%
        try
        {
            var r = await Call("Cleanup", new { targets = new[] { "temp" }, analyze = true });
            Assert.True(r.Ok);
            Assert.Equal("Можно освободить 4,9 КБ", r.Summary);
            Assert.Contains("файлов 1", r.Content);
            Assert.True(File.Exists(old) && File.Exists(fresh));
            Assert.False(asked);
            Assert.Equal(["Оцениваю объём…", ""], statuses);
        }
        finally { Environment.SetEnvironmentVariable("TEMP", was == "" ? null : was); Directory.Delete(dir, true); }
    }
}
