using Microsoft.AspNetCore.Builder;

namespace WinTools.Core.Tests;

/// <summary>Сервер-заглушка на свободном порту и вошедший через неё ApiClient (вход устройства: старт, страница подтверждения, опрос).</summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication app;
    public string Url { get; }
    public ApiClient Api { get; }
    public string Token => Api.Token!;

    private StandInServer(WebApplication app, string url, ApiClient api) { this.app = app; Url = url; Api = api; }

    /// <summary>args — настройки заглушки, например "--DayLimitKop", "1".</summary>
    public static async Task<StandInServer> Start(params string[] args)
    {
        var app = WinTools.StandIn.StandIn.Create(["--Port", "0", .. args]);
        await app.StartAsync();
        string url = app.Urls.First();
        var api = new ApiClient(url) { Token = await SignIn(url) };
        return new StandInServer(app, url, api);
    }

    public static async Task<string> SignIn(string url)
    {
        using var api = new ApiClient(url);
        using var http = new HttpClient();
        var st = await api.StartDevice("test-pc", default);
        await http.GetStringAsync(st.VerifyUrl);
        for (int i = 0; ; i++)
        {
            var p = await api.PollDevice(st.DeviceCode, default);
            if (p.Status == "ok") return p.Token!;
            if (i == 50) throw new TimeoutException("вход не завершился: " + p.Status);
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Api.Dispose();
        await app.DisposeAsync();
    }
}
