using WinTools.Core;

namespace WinTools.Core.Tests;

public class MarkdownTests
{
    [Fact]
    public void ParsesBlocksAndInlines()
    {
        var blocks = Markdown.Parse(string.Join("\n",
            "# Итог",
            "Диски",
            "---",
            "- [x] готово",
            "- список",
            "  - вложенный",
            "",
            "| Имя | Размер |",
            "|:---|---:|",
            "| C: | 10 |",
            "",
            "```PowerShell",
            "Get-Volume",
            "```",
            "> цитата",
            "",
            "**жирно** *курсив* `код` [сайт](https://a.example) и https://b.example/x."));

        var (h1, h2) = (Assert.IsType<MdHeading>(blocks[0]), Assert.IsType<MdHeading>(blocks[1]));
        Assert.Equal((1, "Итог"), (h1.Level, Markdown.Plain(h1.Inlines)));
        Assert.Equal((2, "Диски"), (h2.Level, Markdown.Plain(h2.Inlines)));

        var list = Assert.IsType<MdList>(blocks[2]);
        Assert.False(list.Ordered);
        Assert.Equal(true, list.Items[0].Checked);
        Assert.Null(list.Items[1].Checked);
        var nested = Assert.IsType<MdList>(list.Items[1].Blocks[1]);
        Assert.Equal("вложенный", Markdown.Plain(Assert.IsType<MdParagraph>(nested.Items[0].Blocks[0]).Inlines));

        var table = Assert.IsType<MdTable>(blocks[3]);
        Assert.Equal(["left", "right"], table.Align!);
        Assert.Equal("10", Markdown.Plain(table.Rows[0][1]));

        Assert.Equal(new MdCode("powershell", "Get-Volume", true), blocks[4]);
        Assert.Equal(new MdCode("", "ещё пишется", false), Markdown.Parse("```\nещё пишется").Single()); // ответ ещё идёт
        Assert.Equal("цитата", Markdown.Plain(Assert.IsType<MdParagraph>(Assert.IsType<MdQuote>(blocks[5]).Blocks[0]).Inlines));

        var inl = Assert.IsType<MdParagraph>(blocks[6]).Inlines.Where(i => i.Style != MdStyle.Text).ToList();
        Assert.Equal([
            new(MdStyle.Bold, "жирно", null), new(MdStyle.Italic, "курсив", null), new(MdStyle.Code, "код", null),
            new(MdStyle.Link, "сайт", "https://a.example"), new(MdStyle.Link, "https://b.example/x", "https://b.example/x")], inl);
    }
}

public class HighlightTests
{
    static List<(TokKind, string)> Line(string code, string lang, int n = 0) =>
        Highlight.Tokenize(code, lang)[n].Select(t => (t.Kind, t.Text)).ToList();

    [Fact]
    public void CSharpLine()
    {
        var t = Line("var s = new Dictionary(\"a\", 42); // итог", "cs");
        Assert.Contains((TokKind.Keyword, "var"), t);
        Assert.Contains((TokKind.Keyword, "new"), t);
        Assert.Contains((TokKind.Func, "Dictionary"), t);
        Assert.Contains((TokKind.String, "\"a\""), t);
        Assert.Contains((TokKind.Number, "42"), t);
        Assert.Equal((TokKind.Comment, "// итог"), t[^1]);
        Assert.Contains((TokKind.Type, "Guid"), Line("Guid g;", "csharp"));
    }

    [Fact]
    public void DiffLines()
    {
        var lines = Highlight.Tokenize("@@ -1 +1 @@\n-old\n+new\n same", "diff");
        Assert.Equal([TokKind.Meta, TokKind.Removed, TokKind.Added, TokKind.Plain], lines.Select(l => l[0].Kind));
    }

    [Fact]
    public void PythonTripleQuoteSpansLines()
    {
        var lines = Highlight.Tokenize("s = \"\"\"раз\nдва\"\"\" + x", "py");
        Assert.Equal((TokKind.String, "\"\"\"раз"), (lines[0][^1].Kind, lines[0][^1].Text));
        Assert.Equal((TokKind.String, "два\"\"\""), (lines[1][0].Kind, lines[1][0].Text));
        Assert.Equal(TokKind.Plain, lines[1][^1].Kind);
    }

    [Fact]
    public void PowerShellOperator()
    {
        var t = Line("if ($a -eq 1) { $b-1 }", "ps1");
        Assert.Contains((TokKind.Keyword, "-eq"), t);
        Assert.Contains((TokKind.Type, "$a"), t);
        Assert.DoesNotContain(t, x => x.Item2 == "-1");
    }
}
