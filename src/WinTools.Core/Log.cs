namespace WinTools.Core;

/// <summary>Журнал работы программы и журнал изменений в системе. Запись в журнал никогда не роняет программу.</summary>
public static class Log
{
    private static readonly object gate = new();
    private static string FilePath => Path.Combine(Paths.AppData, "wintools.log");

    public static void Info(string text) => Write(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}");

    public static void Error(string what, Exception e) => Info($"ошибка: {what}: {e.GetType().Name}: {e.Message}");

    /// <summary>Строка журнала изменений: дата, инструмент, что сделано, результат — через табуляцию.</summary>
    public static void Action(string tool, string what, string result) =>
        Write(Paths.ActionsLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{tool}\t{Flat(what)}\t{Flat(result)}");

    private static string Flat(string s) => s.Replace('\t', ' ').Replace("\r", "").Replace('\n', ' ');

    private static void Write(string file, string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Paths.AppData);
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
