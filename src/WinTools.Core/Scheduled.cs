/*
 * Runs a periodic check that depends on a saved login. It asks the server for the interval in days
 * and skips the run if the last run is too recent. Otherwise it sends machine info, collects a
 * snapshot and creates a report, then records the run time in scheduled.json. After waiting for
 * the result, it leaves notice.json when the report looks bad. TakeNotice returns that notice once
 * and deletes it. Run returns 0 for a skip or a success and 1 for any exception.
 */
using System.Text.Json;

namespace WinTools.Core;

/// <summary>
/// Плановая проверка: раз в n дней программа сама снимает состояние.
/// </summary>
public static class Scheduled
{
    static string StateFile => Path.Combine(Paths.AppData, "scheduled.json");

    public record Notice(long ReportId, int Health, int Critical, string Summary, DateTime Date);

    public static string NoticeFile => Path.Combine(Paths.AppData, "notice.json");

    /// <summary>Снять состояние, если пришла пора. Безмолвно выходит, если ещё рано.</summary>
    public static async Task<int> Run()
    {
        try
        {
            var saved = TokenStore.Load();
            if (saved == null)
            {
                Log.Info("плановая проверка: вход не выполнен");
                return 0;
            }

            using var api = new ApiClient(Paths.Server, saved.Token);
            var me = await api.Me();
            // An interval of zero or below disables scheduled checks entirely.
            if (me.ScheduledDays <= 0) return 0;

            var last = LastRun();
            // Two hours of slack: with ScheduledDays = 7, a run after 6 days 22 hours proceeds, so
            // a slightly early trigger does not skip a whole cycle.
            if (last != null && DateTime.Now - last < TimeSpan.FromDays(me.ScheduledDays) - TimeSpan.FromHours(2))
                return 0;

            Log.Info("плановая проверка: сбор сведений");
            await api.SendMachine(Machine.Info());
            var snapshot = await Snapshot.Collect();
            long id = await api.CreateReport(snapshot, true);
            // The run time is stored before waiting for the report, so a failure in WaitReport
            // still counts as this cycle's run.
            File.WriteAllText(StateFile, JsonSerializer.Serialize(new { last = DateTime.Now }));

            var report = await api.WaitReport(id);
            Log.Info($"плановая проверка: отчёт {id}, здоровье {report.Health}, важных {report.Critical}");
            // Тревогой считаем только явное ухудшение, не просто «надо что-то проверить».
            if (report.Status == "done" && (report.Critical > 0 || (report.Health >= 0 && report.Health < 50)))
                File.WriteAllText(NoticeFile, JsonSerializer.Serialize(new Notice(
                    id, report.Health, report.Critical, report.Analysis.Summary, DateTime.Now)));
            return 0;
        }
        catch (Exception e)
        {
            Log.Error("плановая проверка", e);
            return 1;
        }
    }

    public static DateTime? LastRun()
    {
        try
        {
            if (!File.Exists(StateFile)) return null;
            using var d = JsonDocument.Parse(File.ReadAllText(StateFile));
            // A missing or unreadable state file yields null, which makes the next Run proceed at
            // once.
            return d.RootElement.GetProperty("last").GetDateTime();
        }
        catch { return null; }
    }

    public static Notice? TakeNotice()
    {
        try
        {
            if (!File.Exists(NoticeFile)) return null;
            var n = JsonSerializer.Deserialize<Notice>(File.ReadAllText(NoticeFile));
            // Deleting after reading shows each notice only once; if the delete throws, null is
            // returned even though the file was read.
            File.Delete(NoticeFile);
            return n;
        }
        catch { return null; }
    }
}
