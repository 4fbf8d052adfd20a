namespace WinTools.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Light-weight markdown → block/inline parser used by the chat view.
///
/// Pure UI/data concern, no Windows APIs. A renderer walks the blocks;
/// it never has to reason about syntax.
/// </summary>
public enum MdStyle { Text, Bold, Italic, BoldItalic, Code, Strike, Link }

public enum TokKind { Plain, Keyword, String, Comment, Number, Type, Func, Punct, Added, Removed, Meta }

/// <summary>Токен подсветки: вид и текст.</summary>
public record Tok(TokKind Kind, string Text);

public record struct MdInline(MdStyle Style, string Text, string? Url);

public abstract record MdBlock;
public sealed record MdParagraph(List<MdInline> Inlines) : MdBlock;
public sealed record MdHeading(int Level, List<MdInline> Inlines) : MdBlock;
public sealed record MdCode(string? Lang, string Text, bool Closed) : MdBlock;
public sealed record MdQuote(List<MdBlock> Blocks) : MdBlock;
public sealed record MdList(bool Ordered, int Start, List<MdListItem> Items) : MdBlock;
public sealed record MdListItem(List<MdBlock> Blocks, bool? Checked);
public sealed record MdTable(List<List<MdInline>> Header, List<List<List<MdInline>>> Rows, List<string>? Align) : MdBlock;
public sealed record MdRule() : MdBlock;

/// <summary>
/// Block structure is line-based; inline markup is a small precedence parser.
/// </summary>
public static class Markdown
{
    // ─── blocks ────────────────────────────────────────────────────────────

    static readonly Regex Fence = new(@"^(\s{0,3})(`{3,}|~{3,})\s*([^\s`]*)");
    static readonly Regex HeadingRe = new(@"^\s{0,3}(#{1,6})\s+(.*?)\s*#*\s*$");
    static readonly Regex RuleRe = new(@"^\s{0,3}([-*_])(\s*\1){2,}\s*$");
    static readonly Regex Bullet = new(@"^(\s*)([-*+])\s+(.*)$");
    static readonly Regex Ordered = new(@"^(\s*)(\d{1,9})[.)]\s+(.*)$");
    static readonly Regex TableSep = new(@"^\s*\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?\s*$");
    static readonly Regex AutoLink = new(@"https?://[^\s<>()\[\]""'`]+[^\s<>()\[\]""'`.,;:!?»)]");

    public static List<MdBlock> Parse(string text)
        => ParseLines((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));

    static List<MdBlock> ParseLines(string[] lines)
    {
        var blocks = new List<MdBlock>();
        var para = new List<string>();
        void FlushPara()
        {
            if (para.Count == 0) return;
            blocks.Add(new MdParagraph(Inline(string.Join("\n", para.Select(l => l.Trim())))));
            para.Clear();
        }

        int i = 0;
        while (i < lines.Length)
        {
            string line = lines[i];

            // fenced code
            var fence = Fence.Match(line);
            if (fence.Success)
            {
                FlushPara();
                string marker = fence.Groups[2].Value;
                int indent = fence.Groups[1].Value.Length;
                string lang = fence.Groups[3].Value.Trim().ToLowerInvariant();
                var code = new StringBuilder();
                i++;
                bool closed = false;
                while (i < lines.Length)
                {
                    string l = lines[i].TrimStart();
                    if (l.StartsWith(marker) && l.Trim().Trim(marker[0]).Length == 0)
                    {
                        closed = true;
                        i++;
                        break;
                    }
                    // strip up to the fence's own indentation
                    string raw = lines[i];
                    int cut = 0;
                    while (cut < indent && cut < raw.Length && raw[cut] == ' ') cut++;
                    if (code.Length > 0) code.Append('\n');
                    code.Append(raw.AsSpan(cut));
                    i++;
                }
                blocks.Add(new MdCode(lang, code.ToString(), closed));
                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                FlushPara();
                i++;
                continue;
            }

            var h = HeadingRe.Match(line);
            if (h.Success)
            {
                FlushPara();
                blocks.Add(new MdHeading(h.Groups[1].Value.Length, Inline(h.Groups[2].Value)));
                i++;
                continue;
            }

            if (RuleRe.IsMatch(line) && (para.Count == 0 || !line.Trim().StartsWith('-')))
            {
                FlushPara();
                blocks.Add(new MdRule());
                i++;
                continue;
            }
            // A bare "---" under the paragraph being built is the markdown
            // setext heading underline.
            if (RuleRe.IsMatch(line) && para.Count > 0 && line.Trim().StartsWith('-'))
            {
                blocks.Add(new MdHeading(2, Inline(string.Join(" ", para.Select(l => l.Trim())))));
                para.Clear();
                i++;
                continue;
            }

            // table: a header row immediately followed by a |---|---| separator
            if (line.Contains('|') && i + 1 < lines.Length && TableSep.IsMatch(lines[i + 1]))
            {
                FlushPara();
                var header = Cells(line);
                var align = Cells(lines[i + 1]).Select(c => c.StartsWith(':') && c.EndsWith(':') ? "center" : c.EndsWith(':') ? "right" : "left").ToList();
                i += 2;
                var rows = new List<List<List<MdInline>>>();
                while (i < lines.Length && lines[i].Contains('|') && !string.IsNullOrWhiteSpace(lines[i]))
                {
                    rows.Add(Cells(lines[i]).Select(Inline).ToList());
                    i++;
                }
                blocks.Add(new MdTable(header.Select(Inline).ToList(), rows, align));
                continue;
            }

            if (line.TrimStart().StartsWith('>'))
            {
                FlushPara();
                var inner = new List<string>();
                while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
                {
                    string t = lines[i].TrimStart()[1..];
                    inner.Add(t.StartsWith(' ') ? t[1..] : t);
                    i++;
                }
                blocks.Add(new MdQuote(ParseLines(inner.ToArray())));
                continue;
            }

            // A bullet line always starts a list; a numbered line inside a
            // paragraph only does so when it is numbered 1.
            var bm = Bullet.Match(line);
            var om = Ordered.Match(line);
            if (bm.Success || om.Success)
            {
                bool startsList = para.Count == 0 || bm.Success || om.Groups[2].Value == "1";
                if (startsList)
                {
                    FlushPara();
                    blocks.Add(ParseList(lines, ref i));
                    continue;
                }
            }

            para.Add(line);
            i++;
        }
        FlushPara();
        return blocks;
    }

    static MdList ParseList(string[] lines, ref int i)
    {
        var first = Bullet.Match(lines[i]);
        bool ordered = !first.Success;
        var m = ordered ? Ordered.Match(lines[i]) : first;
        int baseIndent = m.Groups[1].Value.Length;
        int start = ordered && int.TryParse(m.Groups[2].Value, out int n) ? n : 1;

        var items = new List<MdListItem>();
        while (i < lines.Length)
        {
            var cur = ordered ? Ordered.Match(lines[i]) : Bullet.Match(lines[i]);
            if (!cur.Success || cur.Groups[1].Value.Length != baseIndent) break;

            int contentCol = cur.Groups[0].Value.Length - cur.Groups[3].Value.Length;
            var body = new List<string> { cur.Groups[3].Value };
            i++;
            // a continuation is any following line indented deeper than the
            // marker (a nested list counts)
            while (i < lines.Length)
            {
                string raw = lines[i];
                if (string.IsNullOrWhiteSpace(raw))
                {
                    // a blank line continues the item only if the next line is
                    // indented deeper than the marker; otherwise it ends the item
                    if (i + 1 < lines.Length && Indent(lines[i + 1]) > baseIndent && !string.IsNullOrWhiteSpace(lines[i + 1]))
                    {
                        body.Add("");
                        i++;
                        continue;
                    }
                    break;
                }
                int ind = Indent(raw);
                if (ind > baseIndent)
                {
                    body.Add(raw.Length >= contentCol && ind >= contentCol ? raw[contentCol..] : raw.TrimStart());
                    i++;
                    continue;
                }
                if (Bullet.IsMatch(raw) || Ordered.IsMatch(raw) || Fence.IsMatch(raw) || HeadingRe.IsMatch(raw) || raw.TrimStart().StartsWith('>'))
                    break;
                // lazy continuation: an unindented line of prose still belongs to the item
                body.Add(raw.Trim());
                i++;
            }

            bool? check = null;
            if (body[0].StartsWith("[ ] ")) { check = false; body[0] = body[0][4..]; }
            else if (body[0].StartsWith("[x] ", StringComparison.OrdinalIgnoreCase)) { check = true; body[0] = body[0][4..]; }

            items.Add(new MdListItem(ParseLines(body.ToArray()), check));

            // a blank line between items at the list's own indent doesn't end the list
            if (i < lines.Length && string.IsNullOrWhiteSpace(lines[i]) && i + 1 < lines.Length)
            {
                var nm = ordered ? Ordered.Match(lines[i + 1]) : Bullet.Match(lines[i + 1]);
                if (nm.Success && nm.Groups[1].Value.Length == baseIndent)
                {
                    i++;
                }
            }
        }
        return new MdList(ordered, start, items);
    }

    /// <summary>Width of a line's leading whitespace, tabs as four columns.</summary>
    static int Indent(string l)
    {
        int n = 0;
        foreach (char c in l)
        {
            if (c == ' ') n++;
            else if (c == '\t') n += 4;
            else break;
        }
        return n;
    }

    /// <summary>Split a table row into cells, honouring \| escapes and leaving
    /// pipes that sit inside inline code alone.</summary>
    static List<string> Cells(string line)
    {
        string s = line.Trim();
        if (s.StartsWith('|')) s = s[1..];
        if (s.EndsWith('|') && !s.EndsWith("\\|")) s = s[..^1];
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool code = false;
        for (int k = 0; k < s.Length; k++)
        {
            char ch = s[k];
            if (ch == '\\' && k + 1 < s.Length && s[k + 1] == '|') { cur.Append('|'); k++; continue; }
            if (ch == '`') code = !code;
            if (ch == '|' && !code)
            {
                cells.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else cur.Append(ch);
        }
        cells.Add(cur.ToString().Trim());
        return cells;
    }

    // ─── inlines ───────────────────────────────────────────────────────────

    public static List<MdInline> Inline(string s)
    {
        var res = new List<MdInline>();
        var text = new StringBuilder();
        void Flush() { if (text.Length > 0) { AddText(res, text.ToString()); text.Clear(); } }

        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];

            // a backslash makes the following markup character literal
            if (c == '\\' && i + 1 < s.Length && "\\`*_{}[]()#+-.!|~>".Contains(s[i + 1]))
            { text.Append(s[i + 1]); i += 2; continue; }

            // code span
            if (c == '`')
            {
                int run = 0;
                while (i + run < s.Length && s[i + run] == '`') run++;
                string fence = new('`', run);
                int end = s.IndexOf(fence, i + run, StringComparison.Ordinal);
                if (end > 0)
                {
                    Flush();
                    res.Add(new MdInline(MdStyle.Code, s.Substring(i + run, end - i - run).Trim(), null));
                    i = end + run;
                    continue;
                }
            }

            // [text](url)
            if (c == '[')
            {
                int close = s.IndexOf("](", i + 1, StringComparison.Ordinal);
                if (close > i)
                {
                    int paren = s.IndexOf(')', close + 2);
                    if (paren > close && !s.Substring(i + 1, close - i - 1).Contains('\n'))
                    {
                        Flush();
                        string url = s.Substring(close + 2, paren - close - 2).Trim().Split(' ')[0];
                        res.Add(new MdInline(MdStyle.Link, s.Substring(i + 1, close - i - 1), url));
                        i = paren + 1;
                        continue;
                    }
                }
            }

            // bare URL
            if (c == 'h' && (i == 0 || !char.IsLetterOrDigit(s[i - 1])))
            {
                var m = AutoLink.Match(s, i);
                if (m.Success && m.Index == i)
                {
                    Flush();
                    res.Add(new MdInline(MdStyle.Link, m.Value, m.Value));
                    i += m.Length;
                    continue;
                }
            }

            // emphasis / strike
            if (c is '*' or '_' or '~')
            {
                int run = 0;
                while (i + run < s.Length && s[i + run] == c) run++;
                if (c == '~' && run != 2) { text.Append(s, i, run); i += run; continue; }
                int use = Math.Min(run, 3);
                string mark = new(c, use);

                // opening marker must be followed by non-space, and intraword
                // underscores (or a bare asterisk digit run like "2*3*4") don't count
                bool open = i + run < s.Length && !char.IsWhiteSpace(s[i + run]);
                bool intra = (c == '_' && i > 0 && char.IsLetterOrDigit(s[i - 1]))
                          || (c == '*' && i > 0 && char.IsDigit(s[i - 1]) && i + run < s.Length && char.IsDigit(s[i + run]));

                if (open && !intra)
                {
                    int end = FindClose(s, mark, i + use);
                    if (end > 0)
                    {
                        Flush();
                        string body = s.Substring(i + use, end - i - use);
                        var style = c == '~' ? MdStyle.Strike : use == 3 ? MdStyle.BoldItalic : use == 2 ? MdStyle.Bold : MdStyle.Italic;
                        foreach (var inner in Inline(body))
                            res.Add(inner with
                            {
                                Style = inner.Style == MdStyle.Text ? style
                                      : inner.Style == MdStyle.Italic && style == MdStyle.Bold ? MdStyle.BoldItalic
                                      : inner.Style == MdStyle.Bold && style == MdStyle.Italic ? MdStyle.BoldItalic
                                      : inner.Style
                            });
                        i = end + use;
                        continue;
                    }
                }
                text.Append(s, i, run);
                i += run;
                continue;
            }

            text.Append(c);
            i++;
        }
        Flush();
        return res;
    }

    static int FindClose(string s, string mark, int from)
    {
        int at = from;
        while (true)
        {
            int j = s.IndexOf(mark, at, StringComparison.Ordinal);
            if (j < 0) return -1;
            bool cl = j > from && !char.IsWhiteSpace(s[j - 1]);
            int after = j + mark.Length;
            // the marker found is followed by the same char, i.e. it is part
            // of a longer run
            bool tail = after < s.Length && s[after] == mark[0];
            // accept the earliest closer that is not part of a longer run
            if (cl && !tail) return j;
            if (cl && tail && mark.Length == 1) { at = after + 1; continue; }
            at = j + 1;
        }
    }

    /// <summary>Append, merging with a preceding plain-text run so the renderer
    /// sees one TextRun per stretch of prose instead of one per character group.</summary>
    static void AddText(List<MdInline> res, string t)
    {
        if (res.Count > 0 && res[^1].Style == MdStyle.Text)
            res[^1] = new MdInline(MdStyle.Text, res[^1].Text + t, null);
        else
            res.Add(new MdInline(MdStyle.Text, t, null));
    }

    /// <summary>Plain-text projection of a run of inlines.</summary>
    public static string Plain(List<MdInline> inl) => string.Concat(inl.Select(x => x.Text));
}
