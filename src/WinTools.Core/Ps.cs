using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace WinTools.Core;

/// <summary>Итог запуска PowerShell: стандартный вывод, ошибки, код выхода; TimedOut — убит по времени.</summary>
public record PsResult(string Output, string Error, int ExitCode, bool TimedOut)
{
    public bool Ok => ExitCode == 0 && !TimedOut;
    /// <summary>Вывод и ошибки вместе — так их видит ИИ.</summary>
    public string Text => string.Join("\n", new[] { Output.TrimEnd(), Error.Trim() }.Where(x => x != ""));
}

/// <summary>Запуск PowerShell: модулей из папки Modules рядом с программой и произвольных команд.
/// Исполняемый файл — powershell.exe; переменная WINTOOLS_POWERSHELL называет другой (например, pwsh).</summary>
public static class Ps
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    // вывод в UTF-8 при любой кодовой странице консоли; без полосок хода в потоке ошибок
    private const string Prelude = "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false; $OutputEncoding = [Console]::OutputEncoding; $ProgressPreference = 'SilentlyContinue'\n";

    private static string Exe => Environment.GetEnvironmentVariable("WINTOOLS_POWERSHELL") is { Length: > 0 } s ? s : "powershell.exe";

    /// <summary>Модуль с аргументами в синтаксисе PowerShell (значения — через <see cref="Q"/>).</summary>
    public static Task<PsResult> RunScript(string module, string args, int timeoutSec = 300, CancellationToken ct = default)
    {
        string file = Path.Combine(AppContext.BaseDirectory, "Modules", module + ".ps1");
        return File.Exists(file) ? Run($"& {Q(file)} {args}", timeoutSec, ct)
            : Task.FromResult(new PsResult("", "нет модуля " + file, -1, false));
    }

    /// <summary>Команда PowerShell. По истечении времени или при отмене процесс убивается вместе с дочерними.</summary>
    public static async Task<PsResult> Run(string command, int timeoutSec, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(Exe)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8,
        };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", Prelude + command })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
        try
        {
            await p.WaitForExitAsync(limit.Token);
            return new PsResult(await output, await error, p.ExitCode, false);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            ct.ThrowIfCancellationRequested();
            await Task.WhenAny(Task.WhenAll(output, error), Task.Delay(3000));
            return new PsResult(output.IsCompletedSuccessfully ? output.Result : "", error.IsCompletedSuccessfully ? error.Result : "", -1, true);
        }
    }

    /// <summary>Значение как строка PowerShell в одинарных кавычках (кавычки, и типографские тоже, удваиваются).</summary>
    public static string Q(string value) => "'" + Regex.Replace(value, "['‘’‚‛]", "$0$0") + "'";
}
