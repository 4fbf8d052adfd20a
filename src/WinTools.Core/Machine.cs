using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WinTools.Core;

/// <summary>
/// Идентификация компьютера и «карта железа».
/// uid — случайный GUID, один раз сгенерированный при первом запуске и сохранённый в
/// HKLM\SOFTWARE\WinTools\MachineUid (если реестр недоступен — в файле machine.id).
/// Не меняется даже при переименовании ПК. Привязка к железу сознательно отсутствует.
/// </summary>
public static class Machine
{
    private const string Key = @"SOFTWARE\WinTools";
    private static string? uid;
    public static string Uid => uid ??= LoadUid();

    private static string LoadUid()
    {
        try
        {
            // сначала только чтение: без прав администратора открыть ключ на запись нельзя
            using (var r = Registry.LocalMachine.OpenSubKey(Key))
                if (r?.GetValue("MachineUid") is string saved && Guid.TryParse(saved, out _)) return saved;
            using var k = Registry.LocalMachine.CreateSubKey(Key);
            var v = k.GetValue("MachineUid") as string;
            if (v != null && Guid.TryParse(v, out _)) return v;
            var g = Guid.NewGuid().ToString();
            k.SetValue("MachineUid", g);
            return g;
        }
        catch (Exception ex)
        {
            Log.Error("uid компьютера в реестре", ex);
            var file = Path.Combine(Paths.AppData, "machine.id");
            try
            {
                if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var saved)) return saved.ToString();
                Directory.CreateDirectory(Paths.AppData);
                var g = Guid.NewGuid().ToString();
                File.WriteAllText(file, g);
                return g;
            }
            catch { return Guid.Empty.ToString(); }
        }
    }

    private static string Reg(string path, string name)
    {
        try { return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + path, name, null)?.ToString()?.Trim() ?? ""; }
        catch { return ""; }
    }

    /// <summary>Номер сборки Windows как число (22631 — 23H2, 26100 — 24H2, ниже 22000 — Windows 10).</summary>
    public static int Build => int.TryParse(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild"), out var b) ? b : 0;

    public static string OsName
    {
        get
        {
            var product = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            // ProductName у Win11 всё ещё «Windows 10 ...»
            if (Build >= 22000) product = product.Replace("Windows 10", "Windows 11");
            var ver = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
            if (ver == "") ver = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");
            return $"{product} {ver} ({Build}.{Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR")})".Replace("  ", " ");
        }
    }

    public static string OsFamily => Build >= 22000 ? "Windows 11" : "Windows 10";

    private struct MemStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExtended;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

    /// <summary>Объём ОЗУ, ГБ (GlobalMemoryStatusEx, x64 — без ограничения 4 ГБ).</summary>
    public static double RamGb
    {
        get
        {
            var m = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
            return GlobalMemoryStatusEx(ref m) ? Math.Round(m.TotalPhys / 1073741824.0, 1) : 0;
        }
    }

    /// <summary>
    /// Карта железа. Всё из реестра + встроенные API, без Win32_*; пустые значения отбрасываются.
    /// </summary>
    public static Dictionary<string, string> Hardware() => new Dictionary<string, string>
    {
        ["cpu"] = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
        ["ram_gb"] = RamGb.ToString(CultureInfo.InvariantCulture),
        ["maker"] = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
        ["model"] = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
        ["board"] = (Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer") + " " + Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct")).Trim(),
        ["bios"] = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "BIOSVersion"),
        ["cores"] = Environment.ProcessorCount.ToString(),
    }.Where(kv => kv.Value != "").ToDictionary(kv => kv.Key, kv => kv.Value);

    public static object Info() => new { uid = Uid, name = Environment.MachineName, os = OsName, hardware = Hardware() };
}
