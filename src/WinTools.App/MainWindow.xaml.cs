/*
 * Main application window: it builds the API client and tool runner, registers the navigation
 * pages and handles device sign-in. On load it either fills demo data or restores a saved token.
 * AfterLogin then fetches the account, starts the tool channel and shows the start page. Without a
 * valid token, the login overlay polls the server until it hands back a token. Pages are built
 * lazily from factories and cached by key, and pages call back into the status bar, banner and
 * RunTool helpers. Logout tears down the channel, token and page cache, so the next login rebuilds
 * everything.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinTools.Core;

namespace WinTools.App;

/// <summary>Шапка (аккаунт, лимит, оффлайн), навигационные страницы, вход устройства.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Assigned in the constructor before any page is created, so pages built with this window can
    /// already use Api and Runner.
    /// </summary>
    public ApiClient Api { get; private set; } = null!;
    public ToolRunner Runner { get; private set; } = null!;
    /// <summary>
    /// Null until AfterLogin gets a server reply; it stays null in demo mode or when the server is
    /// unreachable.
    /// </summary>
    public Me? Me { get; private set; }

    public CheckPage Check { get; }
    public ChatPage Chat { get; }
    /// <summary>
    /// Page factories keyed by nav key; cache keeps the built element per key, so switching back
    /// keeps page state.
    /// </summary>
    private readonly Dictionary<string, Func<FrameworkElement>> pages = new();
    private readonly Dictionary<string, Button> navButtons = new();
    private readonly Dictionary<string, FrameworkElement> cache = new();
    private ToolChannel? channel;
    private string current = "";
    private string? email;
    /// <summary>
    /// Cancelled at the start of each login click, so only the newest poll loop keeps running.
    /// </summary>
    private CancellationTokenSource? loginCts;
    private string? verifyUrl;
    /// <summary>
    /// Callback for the banner's button, replaced on every ShowBanner call.
    /// </summary>
    private Action? bannerAction;

    public MainWindow()
    {
        InitializeComponent();
        Api = new ApiClient(Paths.Server);
        // SetStatus marshals to the UI thread, so the runner may call it from any thread.
        Runner = new ToolRunner(Api, ConfirmWindow.Ask, SetStatus);
        // Check and Chat are built once and their Root is reused by the nav factories, while the
        // other pages get a new instance each time their factory runs.
        Check = new CheckPage(this);
        Chat = new ChatPage(this);
        AddNav("check", "🔍  Проверка", () => Check.Root);
        AddNav("drivers", "🧩  Драйверы", () => new DriversPage(this).Root);
        AddNav("apps", "📦  Программы", () => new AppsPage(this).Root);
        AddNav("repair", "🛠  Ремонт и очистка", () => new RepairPage(this).Root);
        AddNav("chat", "💬  Спросить ИИ", () => Chat.Root);
        AddNav("reports", "📋  Отчёты", () => new ReportsPage(this).Root);
        // Start runs after Loaded, so the header and overlay controls exist before login or demo
        // data touches them.
        Loaded += async (_, _) => await Start();
        Closed += (_, _) => { channel?.Dispose(); Api.Dispose(); };
    }

    private void AddNav(string key, string title, Func<FrameworkElement> make)
    {
        pages[key] = make;
        var b = new Button
        {
            Content = title,
            Style = (Style)FindResource("Ghost"),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 1, 0, 1),
            FontSize = 14.5,
        };
        b.Click += (_, _) => Show(key);
        // The button's template is applied only after it loads, so the inner element named "b" can
        // be looked up only here.
        b.Loaded += (_, _) =>
        {
            if (b.Template.FindName("b", b) is Border bd && bd.Child is ContentPresenter cp)
                cp.HorizontalAlignment = HorizontalAlignment.Left; // длинные названия — по левому краю, не распирать окно
        };
        navButtons[key] = b;
        Nav.Children.Add(b);
    }

    public void Show(string key, bool fresh = false)
    {
        // Unknown keys fall back to "check", so a bad start page name still shows a page.
        if (!pages.ContainsKey(key)) key = "check";
        current = key;
        foreach (var (k, b) in navButtons)
            b.Background = k == key ? App.Brush("Selected") : Brushes.Transparent;
        // A page is rebuilt when fresh is set, when it was never built, or when the key is
        // "reports"; otherwise the cached element is reused.
        if (fresh || !cache.TryGetValue(key, out var el) || key == "reports") // отчёты каждый раз свежо
            cache[key] = el = pages[key]();
        Host.Content = el;
    }

    private async Task Start()
    {
        // Demo mode skips the server: fixed header text, connection shown as online, sample data,
        // and an optional screenshot that ends the app.
        if (App.Demo)
        {
            AccountText.Text = "demo@example.com";
            LimitText.Text = "Сегодня 12,40 ₽ из 100,00 ₽";
            SetConn(true);
            DemoData.Fill(this);
            Show(App.StartPage);
            if (App.ScreenshotPath != null) await SaveScreenshot(App.ScreenshotPath);
            return;
        }
        var t = TokenStore.Load();
        // A token saved for another server address is ignored, and the user must sign in again.
        if (t is null || t.Server != Paths.Server) { ShowLogin(); return; }
        Api.Token = t.Token;
        email = t.Email;
        await AfterLogin();
    }

    private async Task AfterLogin()
    {
        // The overlay is hidden before the server call, so the window is usable even if that call
        // fails.
        LoginOverlay.Visibility = Visibility.Collapsed;
        AccountText.Text = email ?? "";
        try
        {
            Me = await Api.Me();
            email = Me.Email;
            AccountText.Text = Me.Email;
            UpdateLimit(Me.SpentToday, Me.DayLimit, Me.DayLimitKop);
            // Machine info is sent without awaiting; its result and errors are not observed.
            _ = Api.SendMachine(Machine.Info());
            CheckUpdate();
        }
        catch (ApiException ex) when (ex.Unauthorized)
        {
            // An unauthorized reply means the stored token no longer works, so it is dropped and
            // the login overlay returns without starting the channel.
            TokenStore.Clear();
            ShowLogin("Вход больше не действует (доступ закрыт или устройство отозвано). Войдите снова.");
            return;
        }
        catch (Exception ex)
        {
            // Any other failure only shows a banner, and execution falls through so the channel
            // and pages still start.
            Log.Error("сервер при запуске", ex);
            ShowBanner("Сервер сейчас недоступен — проверки на компьютере работают, ИИ подключится, когда связь появится.");
        }
        // Disposing the old channel keeps a re-login from leaving two connections; the token is
        // read through a lambda, so the channel always sees the current one.
        channel?.Dispose();
        channel = new ToolChannel(Paths.Server, () => Api.Token, Runner.Handle);
        // StateChanged may fire off the UI thread, so the update goes through the Dispatcher.
        channel.StateChanged += on => Dispatcher.Invoke(() => SetConn(on));
        channel.Start();
        Show(App.StartPage);
        // A notice left by a scheduled run is shown once as a banner whose button opens that run's
        // report on the check page.
        var n = Scheduled.TakeNotice();
        if (n != null)
            ShowBanner($"Плановая проверка {n.Date:dd.MM HH:mm}: здоровье {n.Health}, важных проблем {n.Critical}. {n.Summary}",
                "Открыть отчёт", () => { Show("check"); Check.OpenReport(n.ReportId, "Отчёт проверки"); });
        EnsureScheduledTask();
    }

    public void UpdateLimit(string? spent, string? limit, long limitKop)
    {
        if (spent is null) return;
        // A limitKop of zero or less means no daily cap, so only the spent amount is shown.
        LimitText.Text = limitKop > 0 ? $"ИИ сегодня: {spent} из {limit}" : $"ИИ сегодня: {spent} (без лимита)";
    }

    private void SetConn(bool on)
    {
        ConnDot.Fill = App.Brush(on ? "Ok" : "Faint");
        ConnText.Text = on ? "на связи с сервером" : "нет связи с сервером";
    }

    /// <summary>
    /// Demo mode always counts as online; otherwise this is true only while the channel reports a
    /// connection.
    /// </summary>
    public bool Online => channel?.Connected == true || App.Demo;

    // вход устройства: код + открыть сайт
    private void ShowLogin(string? message = null)
    {
        // Resets the overlay: code and open button hidden, login button enabled; the previous
        // message stays unless a new one is passed.
        LoginOverlay.Visibility = Visibility.Visible;
        LoginCode.Visibility = Visibility.Collapsed;
        LoginOpenBtn.Visibility = Visibility.Collapsed;
        LoginBtn.IsEnabled = true;
        LoginBtn.Content = "Войти";
        if (message != null) LoginText.Text = message;
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        loginCts?.Cancel();
        loginCts = new CancellationTokenSource();
        var ct = loginCts.Token;
        LoginBtn.IsEnabled = false;
        try
        {
            var st = await Api.StartDevice(Environment.MachineName, ct);
            verifyUrl = st.VerifyUrl;
            LoginCode.Text = st.UserCode;
            LoginCode.Visibility = Visibility.Visible;
            LoginOpenBtn.Visibility = Visibility.Visible;
            LoginText.Text = "Подтвердите вход в открывшемся браузере: почта → код из письма. Код на странице должен совпадать:";
            OpenUrl(st.VerifyUrl);
            // The deadline starts from the server's ExpiresIn, and polling waits at least 2
            // seconds even if the server asks for less.
            var until = DateTime.UtcNow.AddSeconds(st.ExpiresIn);
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, st.Interval)), ct);
                var p = await Api.PollDevice(st.DeviceCode, ct);
                // On success the token is saved with the server address so Start can restore it
                // next launch, then the normal post-login path runs.
                if (p.Status == "ok" && p.Token != null)
                {
                    Api.Token = p.Token;
                    email = p.Email;
                    TokenStore.Save(Paths.Server, p.Email ?? "", p.Token);
                    await AfterLogin();
                    return;
                }
                if (p.Status == "pending_approval")
                {
                    LoginText.Text = $"Почта {p.Email} подтверждена. Ждём, пока администратор откроет доступ — окно можно не закрывать, вход завершится сам (придёт и письмо).";
                    // Each pending_approval reply moves the deadline to 15 minutes after that
                    // poll, so waiting lasts as long as the server keeps answering pending.
                    until = DateTime.UtcNow.AddMinutes(15); // далее вход завершится без нового входа с устройства — ждём дольше
                }
                if (p.Status == "denied") { ShowLogin("Доступ для этого адреса закрыт администратором."); return; }
                // An expired status or a passed local deadline both end the loop with a retry
                // message.
                if (p.Status == "expired" || DateTime.UtcNow > until) { ShowLogin("Время на вход истекло — нажмите «Войти» ещё раз."); return; }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation from a newer click is swallowed silently; other errors reset the
            // overlay and show the exception message.
            Log.Error("вход", ex);
            ShowLogin("Не удалось связаться с сервером: " + ex.Message);
        }
    }

    private void LoginOpen_Click(object sender, RoutedEventArgs e)
    {
        if (verifyUrl != null) OpenUrl(verifyUrl);
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (App.Demo) return;
        if (MessageBox.Show(this, "Выйти? Плановые проверки остановятся до следующего входа.", "ИИ-мастер Windows",
            MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Server logout errors are ignored, so local sign-out always proceeds.
        try { await Api.Logout(); } catch { }
        channel?.Dispose();
        channel = null;
        TokenStore.Clear();
        Api.Token = null;
        SetConn(false);
        // Clearing the cache forces every page to be rebuilt after the next login.
        cache.Clear();
        ShowLogin("Вы вышли. Войдите по почте, чтобы продолжить.");
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute opens the URL with the system's default handler; failures are only
        // logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("браузер", ex); }
    }

    public void ShowBanner(string text, string? action = null, Action? onAction = null)
    {
        BannerText.Text = text;
        Banner.Visibility = Visibility.Visible;
        // Without an action label the button is hidden, so onAction is stored but cannot be
        // triggered.
        BannerAction.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
        BannerAction.Content = action;
        bannerAction = onAction;
    }

    private void BannerAction_Click(object sender, RoutedEventArgs e)
    {
        // The banner is hidden before the action runs, so an action that shows a new banner leaves
        // it visible.
        Banner.Visibility = Visibility.Collapsed;
        bannerAction?.Invoke();
    }

    private void BannerClose_Click(object sender, RoutedEventArgs e) => Banner.Visibility = Visibility.Collapsed;

    // ---- общие кирпичики для страниц ----

    public void SetStatus(string text) => Dispatcher.Invoke(() =>
    {
        StatusText.Text = text;
        StatusBar.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    });

    /// <summary>Действие с кнопки: зовёт тот же вызов инструмента, что и ИИ; ИИ видит, что сделано (сервер — строка журнала).</summary>
    public async Task<ToolResult> RunTool(string name, object args)
    {
        var json = JsonSerializer.SerializeToElement(args);
        // CallId is "ui-" plus the first 8 hex digits of a new GUID; Changes is always true for
        // these button calls.
        var result = await Runner.Handle(
            new ToolCall { CallId = "ui-" + Guid.NewGuid().ToString("N")[..8], Name = name, Args = json, Changes = true },
            CancellationToken.None);
        // Only executed calls are logged, never in demo mode; args and content are trimmed to 300
        // characters, and logging errors are ignored.
        if (result.Executed && !App.Demo)
            try { await Api.LogAction(name, ToolChannelArg(json), result.Summary + ": " + Trim(result.Content, 300)); } catch { }
        return result;
    }

    private static string ToolChannelArg(JsonElement e) => Trim(e.ToString(), 300);

    /// <summary>
    /// Example: a 350-character string with n = 300 becomes its first 300 characters plus "…", 301
    /// in all; shorter strings come back unchanged.
    /// </summary>
    public static string Trim(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    private void CheckUpdate()
    {
        var l = Me?.Latest;
        if (l == null || l.Version == "" || l.Url == "") return;
        // Both strings must parse as System.Version: "1.4.0" against a current "1.3.9" shows the
        // banner, and an unparsable value shows nothing.
        if (Version.TryParse(l.Version, out var av) && Version.TryParse(Paths.Version, out var cv) && av > cv)
            ShowBanner($"Есть новая версия программы {l.Version}.", "Скачать", () => OpenUrl(l.Url));
    }

    /// <summary>
    /// Runs as a fire-and-forget thread-pool task, so the window never waits on the probe or on
    /// schtasks.
    /// </summary>
    private static void EnsureScheduledTask() => _ = Task.Run(async () =>
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            // Only an executable whose path contains "\Program Files" registers the task.
            if (!exe.Contains("\\Program Files", StringComparison.OrdinalIgnoreCase)) return;
            // The script prints a marker word only when the task exists, and the next line looks
            // for that word in the output.
            var probe = await Ps.Run("if (Get-ScheduledTask -TaskPath '\\WinTools\\' -TaskName 'Check' -ErrorAction SilentlyContinue) { 'есть' }", 30);
            if (probe.Output.Contains("есть")) return;
            // Creates a daily 12:30 task that runs this executable with --scheduled as SYSTEM at
            // highest run level; /F replaces an existing task of that name.
            await Actions.Exec("schtasks.exe",
                $"/Create /TN \"WinTools\\Check\" /TR \"\\\"{exe}\\\" --scheduled\" /SC DAILY /ST 12:30 /RU SYSTEM /RL HIGHEST /F", 30);
        }
        catch (Exception e)
        {
            Log.Error("задание плановой проверки", e);
        }
    });

    /// <summary>Режим --screenshot: подождать загрузки данных, снять окно в PNG, закрыться.</summary>
    public async Task SaveScreenshot(string path)
    {
        // A short pause gives page data time to load before rendering.
        await Task.Delay(700);
        UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(this);
        // Size is in device pixels: a 1000×700 window at 150% scale gives 1500×1050 pixels at 144
        // DPI.
        var w = (int)(ActualWidth * dpi.DpiScaleX);
        var h = (int)(ActualHeight * dpi.DpiScaleY);
        var bmp = new RenderTargetBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        bmp.Render((Visual)Content);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // The PNG is written to the file, then the app exits with code 0.
        await using (var f = File.Create(path)) enc.Save(f);
        Application.Current.Shutdown(0);
    }
}
