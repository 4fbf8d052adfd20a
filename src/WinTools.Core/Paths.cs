namespace WinTools.Core;

/// <summary>Где программа держит данные, куда обращается и какая у неё версия.</summary>
public static class Paths
{
    /// <summary>Папка данных (ProgramData\WinTools): machine.id, device.json, scheduled.json, notice.json, журналы.
    /// TokenStore.SecureDir закрывает её для всех, кроме администраторов и системы.</summary>
    public static string AppData { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WinTools");

    /// <summary>Адрес сервера: свой по умолчанию; переменная WINTOOLS_SERVER направляет программу на другой
    /// (например, на сервер-заглушку из stubs/).</summary>
    public static string Server { get; } =
        (Environment.GetEnvironmentVariable("WINTOOLS_SERVER") is { Length: > 0 } s ? s : "https://wintools.ru").TrimEnd('/');

    /// <summary>Версия программы (задаётся в WinTools.Core.csproj).</summary>
    public static string Version { get; } = typeof(Paths).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Журнал изменений: всё, что программа меняла в системе.</summary>
    public static string ActionsLog => Path.Combine(AppData, "actions.log");
}
