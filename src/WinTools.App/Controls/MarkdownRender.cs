/*
 * Turns markdown text into WPF flow content. Render clears a FlowDocument, hands the text to
 * Markdown.Parse, and converts each parsed block through the recursive Block method, which passes
 * tables to Table and inline runs to AddInlines. Fenced code becomes a bordered grid built by
 * CodeBlock: a header with a copy button that goes through Clip, and a read-only RichTextBox whose
 * tokens come from Highlight.Tokenize and are colored by TokBrush. Links open through OpenUrl, and
 * Wheel hands scrolling from the code box to its visual parent.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WinTools.Core;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Run = System.Windows.Documents.Run;
using FlowTable = System.Windows.Documents.Table;

namespace WinTools.App.Controls;

/// <summary>Markdown-ответ в FlowDocument: абзацы, заголовки, списки, таблицы, цитаты, подсвеченный код.</summary>
public static class MarkdownRenderer
{
    /// <summary>Базовый размер шрифта ответа в DIP WPF.</summary>
    public const double BaseSize = 14.5;

    /// <summary>
    /// Each call replaces the whole document content instead of appending to it. Top-level blocks
    /// start at depth 0, so top-level bulleted lists get disc markers.
    /// </summary>
    public static void Render(FlowDocument doc, string markdown)
    {
        doc.Blocks.Clear();
        foreach (var b in Markdown.Parse(markdown))
            doc.Blocks.Add(Block(b, 0));
        // Верхний отступ первого блока и нижний отступ последнего обнуляются.
        var first = doc.Blocks.FirstBlock;
        // Margin is a Thickness struct returned by a property, so one side cannot be assigned in
        // place; a new Thickness copies the other three sides unchanged.
        if (first is not null) first.Margin = new Thickness(first.Margin.Left, 0, first.Margin.Right, first.Margin.Bottom);
        var last = doc.Blocks.LastBlock;
        if (last is not null) last.Margin = new Thickness(last.Margin.Left, last.Margin.Top, last.Margin.Right, 0);
    }

    /// <summary>
    /// Depth counts list nesting only: quotes pass it through unchanged and list items add one, so
    /// it affects nothing but the bullet shape. Node types not matched here become an empty
    /// Paragraph rather than an error.
    /// </summary>
    private static Block Block(MdBlock b, int depth)
    {
        switch (b)
        {
            case MdHeading h:
            {
                // Level 1 gets 21 DIP (14.5 + 6.5), level 2 gets 18, and level 3 gets 16. Levels 4
                // and deeper keep the body size of 14.5 and stand out only by their SemiBold
                // weight.
                double size = h.Level switch { 1 => BaseSize + 6.5, 2 => BaseSize + 3.5, 3 => BaseSize + 1.5, _ => BaseSize };
                var p = new Paragraph { FontSize = size, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) };
                AddInlines(p.Inlines, h.Inlines);
                return p;
            }
            case MdParagraph par:
            {
                // 14.5 × 1.55 gives a line pitch of 22.475 DIP for body text.
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, 10), LineHeight = BaseSize * 1.55 };
                AddInlines(p.Inlines, par.Inlines);
                return p;
            }
            case MdCode c:
                return new BlockUIContainer(CodeBlock(c.Lang, c.Text)) { Margin = new Thickness(0, 4, 0, 12) };
            case MdQuote q:
            {
                var s = new Section
                {
                    BorderBrush = App.Brush("Line"), BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(12, 2, 0, 2), Margin = new Thickness(0, 0, 0, 10),
                    Foreground = App.Brush("Muted"),
                };
                // Children keep the same depth, so a list inside a top-level quote still uses disc
                // bullets. They also inherit the section's Muted foreground.
                foreach (var x in q.Blocks) s.Blocks.Add(Block(x, depth));
                return s;
            }
            case MdRule:
                return new BlockUIContainer(new Border { Height = 1, Background = App.Brush("Line"), Margin = new Thickness(0, 6, 0, 6) })
                    { Margin = new Thickness(0, 4, 0, 10) };
            case MdList l:
            {
                // Ordered lists always number in decimal from l.Start. Unordered lists alternate
                // by depth: disc at top level, circle one level down, and disc again two levels
                // down.
                var list = new System.Windows.Documents.List
                {
                    MarkerStyle = l.Ordered ? TextMarkerStyle.Decimal : depth % 2 == 0 ? TextMarkerStyle.Disc : TextMarkerStyle.Circle,
                    StartIndex = l.Start,
                    Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(22, 0, 0, 0),
                };
                foreach (var it in l.Items)
                {
                    var li = new System.Windows.Documents.ListItem();
                    bool first = true;
                    foreach (var x in it.Blocks)
                    {
                        // Item contents render one level deeper, which flips the bullet shape of
                        // any nested unordered list.
                        var bl = Block(x, depth + 1);
                        if (bl is Paragraph pp)
                        {
                            // Paragraphs inside items get 3 DIP bottom spacing instead of the 10
                            // used for ordinary paragraphs, keeping items tight.
                            pp.Margin = new Thickness(0, 0, 0, 3);
                            // The checkbox glyph appears only when the item's first block is a
                            // paragraph and Checked has a value. If the first block is something
                            // else, first is still cleared, so no glyph is drawn anywhere in that
                            // item.
                            if (first && it.Checked is { } ch)
                            {
                                var mark = new Run(ch ? "☑ " : "☐ ") { Foreground = App.Brush("Muted") };
                                // InsertBefore puts the glyph ahead of any existing text; an empty
                                // paragraph simply receives it as its only inline.
                                if (pp.Inlines.FirstInline is { } head) pp.Inlines.InsertBefore(head, mark);
                                else pp.Inlines.Add(mark);
                            }
                        }
                        else if (bl is System.Windows.Documents.List nested) nested.Margin = new Thickness(0, 2, 0, 4);
                        li.Blocks.Add(bl);
                        first = false;
                    }
                    list.ListItems.Add(li);
                }
                return list;
            }
            case MdTable t:
                return Table(t);
            default:
                return new Paragraph();
        }
    }

    private static Block Table(MdTable t)
    {
        // The column count is the widest of the header and every row, so short rows are padded
        // with empty cells. With no header and no rows it is 0, no columns are added, and the
        // width loop never divides.
        int cols = Math.Max(t.Header.Count, t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Count));
        TableCell Cell(List<MdInline> inl, bool head, int col)
        {
            var p = new Paragraph { Margin = new Thickness(0) };
            if (head) p.FontWeight = FontWeights.SemiBold;
            // Alignment entries that are missing default to left, and any value other than "right"
            // or "center" also renders left.
            string align = col < t.Align.Count ? t.Align[col] : "left";
            p.TextAlignment = align == "right" ? TextAlignment.Right : align == "center" ? TextAlignment.Center : TextAlignment.Left;
            AddInlines(p.Inlines, inl);
            // Cells draw only their right and bottom borders while the table draws top and left,
            // so neighbouring cells share single lines instead of doubled ones.
            return new TableCell(p)
            {
                Padding = new Thickness(9, 5, 9, 5), BorderBrush = App.Brush("Line"),
                BorderThickness = new Thickness(0, 0, 1, 1), Background = head ? App.Brush("Panel2") : null,
            };
        }
        var tbl = new FlowTable
        {
            CellSpacing = 0, Margin = new Thickness(0, 2, 0, 12), BorderBrush = App.Brush("Line"),
            BorderThickness = new Thickness(1, 1, 0, 0),
        };
        // Ширина колонок ~ по длине слов: короткие колонки сужаем, длинным даём перенос слов.
        var w = new double[cols];
        for (int col = 0; col < cols; col++)
        {
            int c = col;
            var cells = t.Rows.Select(r => c < r.Count ? Markdown.Plain(r[c]) : "").ToList();
            int longest = cells.Select(s => s.Length).DefaultIfEmpty(0).Max();
            // The header takes part in the longest-word measure but not in the longest-cell
            // length.
            int longestWord = cells.Append(c < t.Header.Count ? Markdown.Plain(t.Header[c]) : "")
                .SelectMany(s => s.Split(' ', '\t')).Select(word => word.Length).DefaultIfEmpty(0).Max();
            // The weight is the longest word × 3 (at least 3 characters), plus 0.4 for each
            // character by which the longest cell, capped at 60, exceeds that word. Example: a
            // 10-character word and a 50-character cell give 30 + 40 × 0.4 = 46.
            w[col] = Math.Max(longestWord, 3) * 3.0 + Math.Max(0, Math.Min(longest, 60) - longestWord) * 0.4;
        }
        double total = w.Sum();
        // Weights become star fractions of their sum, so only their ratios matter.
        foreach (double v in w) tbl.Columns.Add(new TableColumn { Width = new GridLength(v / total, GridUnitType.Star) });
        var grp = new TableRowGroup();
        tbl.RowGroups.Add(grp);
        var hr = new TableRow();
        // A header row is always emitted; columns beyond the header count get empty bold cells on
        // the Panel2 background.
        for (int col = 0; col < cols; col++) hr.Cells.Add(Cell(col < t.Header.Count ? t.Header[col] : [], true, col));
        grp.Rows.Add(hr);
        foreach (var r in t.Rows)
        {
            var tr = new TableRow();
            for (int col = 0; col < cols; col++) tr.Cells.Add(Cell(col < r.Count ? r[col] : [], false, col));
            grp.Rows.Add(tr);
        }
        return tbl;
    }

    /// <summary>
    /// Code spans become monospace 13-size runs on the InlineCode brushes, and links become
    /// clickable Hyperlinks. Everything else is split on newlines and styled by emphasis.
    /// </summary>
    public static void AddInlines(System.Windows.Documents.InlineCollection target, List<MdInline> inlines)
    {
        foreach (var i in inlines)
        {
            switch (i.Style)
            {
                case MdStyle.Code:
                    target.Add(new Run(i.Text) { FontFamily = (FontFamily)Application.Current.FindResource("MonoFont"), FontSize = 13, Background = App.Brush("InlineCode"), Foreground = App.Brush("InlineCodeText") });
                    break;
                case MdStyle.Link:
                    var link = new Hyperlink(new Run(i.Text)) { Foreground = App.Brush("Accent"), ToolTip = i.Url, Cursor = System.Windows.Input.Cursors.Hand };
                    // A null Url becomes an empty string, which OpenUrl ignores.
                    string url = i.Url ?? "";
                    link.Click += (_, _) => OpenUrl(url);
                    target.Add(link);
                    break;
                default:
                    var parts = i.Text.Split('\n');
                    for (int n = 0; n < parts.Length; n++)
                    {
                        // Перенос строки внутри абзаца — LineBreak, текст остаётся в том же абзаце.
                        if (n > 0) target.Add(new LineBreak());
                        // Empty segments add no Run, but their line breaks are still added. For
                        // example, "a\n\nb" yields a, break, break, b.
                        if (parts[n].Length == 0) continue;
                        var r = new Run(parts[n]);
                        // BoldItalic sets both weight and style, while Strike only adds the
                        // decoration.
                        if (i.Style is MdStyle.Bold or MdStyle.BoldItalic) r.FontWeight = FontWeights.SemiBold;
                        if (i.Style is MdStyle.Italic or MdStyle.BoldItalic) r.FontStyle = FontStyles.Italic;
                        if (i.Style == MdStyle.Strike) r.TextDecorations = TextDecorations.Strikethrough;
                        target.Add(r);
                    }
                    break;
            }
        }
    }

    /// <summary>Ссылка в ответе — в обозреватель, и сразу. Без предупреждения: подтверждением
    /// здесь служит клик по уже синей подчёркнутой ссылке, тот же жест, что в любом чате.</summary>
    public static void OpenUrl(string url)
    {
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        // UseShellExecute lets Windows open the address with its default handler. Failures are
        // logged instead of thrown, so a click cannot bring down the UI.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Error("ссылка не открылась", e); }
    }

    public static FrameworkElement CodeBlock(string lang, string code)
    {
        // The first row sizes to the header, and the second row takes the rest for the code.
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition());

        var border = new Border
        {
            Background = App.Brush("CodeBg"), CornerRadius = new CornerRadius(8),
            BorderBrush = App.Brush("Line"), BorderThickness = new Thickness(1), ClipToBounds = true, Child = panel,
        };
        // LastChildFill is false so the right-docked copy button keeps its natural width and the
        // language label stays at the left.
        var header = new DockPanel { Background = App.Brush("CodeHeader"), LastChildFill = false };
        header.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(lang) ? "код" : lang, Foreground = App.Brush("Muted"),
            FontSize = 12, Margin = new Thickness(12, 5, 0, 5), VerticalAlignment = VerticalAlignment.Center,
        });
        var copy = new Button { Content = "Копировать", Style = (Style)Application.Current.FindResource("Icon"), FontSize = 12, Margin = new Thickness(0, 1, 4, 1) };
        copy.Click += async (_, _) =>
        {
            // The label reports the outcome of Clip.Set, then reverts after 1.5 seconds.
            copy.Content = Clip.Set(code) ? "✓ Скопировано" : "Буфер обмена занят";
            await Task.Delay(1500);
            copy.Content = "Копировать";
        };
        DockPanel.SetDock(copy, Dock.Right);
        header.Children.Add(copy);
        panel.Children.Add(header);

        var fd = new FlowDocument
        {
            FontFamily = (FontFamily)Application.Current.FindResource("MonoFont"),
            FontSize = 13, PagePadding = new Thickness(0), Foreground = App.Brush("TkPlain"),
        };
        // BlockLineHeight forces every line to a 19.5 DIP pitch, whatever the runs on it contain.
        var para = new Paragraph { Margin = new Thickness(0), LineHeight = 19.5, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
        var lines = Highlight.Tokenize(code, lang);
        int longest = 0;
        // A LineBreak goes between lines, never after the last one, so no trailing blank line
        // appears. len counts the characters on each line.
        for (int n = 0; n < lines.Count; n++)
        {
            if (n > 0) para.Inlines.Add(new System.Windows.Documents.LineBreak());
            int len = 0;
            foreach (var t in lines[n])
            {
                var r = new Run(t.Text) { Foreground = TokBrush(t.Kind) };
                if (t.Kind == TokKind.Added) r.Background = App.Brush("DiffAddBg");
                if (t.Kind == TokKind.Removed) r.Background = App.Brush("DiffDelBg");
                if (t.Kind == TokKind.Comment) r.FontStyle = FontStyles.Italic;
                para.Inlines.Add(r);
                len += t.Text.Length;
            }
            longest = Math.Max(longest, len);
        }
        fd.Blocks.Add(para);
        // PageWidth по самой длинной строке: при WordWrap FlowDocument переносит по ней,
        // и хвост строки становится невидим, а горизонтальный скролл не срабатывает.
        fd.PageWidth = Math.Max(200, longest * 7.4 + 30);
        // The vertical scrollbar is disabled so the box grows to the full code height. Horizontal
        // scrolling relies on the PageWidth set above, and the transparent caret hides the cursor
        // while selection still works.
        var rtb = new RichTextBox
        {
            Document = fd, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Padding = new Thickness(10, 8, 10, 8),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            SelectionBrush = App.Brush("Accent"), Foreground = App.Brush("TkPlain"),
            CaretBrush = Brushes.Transparent,
        };
        // RichTextBox забирает колесо себе, а не ленте: передаём его выше.
        Wheel.Bubble(rtb);
        Grid.SetRow(rtb, 1);
        panel.Children.Add(rtb);
        return border;
    }

    /// <summary>
    /// Maps each token kind to a theme brush; Plain and any unlisted kind use TkPlain.
    /// </summary>
    private static System.Windows.Media.Brush TokBrush(TokKind k) => k switch
    {
        TokKind.Keyword => App.Brush("TkKeyword"), TokKind.String => App.Brush("TkString"),
        TokKind.Comment => App.Brush("TkComment"), TokKind.Number => App.Brush("TkNumber"),
        TokKind.Type => App.Brush("TkType"), TokKind.Func => App.Brush("TkFunc"),
        TokKind.Meta => App.Brush("TkMeta"), TokKind.Added => App.Brush("TkAdded"),
        TokKind.Removed => App.Brush("TkRemoved"),
        _ => App.Brush("TkPlain"),
    };
}

/// <summary>Колесо в элементах, которые сами не прокручивают ленту (например, код-блок в чате),
/// передаётся родителю: иначе лента под указателем застывает.</summary>
public static class Wheel
{
    /// <summary>
    /// The original wheel event is marked handled so the element does not scroll itself. A fresh
    /// MouseWheel event with the same delta is then raised on the visual parent and bubbles up from
    /// there. Events already handled are left alone, and with no UIElement parent the wheel is
    /// simply swallowed.
    /// </summary>
    public static void Bubble(UIElement el) => el.PreviewMouseWheel += (s, e) =>
    {
        if (e.Handled) return;
        e.Handled = true;
        if (VisualTreeHelper.GetParent((DependencyObject)s) is not UIElement parent) return;
        var ev = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = s };
        parent.RaiseEvent(ev);
    };
}

/// <summary>Копирование с повтором: буфер обмена Windows бывает кратковременно занят,
/// и голый SetText тогда бросает исключение.</summary>
public static class Clip
{
    public static bool Set(string text)
    {
        // Up to five attempts, with a 40 ms pause after each COMException, block the calling
        // thread for about 200 ms at worst before returning false. Exceptions of other types are
        // not caught here.
        for (int i = 0; i < 5; i++)
        {
            try { System.Windows.Clipboard.SetText(text); return true; }
            catch (COMException) { Thread.Sleep(40); }
        }
        return false;
    }
}
