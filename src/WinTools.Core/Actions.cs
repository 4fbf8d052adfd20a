using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WinTools.Core;

/// <summary>Прежний драйвер устройства для отката (Dir пуст, если драйвер встроен в Windows).</summary>
public record DriverBackup(string Inf, string Dir, string Title, DateTime Saved);

/// <summary>Изменения в системе (после подтверждения). Каждое пишет журнал изменений и возвращает короткий текст;
/// отказ проверки или неудача — исключение, ToolRunner покажет его как ошибку.</summary>
public static class Actions
{
    /// <summary>Код и вывод программы (OEM-кодировка или UTF-16, как у sfc); тайм-аут (код -1) и отмена убивают дерево процессов.</summary>
    public static async Task<(int Code, string Output)> Exec(string exe, string args, int timeoutSec, CancellationToken ct = default)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.StandardInput.Close(); // вопрос «Y/N» не повиснет
        Task<byte[]> o = Read(p.StandardOutput.BaseStream), e = Read(p.StandardError.BaseStream);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
        bool late = false;
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } ct.ThrowIfCancellationRequested(); late = true; }
        await Task.WhenAny(Task.WhenAll(o, e), Task.Delay(5000, CancellationToken.None)); // вывод мог унаследовать потомок
        string text = (Decode(o) + "\n" + Decode(e)).Trim();
        return late ? (-1, text + $"\nне завершилось за {timeoutSec} с") : (p.ExitCode, text);
    }

    private static async Task<byte[]> Read(Stream s) { var m = new MemoryStream(); await s.CopyToAsync(m); return m.ToArray(); }

    private static string Decode(Task<byte[]> t)
    {
        byte[] b = t.IsCompletedSuccessfully ? t.Result : [];
        string s = b.Length > 1 && b[1] == 0 ? Encoding.Unicode.GetString(b) : Oem.GetString(b);
        return string.Join("\n", s.Split('\n').Select(l => l.TrimEnd('\r').Split('\r')[^1].TrimEnd()) /* от прогресса — последнее */.Where(l => l != ""));
    }

    private static readonly Encoding Oem = OperatingSystem.IsWindows() ? OemEncoding() : Encoding.UTF8;
    private static Encoding OemEncoding() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(GetOEMCP()); }
    [DllImport("kernel32.dll")] private static extern int GetOEMCP();

    private static InvalidOperationException Fail(string message) => new(message);
    private static string Tail(string s, int n) => s.Length > n ? "…" + s[^n..] : s;
    private static bool Reboot(int code) => code is 3010 or 1641;
    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Папка данных закрыта от не-администраторов: проверенный файл не подменить до запуска.</summary>
    private static string Work()
    {
        TokenStore.SecureDir(Paths.AppData);
        return Directory.CreateDirectory(Path.Combine(Paths.AppData, "tmp", Guid.NewGuid().ToString("N"))).FullName;
    }

    private static void Drop(string dir) { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>Итог установки или удаления в журнал; неудача — исключение.</summary>
    private static string Done(string tool, string what, int code, string output, string good, string bad)
    {
        bool ok = code == 0 || Reboot(code);
        string res = ok ? good + (Reboot(code) ? ", нужна перезагрузка" : "") : $"{bad} (код {code})";
        Log.Action(tool, what, res);
        return ok ? $"«{what}» {res}." : throw Fail($"«{what}» {res}. {Tail(output, 1000)}");
    }

    // ---- драйверы ----

    public static async Task<string> InstallDriver(ApiClient api, string instanceId, string updateId, string title, Action<string>? status, CancellationToken ct)
    {
        string dir = Work(), pkg = Path.Combine(dir, "package.cab"), files = Directory.CreateDirectory(Path.Combine(dir, "files")).FullName;
        try
        {
            status?.Invoke("Скачиваю драйвер…");
            await api.DriverPackage(updateId, pkg, ct);
            var sig = Signature.Check(pkg);
            if (!sig.Valid) throw Fail("пакет драйвера не прошёл проверку подписи: " + sig.Error);
            status?.Invoke("Распаковываю…");
            var (x, xo) = await Exec("expand.exe", $"-F:* \"{pkg}\" \"{files}\"", 600, ct);
            if (!Directory.EnumerateFiles(files, "*.inf", SearchOption.AllDirectories).Any()) throw Fail($"в пакете нет .inf (expand: {x}) {Tail(xo, 300)}");
            status?.Invoke("Сохраняю текущий драйвер…");
            string saved = await Backup(instanceId, ct);
            status?.Invoke("Устанавливаю…");
            var (code, o) = await Exec("pnputil.exe", $"/add-driver \"{files}\\*.inf\" /subdirs /install", 900, ct);
            return Done("InstallDriver", title, code == 259 ? 0 : code, o,
                code == 259 ? "добавлен, но Windows оставила текущий драйвер как более подходящий" : "установлен", "не установлен") + " " + saved;
        }
        finally { Drop(dir); }
    }

    public static DriverBackup? LastBackup(string instanceId) => Backups().GetValueOrDefault(instanceId);

    /// <summary>Вернуть сохранённый пакет в хранилище и убрать поставленный поверх — Windows выберет прежний.</summary>
    public static async Task<string> RollbackDriver(string instanceId, CancellationToken ct)
    {
        var b = LastBackup(instanceId) ?? throw Fail("для этого устройства нет сохранённого драйвера");
        var (cur, _) = await CurrentDriver(instanceId, ct);
        if (b.Dir != "" && (await Exec("pnputil.exe", $"/add-driver \"{b.Dir}\\*.inf\" /subdirs", 600, ct)).Code is not (0 or 3010) and var c)
            throw Fail($"сохранённый драйвер не добавлен (код {c})");
        bool reboot = cur.StartsWith("oem", StringComparison.OrdinalIgnoreCase) && !Same(cur, b.Inf)
            && Reboot((await Exec("pnputil.exe", $"/delete-driver {cur} /uninstall /force", 600, ct)).Code);
        await Exec("pnputil.exe", "/scan-devices", 300, ct);
        var (now, title) = await CurrentDriver(instanceId, ct);
        string res = Same(now, b.Inf) ? "возвращён драйвер " + b.Title : "прежний драйвер не встал, сейчас: " + (title == "" ? "без драйвера" : title);
        Log.Action("RollbackDriver", instanceId, res);
        if (!Same(now, b.Inf)) throw Fail("Откат: " + res);
        SetBackup(instanceId, null);
        return "Откат: " + res + (reboot ? ". Нужна перезагрузка." : ".");
    }

    /// <summary>Текущий драйвер: .inf в хранилище (oemN.inf) и «устройство версия».</summary>
    private static async Task<(string Inf, string Title)> CurrentDriver(string instanceId, CancellationToken ct)
    {
        var r = await Ps.Run($"$d = Get-CimInstance Win32_PnPSignedDriver | Where-Object DeviceID -eq {Ps.Q(instanceId)} | Select-Object -First 1; " +
                             "if ($d) { $d.InfName; \"$($d.DeviceName) $($d.DriverVersion)\" }", 120, ct);
        var l = r.Output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return l.Length >= 2 ? (l[0], l[1]) : ("", "");
    }

    private static async Task<string> Backup(string instanceId, CancellationToken ct)
    {
        var (inf, title) = await CurrentDriver(instanceId, ct);
        if (inf == "") return "Прежнего драйвера не было.";
        string dir = "";
        if (inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)) // встроенный в Windows и так останется
        {
            dir = Directory.CreateDirectory(Path.Combine(Paths.AppData, "driver-backup", DateTime.Now.ToString("yyyyMMdd-HHmmss"))).FullName;
            var (code, o) = await Exec("pnputil.exe", $"/export-driver {inf} \"{dir}\"", 300, ct);
            if (code != 0) throw Fail($"текущий драйвер не сохранился (код {code}), установка отменена: {Tail(o, 500)}");
        }
        SetBackup(instanceId, new DriverBackup(inf, dir, title, DateTime.Now));
        return $"Прежний драйвер ({title}) сохранён для отката.";
    }

    private static string BackupsFile => Path.Combine(Paths.AppData, "driver-backups.json");

    private static Dictionary<string, DriverBackup> Backups()
    {
        try { return new(JsonSerializer.Deserialize<Dictionary<string, DriverBackup>>(File.ReadAllText(BackupsFile))!, StringComparer.OrdinalIgnoreCase); }
        catch { return new(StringComparer.OrdinalIgnoreCase); } // файла ещё нет
    }

    private static void SetBackup(string instanceId, DriverBackup? b)
    {
        var all = Backups();
        if (b == null) all.Remove(instanceId); else all[instanceId] = b;
        File.WriteAllText(BackupsFile, JsonSerializer.Serialize(all));
    }

    // ---- программы ----

    public static async Task<string> InstallApp(ApiClient api, string id, Action<string>? status, CancellationToken ct)
    {
        var info = await api.AppInstaller(id, ct);
        string dir = Work(), file = Path.Combine(dir, Path.GetFileName(info.FileName) is { Length: > 0 } f ? f : "setup.exe");
        try
        {
            status?.Invoke($"Скачиваю {info.Name} {info.Version}…");
            await api.Download(info.Url, file, ct);
            await using (var fs = File.OpenRead(file))
                if (!Same(Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)), info.Sha256)) throw Fail("контрольная сумма установщика не совпала — он не запущен");
            var sig = Signature.Check(file);
            if (!sig.Valid) throw Fail("подпись установщика не прошла проверку: " + sig.Error);
            status?.Invoke($"Устанавливаю {info.Name}…");
            bool msi = file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
            var (code, o) = await Exec(msi ? "msiexec.exe" : file, msi ? $"/i \"{file}\" {info.Silent}" : info.Silent, 1800, ct);
            return Done("InstallApp", $"{info.Name} {info.Version}", code, o, $"установлена (подпись: {sig.Signer})", "не установлена");
        }
        finally { Drop(dir); }
    }

    /// <summary>Штатный деинсталлятор из записей Uninstall: тихий, если он есть; MSI — msiexec /x /qn.</summary>
    public static async Task<string> UninstallApp(string name, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var found = new List<(string Name, string Key, string? Quiet, string? Cmd)>();
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                using var k = hive.OpenSubKey(path);
                foreach (var sub in k?.GetSubKeyNames() ?? [])
                {
                    using var s = k!.OpenSubKey(sub);
                    if (s?.GetValue("DisplayName") is string dn && dn.Contains(name, StringComparison.OrdinalIgnoreCase))
                        found.Add((dn, $@"{hive.Name}\{path}\{sub}", s.GetValue("QuietUninstallString") as string, s.GetValue("UninstallString") as string));
                }
            }
        var hits = found.Where(x => Same(x.Name, name)).ToList() is { Count: > 0 } exact ? exact : found; // точное имя, иначе единственное похожее
        var names = hits.Select(x => x.Name).Distinct().ToList();
        if (names.Count != 1) throw Fail(names.Count == 0 ? $"программа «{name}» не найдена" : "подходят несколько программ: " + string.Join("; ", names.Take(8)));
        var e = hits[0];
        string guid = Regex.Match(e.Key + e.Cmd, @"\{[0-9A-Fa-f-]{36}\}").Value;
        var (exe, args) = e.Quiet is { Length: > 0 } q ? Split(q)
            : guid != "" && e.Cmd?.Contains("msiexec", StringComparison.OrdinalIgnoreCase) == true ? ("msiexec.exe", $"/x {guid} /qn /norestart")
            : Split(e.Cmd ?? throw Fail($"у «{e.Name}» нет деинсталлятора"));
        var (code, o) = await Exec(exe, args, 1800, ct);
        return Done("UninstallApp", e.Name, code, o,
            Registry.GetValue(e.Key, "DisplayName", null) == null ? "удалена" : "— деинсталлятор завершился, но программа ещё числится", "не удалена");
    }

    /// <summary>Командная строка → программа и аргументы (путь бывает без кавычек).</summary>
    private static (string, string) Split(string cmd)
    {
        cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
        int q = cmd.StartsWith('"') ? cmd.IndexOf('"', 1) : -1, i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return q > 0 ? (cmd[1..q], cmd[(q + 1)..].Trim()) : i < 0 ? (cmd, "") : (cmd[..(i + 4)], cmd[(i + 4)..].Trim());
    }

    // ---- ремонт ----

    /// <summary>Название, команда (*.exe с аргументами — вывод в OEM разбирает Exec — или PowerShell), нужна ли затем перезагрузка.</summary>
    public static readonly Dictionary<string, (string name, string command, bool reboot)> Repairs = new()
    {
        ["sfc"] = ("Проверка системных файлов (sfc)", "sfc.exe /scannow", false),
        ["dism"] = ("Восстановление компонентов (DISM)", "DISM.exe /Online /Cleanup-Image /RestoreHealth", false),
        ["wu_reset"] = ("Сброс Центра обновления", "Stop-Service wuauserv,bits -Force; try { Rename-Item \"$env:SystemRoot\\SoftwareDistribution\" " +
            "(\"SoftwareDistribution.old\" + (Get-Date -f yyyyMMddHHmmss)) -ErrorAction Stop } finally { Start-Service bits,wuauserv }", false),
        ["net_reset"] = ("Сброс сети", "cmd.exe /c netsh winsock reset & netsh int ip reset & ipconfig /flushdns", true),
        ["dns_flush"] = ("Очистка кэша DNS", "ipconfig.exe /flushdns", false),
        ["spooler"] = ("Очистка очереди печати", "Stop-Service Spooler -Force; Remove-Item \"$env:SystemRoot\\System32\\spool\\PRINTERS\\*\" -Force -ea 0; Start-Service Spooler", false),
        ["icons"] = ("Пересоздание кэша значков", "ie4uinit.exe -show", false),
        ["time_sync"] = ("Синхронизация времени", "cmd.exe /c net start w32time & w32tm /resync /force", false),
        ["defender_update"] = ("Обновление баз Defender", "Update-MpSignature", false),
        ["defender_scan"] = ("Быстрая проверка Defender", "Start-MpScan -ScanType QuickScan; Get-MpThreat | Format-List ThreatName, IsActive", false),
        ["chkdsk"] = ("Проверка диска (chkdsk)", "chkdsk.exe %SystemDrive% /scan", false),
    };

    public static async Task<string> RunRepair(string scenario, string drive, CancellationToken ct)
    {
        if (!Repairs.TryGetValue(scenario, out var r)) throw Fail("нет такого сценария: " + scenario);
        string cmd = r.command;
        if (scenario == "chkdsk" && drive.Trim() != "")
            cmd = cmd.Replace("%SystemDrive%", Regex.Match(drive.Trim(), @"^([A-Za-z]):?\\?$") is { Success: true } m
                ? m.Groups[1].Value.ToUpperInvariant() + ":" : throw Fail("диск указывается буквой, например D:"));
        int timeout = scenario is "sfc" or "dism" or "chkdsk" or "defender_scan" ? 3600 : 600, sp = (cmd + " ").IndexOf(' ');
        var (code, output) = cmd[..sp].EndsWith(".exe") ? await Exec(cmd[..sp], Environment.ExpandEnvironmentVariables(cmd[(sp + 1)..]), timeout, ct)
            : await Ps.Run(cmd, timeout, ct) is var p ? (p.TimedOut ? -1 : p.ExitCode, p.Text.Trim()) : default;
        string res = code switch { 0 => "выполнено", -1 => "не завершилось вовремя", _ => $"код завершения {code}" };
        Log.Action("RunRepair", r.name, res);
        return $"{r.name}: {res}." + (r.reboot && code == 0 ? " Нужна перезагрузка." : "") + (output != "" ? "\n" + Tail(output, 3000) : "");
    }

    // ---- очистка ----

    /// <summary>Название и пути (с переменными среды; * — маска файлов без подпапок).</summary>
    public static readonly Dictionary<string, (string name, string[] paths)> CleanTargets = new()
    {
        ["temp"] = ("Временные файлы", [@"%TEMP%", @"%SystemRoot%\Temp"]),
        ["wu_cache"] = ("Загрузки Центра обновления", [@"%SystemRoot%\SoftwareDistribution\Download"]),
        ["thumbnails"] = ("Эскизы", [@"%LOCALAPPDATA%\Microsoft\Windows\Explorer\thumbcache_*.db"]),
        ["dumps"] = ("Дампы памяти", [@"%SystemRoot%\Minidump", @"%SystemRoot%\MEMORY.DMP", @"%LOCALAPPDATA%\CrashDumps"]),
        ["error_reports"] = ("Отчёты об ошибках", [@"%ProgramData%\Microsoft\Windows\WER\ReportArchive", @"%ProgramData%\Microsoft\Windows\WER\ReportQueue", @"%LOCALAPPDATA%\Microsoft\Windows\WER"]),
        ["shader_cache"] = ("Кэш шейдеров DirectX", [@"%LOCALAPPDATA%\D3DSCache"]),
        ["browser_cache"] = ("Кэш Edge и Chrome", [@"%LOCALAPPDATA%\Microsoft\Edge\User Data\Default\Cache", @"%LOCALAPPDATA%\Google\Chrome\User Data\Default\Cache"]),
    };

    public static Task<string> Cleanup(List<string> targets, bool analyze, CancellationToken ct) => Task.Run(() =>
    {
        var old = DateTime.UtcNow.AddHours(-2);
        var keys = targets.Where(CleanTargets.ContainsKey).Distinct().ToList();
        long total = 0;
        var lines = keys.Select(t =>
        {
            long size = 0; int n = 0, busy = 0;
            foreach (var f in Files(CleanTargets[t].paths))
            {
                ct.ThrowIfCancellationRequested();
                if (f.LastWriteTimeUtc > old) continue;
                try { long len = f.Length; if (!analyze) f.Delete(); size += len; n++; }
                catch { busy++; } // занят или не удаляется — пропускаем
            }
            total += size;
            return $"{CleanTargets[t].name}: {Size(size)}, файлов {n}" + (busy > 0 ? $", пропущено занятых {busy}" : "");
        }).ToList();
        string head = (analyze ? "Можно освободить " : "Освобождено ") + Size(total);
        if (!analyze) Log.Action("Cleanup", string.Join(", ", keys.Select(x => CleanTargets[x].name)), head);
        return head + "\n" + string.Join("\n", lines);
    }, ct);

    private static IEnumerable<FileInfo> Files(string[] paths)
    {
        // по ссылкам (junction, symlink) не ходим: удаляется только лежащее в самой папке
        var opt = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var p in paths.Select(x => Path.TrimEndingDirectorySeparator(Environment.ExpandEnvironmentVariables(x))).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (p.Contains('%')) continue; // переменной нет
            if (File.Exists(p)) { yield return new FileInfo(p); continue; }
            bool mask = Path.GetFileName(p).Contains('*');
            var dir = new DirectoryInfo(mask ? Path.GetDirectoryName(p)! : p);
            opt.RecurseSubdirectories = !mask;
            if (dir.Exists) foreach (var f in dir.EnumerateFiles(mask ? Path.GetFileName(p) : "*", opt)) yield return f;
        }
    }

    private static readonly NumberFormatInfo Ru = new() { NumberDecimalSeparator = "," };

    private static string Size(long b) => b >= 1 << 30 ? (b / 1073741824.0).ToString("0.# ГБ", Ru) : b >= 1 << 20 ? (b / 1048576.0).ToString("0.# МБ", Ru) : (b / 1024.0).ToString("0.# КБ", Ru);

    // ---- автозагрузка и службы ----

    /// <summary>Как Диспетчер задач: запись остаётся, в StartupApproved — 02… (вкл.) или 03… + время (выкл.).</summary>
    public static Task<string> StartupToggle(string name, bool enable, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        (RegistryKey Hive, string Sub, string Value)? hit = null;
        foreach (var (hive, key, sub) in new[] { (Registry.CurrentUser, run, "Run"), (Registry.LocalMachine, run, "Run"),
                     (Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32") })
        {
            using var k = hive.OpenSubKey(key);
            if (k?.GetValueNames().FirstOrDefault(v => Same(v, name)) is { } v) { hit = (hive, sub, v); break; }
        }
        foreach (var (hive, folder) in new[] { (Registry.CurrentUser, Environment.SpecialFolder.Startup), (Registry.LocalMachine, Environment.SpecialFolder.CommonStartup) })
        {
            string dir = Environment.GetFolderPath(folder);
            if (hit == null && Directory.Exists(dir) && Directory.EnumerateFiles(dir).FirstOrDefault(f =>
                    Same(Path.GetFileName(f), name) || Same(Path.GetFileNameWithoutExtension(f), name)) is { } file)
                hit = (hive, "StartupFolder", Path.GetFileName(file));
        }
        if (hit is not { } h) throw Fail($"в автозагрузке нет «{name}»");
        var data = new byte[12];
        data[0] = enable ? (byte)2 : (byte)3;
        if (!enable) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        using (var k = h.Hive.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + h.Sub))
            k.SetValue(h.Value, data, RegistryValueKind.Binary);
        Log.Action("StartupToggle", name, enable ? "включено" : "выключено");
        return Task.FromResult($"«{name}» {(enable ? "снова" : "больше не")} запускается при входе в Windows.");
    }

    public static async Task<string> ServiceSet(string name, string action, string startType, CancellationToken ct)
    {
        string? type = startType switch { "auto" => "Automatic", "manual" => "Manual", "disabled" => "Disabled", _ => null },
            verb = action switch { "start" => "Start-Service", "stop" => "Stop-Service -Force", "restart" => "Restart-Service -Force", _ => null };
        if (type == null && verb == null || type == null && startType != "" || verb == null && action != "")
            throw Fail("действие: start, stop, restart; тип запуска: auto, manual, disabled");
        var r = await Ps.Run($"$ErrorActionPreference = 'Stop'; $s = Get-Service -Name {Ps.Q(name)}; " +
            (type != null ? $"Set-Service -Name $s.Name -StartupType {type}; " : "") + (verb != null ? $"{verb} -Name $s.Name; " : "") +
            "$s = Get-Service -Name $s.Name; \"$($s.DisplayName): $($s.Status), запуск $($s.StartType)\"", 120, ct);
        string res = r.Ok ? r.Output.Trim() : "ошибка: " + Tail(r.Text.Trim(), 800);
        Log.Action("ServiceSet", $"{name} {action} {startType}".Trim(), res);
        return r.Ok ? "Служба " + res : throw Fail($"Служба {name}: {res}");
    }

    // ---- точка восстановления ----

    /// <summary>Windows даёт одну точку в сутки: на время вызова SystemRestorePointCreationFrequency = 0. Не бросает.</summary>
    public static async Task<string> RestorePoint(string description, CancellationToken ct = default)
    {
        try
        {
            var r = await Ps.Run("$k = 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore'; " +
                "$n = 'SystemRestorePointCreationFrequency'; if ((Get-ItemProperty $k -ea 0).RPSessionInterval -eq 0) { 'off'; return }; " +
                "$old = (Get-ItemProperty $k).$n; Set-ItemProperty $k $n 0 -Type DWord; try { Checkpoint-Computer -Description " +
                Ps.Q(description.Length > 200 ? description[..200] : description) + " -RestorePointType MODIFY_SETTINGS -ErrorAction Stop; 'ok' } catch { $_.Exception.Message } " +
                "finally { if ($null -eq $old) { Remove-ItemProperty $k $n -ea 0 } else { Set-ItemProperty $k $n $old } }", 300, ct);
            string last = r.Output.Trim().Split('\n')[^1].Trim();
            if (last == "ok") { Log.Action("RestorePoint", description, "создана"); return "Точка восстановления создана"; }
            return "Точка восстановления не создана: " + (last == "off" ? "защита системы выключена" : last != "" ? last : Tail(r.Error.Trim(), 300));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return "Точка восстановления не создана: " + e.Message; }
    }
}
