using System.Text.Json;
using WinTools.Core;

namespace WinTools.Core.Tests;

/// <summary>PowerShell: проверка «только чтение» и инструмент PowerShell для ИИ через ToolRunner и Ps (здесь — pwsh).</summary>
public class PowerShellTests
{
    [Theory]
    [InlineData("Get-Process | Sort-Object CPU -Descending | Select-Object -First 5 Name, CPU")]
    [InlineData("Get-Service | Where-Object { $_.Status -eq 'Running' } | Format-Table -AutoSize")]
    [InlineData("ipconfig /all")]
    [InlineData("route print")]
    [InlineData("$d = Get-CimInstance Win32_LogicalDisk; $d | ForEach-Object { \"{0}: {1:N1} ГБ\" -f $_.DeviceID, ($_.FreeSpace / 1GB) }")]
    [InlineData("Get-WinEvent -FilterHashtable @{LogName='System'; Level=2} -MaxEvents 20 2>$null")]
    [InlineData("\"Свободно: $([math]::Round((Get-PSDrive C).Free / 1GB, 1)) ГБ\"")]
    [InlineData("if (Test-Path $env:TEMP) { Get-ChildItem $env:TEMP -Recurse | Measure-Object Length -Sum }\n# комментарий\nGet-Date <# и ещё #>")]
    [InlineData("Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion' | Select-Object ProductName, @{n='Build'; e={ $_.CurrentBuild }}")]
    [InlineData("$q = @'\nSELECT * FROM Win32_Process WHERE Name = 'x'\n'@\nGet-CimInstance -Query $q | ConvertTo-Json -Depth 3")]
    [InlineData("foreach ($p in Get-Process) { $p.Name.ToUpper() }; systeminfo; whoami")]
    public void Reading(string command) => Assert.True(ReadOnlyCheck.IsReadOnly(command), command);

    [Theory]
    [InlineData("Remove-Item C:\\Temp\\x.txt")]
    [InlineData("Get-Process notepad | Stop-Process")]
    [InlineData("Get-Process; Set-Service wuauserv -StartupType Disabled")]
    [InlineData("Get-Process > C:\\temp\\p.txt")]
    [InlineData("Get-Date 2>&1 >> log.txt")]
    [InlineData("iex (Get-Content x.ps1 -Raw)")]
    [InlineData("& 'C:\\x.ps1'")]
    [InlineData(". .\\profile.ps1")]
    [InlineData("Invoke-Command -ScriptBlock { Get-Process }")]
    [InlineData("Get-Process | ForEach-Object { $_.Kill() }")]
    [InlineData("Get-Process | % Kill")]
    [InlineData("Get-Process |\n  foreach Kill")]
    [InlineData("[scriptblock]::Create('Get-Date').Invoke()")]
    [InlineData("(Get-WmiObject Win32_OperatingSystem).Win32Shutdown(1)")]
    [InlineData("$x = \"$(Remove-Item C:\\x)\"")]
    [InlineData("Get-ChildItem | Where-Object { Remove-Item $_ }")]
    [InlineData("foreach ($f in Remove-Item x) { }")]
    [InlineData("${C:\\temp\\a.txt} = 'x'")]
    [InlineData("Format-Volume -DriveLetter D")]
    [InlineData("ipconfig /release")]
    [InlineData("Get-Date; 'не закрыта")]
    [InlineData("Test-ComputerSecureChannel -Rep")]
    [InlineData("Test-ComputerSecureChannel -Repair:$true")]
    [InlineData("Test-ComputerSecureChannel –Repair")]
    public void Changing(string command) => Assert.False(ReadOnlyCheck.IsReadOnly(command), command);

    private static ToolCall Call(object args) => new() { Name = "PowerShell", Args = JsonSerializer.SerializeToElement(args) };

    [Fact]
    public async Task ReadingCommandRunsWithoutAsking()
    {
        bool asked = false;
        using var api = new ApiClient("http://127.0.0.1:1");
        var runner = new ToolRunner(api, _ => { asked = true; return Task.FromResult(true); });
        var r = await runner.Handle(Call(new { command = "Get-Date -Year 2001 -Format yyyy; 'привет'" }), CancellationToken.None);
        Assert.False(asked);
        Assert.True(r.Ok, r.Content);
        Assert.Contains("2001", r.Content);
        Assert.Contains("привет", r.Content);
    }

    [Fact]
    public async Task ChangingCommandRefusedDoesNotRun()
    {
        string file = Path.Combine(Path.GetTempPath(), "wintools-" + Guid.NewGuid().ToString("N") + ".txt");
        ConfirmRequest? asked = null;
        using var api = new ApiClient("http://127.0.0.1:1");
        var runner = new ToolRunner(api, q => { asked = q; return Task.FromResult(false); });
        var r = await runner.Handle(Call(new { command = "New-Item -ItemType File -Path " + Ps.Q(file) }), CancellationToken.None);
        Assert.NotNull(asked);
        Assert.Contains(file, asked!.Details);
        Assert.False(r.Ok);
        Assert.False(r.Executed);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ProblemDevicesLeaveOutUnpluggedOnes()
    {
        // Win32_PnPEntity здесь нет: устройства с кодами 0 (работает), 28 (нет драйвера), 45 (не подключено)
        string run = "function Get-CimInstance($c) { if ($c -eq 'Win32_PnPEntity') { foreach ($e in 0, 28, 45) { [pscustomobject]@{ Name = \"d$e\"; DeviceID = \"ID$e\"; ConfigManagerErrorCode = $e } } } }; & "
                     + Ps.Q(Path.Combine(AppContext.BaseDirectory, "Modules", "Devices.ps1"));
        async Task<string> Errors(string args) => string.Join(",", JsonDocument.Parse((await Ps.Run(run + args, 60)).Output).RootElement
            .EnumerateArray().Select(d => $"{d.GetProperty("error")}:{d.GetProperty("error_text")}"));
        Assert.Equal("28:драйвер не установлен", await Errors(" -ProblemsOnly"));
        Assert.Equal("0:,28:драйвер не установлен,45:не подключено", await Errors(""));
    }

    [Fact]
    public async Task LongCommandTimesOut()
    {
        using var api = new ApiClient("http://127.0.0.1:1");
        var runner = new ToolRunner(api, _ => Task.FromResult(false));
        var t = System.Diagnostics.Stopwatch.StartNew();
        var r = await runner.Handle(Call(new { command = "Start-Sleep -Seconds 60", timeout = 5 }), CancellationToken.None);
        Assert.False(r.Ok);
        Assert.Equal("долго", r.Summary);
        Assert.InRange(t.Elapsed.TotalSeconds, 4, 30);
    }
}
