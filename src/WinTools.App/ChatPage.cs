/*
 * Builds a two-column chat page: conversations from the server on the left, and on the right a
 * feed of message blocks above an input box. Sending creates a conversation on demand, then reads
 * an async stream of ChatEvent. Text deltas go into AssistantBlock instances, and each
 * tool_start/tool_result pair goes into one ToolCard, matched by call id. Opening a stored
 * conversation replays its messages through RenderStored and follows the live stream if the server
 * is still answering. A shared busy flag keeps sends, opens and new chats from overlapping, and
 * Init fills the model box and list once, on the first Loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using WinTools.App.Controls;
using WinTools.Core;
namespace WinTools.App;

/// <summary>
/// «Спросить ИИ»: ленты разговоров + переписка CLI-диалога: оранжевые блоки действий,
/// заметки-статусы, синий ответ с Markdown, строка ввода внизу. Поток событий сервера
/// отрисовывается по мере прихода.
/// </summary>
public class ChatPage
{
    /// <summary>
    /// Owning window; the page reaches the API, the user profile (Me), the online state and the
    /// daily-limit display through it.
    /// </summary>
    private readonly MainWindow w;
    private readonly ListBox chatList;
    private readonly StackPanel feed;
    private readonly ScrollViewer feedScroll;
    private readonly TextBox input;
    private readonly Button sendBtn, stopBtn;
    private readonly ComboBox modelBox;
    private readonly TextBlock costText;
    /// <summary>
    /// Current conversation; null means the next Send creates a new one on the server before
    /// sending.
    /// </summary>
    private ChatInfo? chat;
    /// <summary>
    /// A new token source is created for each Stream call, and its token is passed to the event
    /// enumeration.
    /// </summary>
    private CancellationTokenSource? streamCts;
    /// <summary>
    /// busy is set while a conversation is being created and for the whole of a stream; NewChat,
    /// Open, Send and StartAbout return early while it is set. inited makes Init run once, even if
    /// Loaded fires again.
    /// </summary>
    private bool busy, inited;
    public FrameworkElement Root { get; }

    public ChatPage(MainWindow w)
    {
        this.w = w;
        chatList = new ListBox { BorderThickness = new Thickness(0), Background = null };
        feed = new StackPanel { Margin = new Thickness(24, 16, 24, 16), MaxWidth = 900 };
        modelBox = new ComboBox { MinWidth = 200, Margin = new Thickness(0, 0, 8, 0) };
        costText = Ui.Muted("", 12);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Лево — ленты разговоров
        var left = new DockPanel { Background = App.Brush("Panel") };
        var bNew = Ui.Btn("＋ Новый разговор", () => NewChat(), "Outline", new Thickness(10));
        DockPanel.SetDock(bNew, Dock.Top);
        left.Children.Add(bNew);
        chatList.ItemContainerStyle = (Style)Application.Current.FindResource("ChatItem");
        chatList.SelectionChanged += async (_, _) =>
        {
            // Opens only when the clicked item differs from the current chat, so RefreshList
            // re-selecting the current chat through IsSelected does not reload it.
            if (chatList.SelectedItem is ListBoxItem { Tag: ChatInfo ci } && ci.Id != chat?.Id) await Open(ci.Id);
        };
        left.Children.Add(chatList);
        grid.Children.Add(left);

        // Право — переписка + поле ввода
        var right = new DockPanel();
        Grid.SetColumn(right, 1);
        var bottom = new StackPanel { Margin = new Thickness(24, 6, 24, 16), MaxWidth = 900 };
        DockPanel.SetDock(bottom, Dock.Bottom);
        input = new TextBox
        {
            Style = (Style)Application.Current.FindResource("Field"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 64, MaxHeight = 200, Padding = new Thickness(10, 8, 10, 8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 14.5,
        };
        input.PreviewKeyDown += (_, e) =>
        {
            // Only a plain Enter sends, and marking it handled keeps the newline out; Shift+Enter
            // falls through, and AcceptsReturn inserts a line break.
            if (e.Key == Key.Enter && Keyboard.Modifiers == 0) { e.Handled = true; _ = Send(); }
            // Esc stops only while a request or stream is running.
            if (e.Key == Key.Escape && busy) { e.Handled = true; _ = Stop(); }
        };
        bottom.Children.Add(input);
        sendBtn = Ui.Btn("Отправить", () => Send(), "Primary");
        stopBtn = Ui.Btn("■ Остановить", () => Stop(), "Outline");
        stopBtn.Visibility = Visibility.Collapsed;
        var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var bsp = Ui.Row(stopBtn, sendBtn);
        bsp.Margin = new Thickness(0);
        DockPanel.SetDock(bsp, Dock.Right);
        buttons.Children.Add(bsp);
        buttons.Children.Add(Ui.Row(modelBox, costText));
        ((StackPanel)buttons.Children[1]).Margin = new Thickness(0);
        bottom.Children.Add(buttons);
        bottom.Children.Add(Ui.Muted("Enter — отправить, Shift+Enter — новая строка, Esc — остановить. Изменения в системе ИИ делает только после вашего «Выполнить».", 11.5));
        right.Children.Add(bottom);
        feedScroll = new ScrollViewer { Content = feed, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        right.Children.Add(feedScroll);
        grid.Children.Add(right);
        Root = grid;
        Root.Loaded += async (_, _) => await Init();
        // The welcome prompt is shown immediately, before Init has loaded models or conversations.
        Welcome();
    }

    private async Task Init()
    {
        if (inited) return;
        inited = true;
        // Without a user profile the model list is empty, so the box stays hidden and Model falls
        // back to an empty string.
        var models = w.Me?.Models ?? new List<string>();
        if (App.Demo) models = new() { "anthropic/claude-sonnet-5.5", "anthropic/claude-haiku-5.5" };
        foreach (var m in models) modelBox.Items.Add(new ComboBoxItem { Content = ModelTitle(m), Tag = m });
        if (modelBox.Items.Count > 0) modelBox.SelectedIndex = 0;
        // The selector is shown only when there is a choice, that is, two or more models.
        modelBox.Visibility = modelBox.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        await RefreshList();
    }

    /// <summary>
    /// Picks a title by substring, and the first match wins; an id containing "sonnet" gets the
    /// first title whatever else it contains, and ids that match nothing are shown unchanged.
    /// </summary>
    private static string ModelTitle(string id)
    {
        if (id.Contains("sonnet")) return "Claude Sonnet — основная";
        if (id.Contains("opus")) return "Claude Opus — сложные случаи";
        if (id.Contains("haiku")) return "Claude Haiku — быстрая и дешёвая";
        return id;
    }

    /// <summary>
    /// Uses the selected item's tag, then the first model of the profile, then an empty string.
    /// </summary>
    private string Model => (modelBox.SelectedItem as ComboBoxItem)?.Tag as string ?? w.Me?.Models.FirstOrDefault() ?? "";

    /// <summary>
    /// Rebuilds the whole list from the server. Items are cleared only after the request returns,
    /// so a failed request is logged and leaves the old list in place.
    /// </summary>
    private async Task RefreshList()
    {
        if (App.Demo) return;
        try
        {
            var chats = await w.Api.Chats();
            chatList.Items.Clear();
            foreach (var c in chats)
            {
                var item = new ListBoxItem
                {
                    Tag = c, IsSelected = c.Id == chat?.Id,
                    Content = Ui.Col(new TextBlock { Text = c.DisplayTitle, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = App.Brush("Text") },
                                     Ui.Muted($"{c.UpdatedLocal:dd.MM HH:mm} · {c.Cost}", 11.5)),
                };
                chatList.Items.Add(item);
            }
        }
        catch (Exception ex) { Log.Error("список чатов", ex); }
    }

    private void Welcome()
    {
        feed.Children.Clear();
        feed.Children.Add(Ui.H1("Спросите своими словами"));
        feed.Children.Add(Ui.Muted("ИИ сам выберет нужные проверки на этом компьютере и предложит решение. Например:", 13.5));
        foreach (var ex in new[] { "Почему компьютер стал медленно включаться?", "Пропал звук после обновления Windows",
                                   "Синий экран при запуске игр — что делать?", "Не работает принтер", "Какие драйверы стоит обновить?" })
        {
            var b = new Button { Content = ex, Style = (Style)Application.Current.FindResource("LinkBtn"),
                                 HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), FontSize = 14 };
            // An example click fills the input and sends it at once, as if typed.
            b.Click += (_, _) => { input.Text = ex; Send(); };
            feed.Children.Add(b);
        }
    }

    public void NewChat()
    {
        // Ignored while a response is running, so the stream in progress keeps writing to its own
        // feed.
        if (busy) return;
        chat = null;
        chatList.SelectedItem = null;
        Welcome();
        input.Focus();
    }

    /// <summary>Старт разговора об отчёте: разговор создаётся с отчётом в контексте, и сразу отправляется вопрос.</summary>
    public async Task StartAbout(long? reportId, string? text = null)
    {
        // The page is switched to before the busy check, so the user sees the chat even when the
        // request is refused.
        w.Show("chat");
        if (busy) return;
        chat = null;
        feed.Children.Clear();
        busy = true; // пока создаётся разговор, второй Send не начинает ещё один
        // In demo mode no conversation is created; the following Send returns early in demo mode
        // anyway.
        try { if (!App.Demo) chat = await w.Api.CreateChat(Model, reportId); }
        catch (Exception ex) { AddError(ex.Message); return; }
        finally { busy = false; }
        input.Text = text ?? "Разбери этот отчёт проверки: что самое важное и что сделать в первую очередь? Предлагай действия по одному.";
        // chat is already set here, so Send reuses this conversation, which carries the report
        // context, and does not create a plain one.
        await Send();
    }

    private async Task Open(long id)
    {
        // Refused while busy, because replacing the feed would mix two conversations in one view.
        if (busy) return;
        try
        {
            var d = await w.Api.Chat(id);
            chat = d.Chat;
            feed.Children.Clear();
            foreach (var m in d.Messages) RenderStored(m);
            ScrollDown();
            // Follow attaches to the answer still being generated, and its events go through the
            // same Stream rendering as a fresh send.
            if (d.Chat.Running) await Stream(w.Api.Follow(id));   // разговор ещё отвечает — показываем живьём
        }
        catch (Exception ex) { AddError("Разговор не открылся: " + ex.Message); }
    }

    /// <summary>Сохранённую реплику показываем теми же блоками (синий/оранжевый), что и живой ответ.</summary>
    private void RenderStored(ChatMessage m)
    {
        // Roles other than these three are not shown.
        switch (m.Role)
        {
            case "user": AddUser(m.Content); break;
            case "assistant":
                // An assistant message may have no text and only an error in its metadata; then
                // only the error card appears.
                if (m.Content != "") AddAssistant().Set(m.Content);
                if (m.MetaString("error") is { } err) AddError(err);
                break;
            case "tool":
                // Stored tool calls are drawn without the "changes" mark; Done then replaces the
                // pending status with the saved result, and the body falls back to the message
                // content.
                var t = AddTool(m.MetaString("name") ?? "", m.MetaString("arg") ?? "", false);
                t.Done(m.MetaBool("ok"), m.MetaString("summary") ?? "", m.MetaString("body") ?? m.Content);
                break;
        }
    }

    /// <summary>Отправка: ответ показывается живым потоком по мере генерации.</summary>
    private async Task Send(bool cont = false)
    {
        var text = input.Text.Trim();
        // A continue request (cont) may have empty text; a normal send needs text after trimming.
        if (busy || (text == "" && !cont)) return;
        if (App.Demo) return;
        // Being offline only adds a warning; the message is still sent.
        if (!w.Online) AddNote("Нет связи с приложением на сервере — ИИ ответит, но проверить компьютер не сможет, пока связь не вернётся.");
        busy = true; // пока создаётся разговор, второй Send не начинает ещё один
        // Creates a conversation only when none is open. On failure the error is shown, busy is
        // reset by finally, and the input keeps its text because the clear below is skipped.
        try { chat ??= await w.Api.CreateChat(Model); }
        catch (Exception ex) { AddError(ex.Message); return; }
        finally { busy = false; }
        // Removes the welcome prompt, recognised by its heading being the first child, before the
        // first real message.
        if (feed.Children.Count > 0 && feed.Children[0] is TextBlock { Text: "Спросите своими словами" }) feed.Children.Clear();
        input.Text = "";
        // A continue request shows no user bubble, since the user typed nothing.
        if (!cont) AddUser(text);
        await Stream(w.Api.SendMessage(chat.Id, text, Model, cont));
        // Runs after the stream ends, even after a failure, because Stream catches its errors;
        // this refreshes titles, times and costs in the list.
        await RefreshList();
    }

    private async Task Stream(IAsyncEnumerable<ChatEvent> events)
    {
        busy = true;
        sendBtn.IsEnabled = false;
        stopBtn.Visibility = Visibility.Visible;
        streamCts = new CancellationTokenSource();
        // cur is the assistant block receiving text. It is reset at each tool start, so text after
        // a tool opens a new block below that tool's card, and the feed keeps arrival order.
        AssistantBlock? cur = null;
        // Cards are keyed by call id so that a result finds its card; a missing id becomes the
        // empty key, so a later id-less start replaces the earlier entry.
        var cards = new Dictionary<string, ToolCard>();
        try
        {
            await foreach (var e in events.WithCancellation(streamCts.Token))
            {
                switch (e.Type)
                {
                    case "delta": (cur ??= AddAssistant()).Append(e.Text ?? ""); break;
                    case "tool_start":
                        // Renders the pending text at once, before the tool card is added under
                        // it.
                        cur?.Flush(); cur = null;
                        cards[e.CallId ?? ""] = AddTool(e.Name ?? "", e.Arg ?? "", e.Changes);
                        break;
                    case "tool_result":
                        // A result with no matching start is ignored.
                        if (cards.TryGetValue(e.CallId ?? "", out var card)) card.Done(e.Ok, e.Summary ?? "", e.Body ?? "");
                        break;
                    case "cost": costText.Text = "этот ответ: " + e.Cost; break;
                    case "done":
                    case "error":
                        cur?.Flush();
                        // For example, with Cost "12 ₽" and SpentToday set, this reads "ответ: 12
                        // ₽ · сегодня X из Y"; without SpentToday only the cost is shown.
                        costText.Text = "ответ: " + e.Cost + (e.SpentToday != null ? $" · сегодня {e.SpentToday} из {e.DayLimit}" : "");
                        w.UpdateLimit(e.SpentToday, e.DayLimit, w.Me?.DayLimitKop ?? 0);
                        if (e.Type == "error") AddError(e.Message ?? "ошибка");
                        // When the server stopped at its tool limit, a button lets the user
                        // resume; it calls Send(true), which sends without new text.
                        if (e.Status == "tool_limit")
                            feed.Children.Add(Ui.Row(Ui.Muted(e.Message ?? "", 13), Ui.Btn("Продолжить", () => Send(true), "Outline", new Thickness(10, 0, 0, 0))));
                        break;
                }
                // Scrolls after every event, so the newest text stays in view while it streams.
                ScrollDown();
            }
        }
        catch (OperationCanceledException) { }
        catch (ApiException ex) { AddError(ex.Message); }
        catch (Exception ex)
        {
            // Any other failure is treated as a lost connection; the text tells the user to reopen
            // the conversation later.
            AddError("Связь прервалась: " + ex.Message + " — ответ продолжится на сервере, откройте разговор позже.");
        }
        finally
        {
            // Runs on every exit path, so the last text is rendered and the input is unlocked even
            // after an exception.
            cur?.Flush();
            busy = false;
            sendBtn.IsEnabled = true;
            stopBtn.Visibility = Visibility.Collapsed;
        }
    }

    private async Task Stop()
    {
        // Only asks the server to stop the current conversation. Local enumeration is not
        // cancelled here, and any failure of the request is ignored.
        if (chat == null) return;
        try { await w.Api.StopChat(chat.Id); } catch { }
    }

    private void AddUser(string text)
    {
        // The bubble uses a read-only TextBox, not a TextBlock, so the user can select and copy
        // their own message.
        var b = new Border
        {
            Background = App.Brush("UserBubble"), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 9, 14, 10),
            Margin = new Thickness(80, 10, 0, 10), HorizontalAlignment = HorizontalAlignment.Right,
            Child = new TextBox
            {
                Text = text, IsReadOnly = true, BorderThickness = new Thickness(0), Background = null,
                Foreground = App.Brush("Text"), TextWrapping = TextWrapping.Wrap, FontSize = 14.5,
            },
        };
        feed.Children.Add(b);
    }

    private AssistantBlock AddAssistant()
    {
        var block = new AssistantBlock();
        feed.Children.Add(block.Element);
        return block;
    }

    private ToolCard AddTool(string name, string arg, bool changes)
    {
        var c = new ToolCard(name, arg, changes);
        feed.Children.Add(c.Element);
        return c;
    }

    private void AddError(string msg) => feed.Children.Add(Ui.Card(Ui.Text(msg, 13.5, "Bad"), new Thickness(0, 6, 0, 6), "BadSoft"));
    private void AddNote(string msg) => feed.Children.Add(Ui.Text(msg, 12.5, "Warn", null, new Thickness(0, 6, 0, 6)));

    /// <summary>
    /// Queued at Background priority so it runs after layout has measured the children just added;
    /// otherwise the scroll could stop short of them.
    /// </summary>
    private void ScrollDown() => feedScroll.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => feedScroll.ScrollToEnd()));

    // ---------- синий ответ: текст по мере прихода, Markdown перерисовывается по таймеру ----------
    private class AssistantBlock
    {
        private readonly System.Windows.Controls.RichTextBox box;
        private string text = "";
        /// <summary>
        /// Every 160 ms the timer re-renders only when Append has added text, so incoming deltas
        /// only append to a string and the Markdown is parsed at most about six times a second.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer;
        private bool dirty;
        public FrameworkElement Element => box;

        public AssistantBlock()
        {
            box = new RichTextBox { IsReadOnly = true, BorderThickness = new Thickness(0), Background = null, IsDocumentEnabled = true,
                                    Margin = new Thickness(-4, 4, 0, 4), Padding = new Thickness(0) };
            box.Document = new FlowDocument { PagePadding = new Thickness(0) };
            Wheel.Bubble(box);
            timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            timer.Tick += (_, _) => { if (dirty) Render(); };
            timer.Start();
        }

        public void Append(string s) { text += s; dirty = true; }
        /// <summary>
        /// Stored messages arrive whole, so they render once and the timer stops.
        /// </summary>
        public void Set(string s) { text = s; Render(); timer.Stop(); }
        /// <summary>
        /// Does the final render and stops the timer. Stream may call it twice for one block, once
        /// on done/error and again in finally, which only renders again.
        /// </summary>
        public void Flush() { Render(); timer.Stop(); }

        private void Render()
        {
            dirty = false;
            // Each render replaces the whole document and parses the full accumulated text again,
            // not just the new part.
            box.Document = new FlowDocument { PagePadding = new Thickness(0), FontSize = MarkdownRenderer.BaseSize, Foreground = App.Brush("Text") };
            MarkdownRenderer.Render(box.Document, text);
        }
    }

    // ---------- оранжевый блок действия: «⏺ Проверка — пояснение», по клику раскрывает результат ----------
    private class ToolCard
    {
        private readonly TextBlock head;
        private readonly StackPanel panel = new();
        private readonly Border border;
        private TextBox? details;
        private string body = "";
        public FrameworkElement Element => border;

        /// <summary>
        /// Maps tool names to display titles; names not listed are shown as they are.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new()
        {
            ["SystemInfo"] = "Сведения о системе", ["Devices"] = "Устройства", ["EventLog"] = "Журналы событий",
            ["Disks"] = "Диски", ["Minidumps"] = "Синие экраны", ["Startup"] = "Автозагрузка", ["Services"] = "Службы",
            ["Programs"] = "Программы", ["Security"] = "Безопасность", ["Network"] = "Сеть", ["WindowsUpdate"] = "Windows Update",
            ["Processes"] = "Нагрузка", ["ReadFile"] = "Чтение файла", ["PowerShell"] = "PowerShell",
            ["InstallDriver"] = "Установка драйвера", ["RollbackDriver"] = "Откат драйвера", ["InstallApp"] = "Установка программы",
            ["UninstallApp"] = "Удаление программы", ["RunRepair"] = "Ремонт", ["Cleanup"] = "Очистка",
            ["StartupToggle"] = "Автозагрузка", ["ServiceSet"] = "Служба", ["RestorePoint"] = "Точка восстановления",
            ["FindDriver"] = "Поиск драйвера", ["FindApp"] = "Поиск программы", ["AppUpdates"] = "Обновления программ",
            ["WebSearch"] = "Поиск в интернете", ["WebFetch"] = "Страница",
        };

        public ToolCard(string name, string arg, bool changes)
        {
            var title = Titles.GetValueOrDefault(name, name);
            head = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = App.Brush("Muted") };
            // Actions that change the system are marked ◆ in the warning colour, read-only checks
            // ⏺ in the accent colour.
            head.Inlines.Add(new System.Windows.Documents.Run(changes ? "◆ " : "⏺ ") { Foreground = App.Brush(changes ? "Warn" : "Accent") });
            head.Inlines.Add(new System.Windows.Documents.Run(title) { Foreground = App.Brush("Text"), FontWeight = FontWeights.SemiBold });
            if (arg != "") head.Inlines.Add(new System.Windows.Documents.Run("  " + MainWindow.Trim(arg, 120)));
            // The status run is always added last, because Done removes the last inline to replace
            // it.
            head.Inlines.Add(new System.Windows.Documents.Run(changes ? "  — ждёт вашего решения…" : "  …"));
            panel.Children.Add(head);
            border = new Border
            {
                BorderBrush = App.Brush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 3, 0, 3), Child = panel, Cursor = Cursors.Hand,
            };
            border.MouseLeftButtonUp += (_, _) => Toggle();
        }

        public void Done(bool ok, string summary, string text)
        {
            body = text;
            // Replaces the pending status with the outcome; an empty summary becomes "готово" or
            // "ошибка" according to ok.
            if (head.Inlines.LastInline is System.Windows.Documents.Run r) head.Inlines.Remove(r);
            head.Inlines.Add(new System.Windows.Documents.Run("  — " + (summary == "" ? (ok ? "готово" : "ошибка") : summary))
            { Foreground = App.Brush(ok ? "Muted" : "Bad") });
        }

        private void Toggle()
        {
            // Clicks do nothing until a result with a body has arrived.
            if (body == "") return;
            // A second click collapses the details.
            if (details != null) { panel.Children.Remove(details); details = null; return; }
            // Long bodies are cut to 20000 characters with a trailing "…" line; for example, a
            // 25000-character body shows its first 20000.
            details = Ui.Mono(body.Length > 20000 ? body[..20000] + "\n…" : body, 320);
            details.Margin = new Thickness(0, 6, 0, 2);
            panel.Children.Add(details);
        }
    }
}
