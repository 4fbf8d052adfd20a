using System.Text.Json;
using WinTools.Core;

namespace WinTools.App;

/// <summary>Примерные данные для --demo: страницы без сервера.</summary>
public static class DemoData
{
    public static void Fill(MainWindow w) => w.Check.ShowReport(new Report
    {
        Id = 1, Status = "done", Kind = "manual", Health = 68, Critical = 1, Cost = "3,10 ₽", Created = DateTime.UtcNow.AddMinutes(-2),
        Analysis = new()
        {
            Health = 68,
            Summary = "Компьютер в целом исправен, но сетевой карте не хватает драйвера, а на диске C: осталось мало места.",
            Problems =
            [
                new() { Severity = "critical", Title = "Сетевая карта без драйвера", Detail = "Ethernet Controller (Intel): код ошибки 28.", Fix = "Установить драйвер из каталога Microsoft Update." },
                new() { Severity = "warning", Title = "Мало места на диске C:", Detail = "Свободно 6,2 ГБ из 237 ГБ.", Fix = "Очистить временные файлы и кэш обновлений." },
                new() { Severity = "info", Title = "Два синих экрана за месяц", Detail = "Оба — DRIVER_IRQL_NOT_LESS_OR_EQUAL в сетевом драйвере." },
            ],
            Actions =
            [
                new() { Tool = "FindDriver", Title = "Найти драйвер сетевой карты", Why = "Без драйвера не работает проводной интернет.",
                        Args = JsonSerializer.SerializeToElement(new { hardware_id = "PCI\\VEN_8086&DEV_15B8" }) },
                new() { Tool = "Cleanup", Title = "Оценить очистку диска", Why = "Посчитать, сколько места освободят временные файлы и кэш обновлений.",
                        Args = JsonSerializer.SerializeToElement(new { targets = new[] { "temp", "wu_cache" }, analyze = true }) },
            ],
        },
    }, "Результат проверки");

    public static DriverSearch Drivers => new()
    {
        OsOk = true,
        Items = [new() { Id = "demo-1", Title = "Intel - Net - 12.19.2.45", Version = "12.19.2.45", Date = "2023-03-14", Size = 5_400_000, Products = "Windows 11 Client, version 22H2 and later" }],
    };

    public static List<ReportBrief> ReportList =>
    [
        new() { Id = 2, Status = "done", Kind = "manual", Health = 68, Critical = 1, Summary = "Сетевой карте не хватает драйвера, мало места на C:.", Created = DateTime.UtcNow.AddMinutes(-2) },
        new() { Id = 1, Status = "done", Kind = "scheduled", Health = 85, Summary = "Серьёзных проблем нет.", Created = DateTime.UtcNow.AddDays(-7) },
    ];

    public static List<AppInfo> Apps => [new() { Id = "7zip.7zip", Name = "7-Zip", Version = "24.09" }, new() { Id = "VideoLAN.VLC", Name = "VLC media player", Version = "3.0.21" }];

    public static List<AppUpdate> Updates => [new() { Id = "Mozilla.Firefox", Name = "Mozilla Firefox", Installed = "128.0", Latest = "133.0" }];
}
