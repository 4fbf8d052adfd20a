/*
 * Splits source text into lines and each line into classified tokens for a preview, using
 * per-language rules built once in the static constructor. Tokenize first maps the language name
 * through the alias table. It treats diff and unknown languages as whole-line tokens. Otherwise it
 * scans each line left to right, trying open-comment or triple-string continuation, comments, XML
 * tags, strings, numbers and words in that fixed priority. The flags inBlock and triple carry an
 * unclosed block comment or triple-quoted string from one line into the next.
 */
using System.Text.RegularExpressions;

namespace WinTools.Core;

/// <summary>
/// Лёгкая подсветка синтаксиса для превью. Не полноценный парсер: токенайзер лексический,
/// покрывает ключевые слова, строки, числа, комментарии.
/// Возвращает построчный список токенов — рисовать построчно проще и быстрее (выделение, копирование).
/// </summary>
public static class Highlight
{
    /// <summary>
    /// Keyed by normalized language name; the html entry is the same record object as xml.
    /// </summary>
    private static readonly Dictionary<string, Lang> Langs = new();
    /// <summary>
    /// Keys must be lowercase because lookup happens after Normalize lowercases; names not listed
    /// pass through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Alias = new()
    {
        ["py"] = "python", ["python3"] = "python", ["cs"] = "csharp", ["c#"] = "csharp",
        ["js"] = "javascript", ["jsx"] = "javascript", ["ts"] = "typescript", ["tsx"] = "typescript",
        ["sh"] = "bash", ["shell"] = "bash", ["zsh"] = "bash", ["console"] = "bash",
        ["ps"] = "powershell", ["ps1"] = "powershell", ["pwsh"] = "powershell",
        ["yml"] = "yaml", ["c++"] = "cpp", ["h"] = "c", ["hpp"] = "cpp", ["kt"] = "kotlin",
        ["rs"] = "rust", ["golang"] = "go", ["htm"] = "html", ["xaml"] = "xml", ["csproj"] = "xml",
        ["patch"] = "diff", ["mysql"] = "sql", ["postgresql"] = "sql", ["sqlite"] = "sql",
        ["bat"] = "batch", ["cmd"] = "batch", ["dockerfile"] = "docker", ["ini"] = "ini",
        ["toml"] = "ini", ["conf"] = "ini", ["php"] = "php"
    };

    /// <summary>
    /// Anchored with ^ because it runs on raw[i..]; accepts hex with underscores or decimal with
    /// optional fraction, exponent and up to two suffix letters, so "1.5e3f", "10ul" and "100px"
    /// each match whole.
    /// </summary>
    private static readonly Regex Num = new(@"^(0x[0-9a-fA-F_]+|\d[\d_]*(\.\d+)?([eE][+-]?\d+)?[a-zA-Z]{0,2})");
    private static readonly Regex Word = new(@"^[$@\-]?[A-Za-z_][\w\-]*");
    /// <summary>
    /// Matches only a tag opener such as "&lt;div" or "&lt;/ns:tag", or a closer "&gt;" or "/&gt;";
    /// attributes and text between them fall through to the ordinary string and word rules.
    /// </summary>
    private static readonly Regex XmlTag = new(@"^</?[\w:.\-]+|^/?>");

    static Highlight()
    {
        // Shared C-family keyword base; most languages append their own words, while go, rust and
        // python use standalone lists.
        string cs = "if else for while do switch case break continue return goto default try catch finally throw new delete this true false null void static const class struct enum public private protected internal sealed abstract virtual override readonly using namespace import export from package extends implements interface var let function async await yield in of typeof instanceof is as get set";
        Langs["csharp"] = new Lang(Split(cs + " int long short byte bool char string object double float decimal uint ulong foreach lock record init required partial event delegate operator where select ref out params nameof"), "//", "/*", "*/", false);
        Langs["javascript"] = new Lang(Split(cs + " undefined super constructor debugger with"), "//", "/*", "*/", false, Backtick: true);
        Langs["typescript"] = new Lang(Split(cs + " undefined super constructor type keyof readonly declare module any number string boolean never unknown"), "//", "/*", "*/", false, Backtick: true);
        Langs["java"] = new Lang(Split(cs + " int long short byte boolean char double float final synchronized throws"), "//", "/*", "*/", false);
        Langs["kotlin"] = new Lang(Split(cs + " fun val when object companion data sealed suspend lateinit by"), "//", "/*", "*/", false);
        Langs["c"] = new Lang(Split(cs + " int long short char unsigned signed double float sizeof typedef extern register volatile include define"), "//", "/*", "*/", false);
        Langs["cpp"] = new Lang(Split(cs + " int long short char unsigned signed double float sizeof typedef extern auto template typename std nullptr constexpr include define"), "//", "/*", "*/", false);
        Langs["go"] = new Lang(Split("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var true false nil"), "//", "/*", "*/", false, Backtick: true);
        Langs["rust"] = new Lang(Split("as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait true type unsafe use where while"), "//", "/*", "*/", false);
        Langs["php"] = new Lang(Split(cs + " echo function foreach array elseif endif isset unset require include"), "//", "/*", "*/", true);
        Langs["python"] = new Lang(Split("False None True and as assert async await break class continue def del elif else except finally for from global if import in is lambda nonlocal not or pass raise return try while with yield self print"), "", null, null, true, TripleQuote: true);
        Langs["bash"] = new Lang(Split("if then else elif fi for in do done while until case esac function return local export readonly set unset echo exit source sudo cd"), "", null, null, true);
        // Keywords include "-eq" and "$true" because Word captures the leading minus or dollar;
        // the case-insensitive set makes "-EQ" match too.
        Langs["powershell"] = new Lang(Split("if else elseif foreach for while do switch function param return try catch finally throw begin process end -eq -ne -gt -lt -ge -le -like -notlike -match -notmatch -and -or -not -contains -in $true $false $null"), "", "<#", "#>", true, CaseInsensitive: true);
        Langs["batch"] = new Lang(Split("if else for in do goto call set echo exit not exist errorlevel setlocal endlocal rem"), "::", null, null, false, CaseInsensitive: true);
        Langs["sql"] = new Lang(Split("select from where and or not insert into values update set delete create table index drop alter add join left right inner outer on group by order having limit offset as distinct union all null is in like between primary key foreign references default case when then else end begin commit rollback"), "--", "/*", "*/", false, CaseInsensitive: true);
        Langs["json"] = new Lang(Split("true false null"), "", null, null, false);
        Langs["yaml"] = new Lang(Split("true false null yes no"), "", null, null, true);
        Langs["ini"] = new Lang(Split("true false"), ";", null, null, true);
        // The sixth positional argument is CaseInsensitive, so "from" is highlighted like FROM.
        Langs["docker"] = new Lang(Split("FROM RUN CMD COPY ADD ENV EXPOSE WORKDIR ENTRYPOINT ARG USER VOLUME LABEL"), "", null, null, true, true);
        Langs["css"] = new Lang(Split("important media import from to"), "", "/*", "*/", false);
        // No keywords: tags are recognised by XmlTag inside Tokenize, which checks the language
        // name rather than this record.
        Langs["xml"] = new Lang(Array.Empty<string>(), "", "<!--", "-->", false);
        Langs["html"] = Langs["xml"];
    }

    /// <summary>
    /// RemoveEmptyEntries keeps doubled spaces from adding an empty keyword.
    /// </summary>
    private static string[] Split(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    public static string Normalize(string lang)
    {
        // Null becomes an empty string; " PY " becomes "py" and then maps to "python".
        lang = (lang ?? "").Trim().ToLowerInvariant();
        return Alias.TryGetValue(lang, out var a) ? a : lang;
    }

    /// <summary>Построчный список токенов. Состояние «внутри блок-комментария/тройной строки» переходит между строками.</summary>
    public static List<List<Tok>> Tokenize(string code, string lang)
    {
        lang = Normalize(lang);
        // CRLF is collapsed first so lines do not end with a stray carriage return.
        var lines = code.Replace("\r\n", "\n").Split('\n');
        var result = new List<List<Tok>>();

        // diff: подсветка строк по префиксу
        if (lang == "diff")
        {
            // Prefix order matters: "+x" is Added, "-x" is Removed, but "+++ b/f" and "--- a/f"
            // fail the first two tests and end as Plain; "@@ -1 +1 @@" is Meta.
            foreach (var ln in lines)
                result.Add(new List<Tok> { new(ln.StartsWith("+") && !ln.StartsWith("+++") ? TokKind.Added : ln.StartsWith("-") && !ln.StartsWith("---") ? TokKind.Removed : ln.StartsWith("@@") ? TokKind.Meta : TokKind.Plain, ln) });
            return result;
        }

        // Unknown languages still yield one Plain token per line.
        if (!Langs.TryGetValue(lang, out var L))
        {
            foreach (var ln in lines) result.Add(new List<Tok> { new(TokKind.Plain, ln) });
            return result;
        }

        // Built per call so the comparer can follow the language's CaseInsensitive flag.
        var kw = new HashSet<string>(L.Keywords, L.CaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        bool inBlock = false;
        string? triple = null;
        bool xml = lang == "xml" || lang == "html";

        foreach (var raw in lines)
        {
            var b = new List<Tok>();
            // Skips empty text and appends to the previous token when kinds match, so "x = 1"
            // yields Plain "x = " then Number "1" instead of four plain pieces.
            void Add(TokKind k, string t) { if (t.Length == 0) return; if (b.Count > 0 && b[^1].Kind == k) b[^1] = b[^1] with { Text = b[^1].Text + t }; else b.Add(new Tok(k, t)); }

            int i = 0, n = raw.Length;
            while (i < n)
            {
                var rest = raw.AsSpan(i);

                // блок-комментарий
                if (inBlock)
                {
                    // If the end marker is not on this line, the rest is comment and inBlock stays
                    // true for the following line.
                    int end = raw.IndexOf(L.BlockEnd!, i, StringComparison.Ordinal);
                    if (end < 0) { Add(TokKind.Comment, raw[i..]); i = n; break; }
                    // The end marker is included in the comment token before scanning resumes
                    // after it.
                    Add(TokKind.Comment, raw[i..(end + L.BlockEnd!.Length)]); i = end + L.BlockEnd.Length; inBlock = false; continue;
                }
                if (triple != null)
                {
                    // The triple field holds the exact opening quote, so a string opened with """
                    // is not closed by '''.
                    int end = raw.IndexOf(triple, i, StringComparison.Ordinal);
                    if (end < 0) { Add(TokKind.String, raw[i..]); i = n; break; }
                    Add(TokKind.String, raw[i..(end + 3)]); i = end + 3; triple = null; continue;
                }

                // Only sets the flag without advancing i; the next iteration's inBlock branch then
                // consumes from i, so the start marker becomes part of the comment token.
                if (L.BlockStart != null && rest.StartsWith(L.BlockStart)) { inBlock = true; continue; }

                // строчный комментарий
                if (L.LineComment.Length > 0 && rest.StartsWith(L.LineComment))
                { Add(TokKind.Comment, raw[i..]); break; }
                // In bash a hash starts a comment only at line start or after whitespace, so
                // "${#arr}" stays code; other languages with this flag treat any hash outside an
                // already-consumed string as a comment.
                if (L.HashComment && raw[i] == '#' && (lang != "bash" || i == 0 || char.IsWhiteSpace(raw[i - 1])))
                {
                    // # — комментарий, но не в кавычках/числах; #include, #!/bin/...
                    if (lang == "c" || lang == "cpp") { Add(TokKind.Keyword, raw[i..]); break; }
                    Add(TokKind.Comment, raw[i..]); break;
                }
                // The position test requires i to equal the count of leading whitespace, so "rem"
                // counts only as the first word on the line.
                if (lang == "batch" && rest.Length >= 3 && rest[..3].ToString().Equals("rem", StringComparison.OrdinalIgnoreCase) && i == raw.Length - raw.TrimStart().Length)
                { Add(TokKind.Comment, raw[i..]); break; }

                // XML/HTML разметка
                if (xml)
                {
                    var m = XmlTag.Match(raw[i..]);
                    // Tag names and brackets are emitted as Keyword.
                    if (m.Success) { Add(TokKind.Keyword, m.Value); i += m.Length; continue; }
                }

                // тройные кавычки (Python)
                if (L.TripleQuote && (rest.StartsWith("\"\"\"") || rest.StartsWith("'''")))
                { triple = rest[..3].ToString(); Add(TokKind.String, triple); i += 3; continue; }

                char ch = raw[i];

                // строки
                if (ch == '"' || ch == '\'' || (ch == '`' && L.Backtick))
                {
                    int j = i + 1;
                    // A backslash skips the following character except in powershell and sql; with
                    // no closing quote the loop runs to the line end.
                    while (j < n && raw[j] != ch) { if (raw[j] == '\\' && lang != "powershell" && lang != "sql") j++; j++; }
                    // Adds one to include the closing quote and clamps to n when the string is
                    // unterminated.
                    j = Math.Min(j + 1, n);
                    Add(TokKind.String, raw[i..j]); i = j; continue;
                }

                // числа
                if (char.IsDigit(ch) && (i == 0 || !char.IsLetter(raw[i - 1]) && raw[i - 1] != '_'))
                {
                    var m = Num.Match(raw[i..]);
                    if (m.Success) { Add(TokKind.Number, m.Value); i += m.Length; continue; }
                }

                // слова (идентификаторы/ключевые слова/переменные)
                if (char.IsLetter(ch) || ch == '_' || ch == '$' || ch == '@' || (ch == '-' && lang == "powershell"))
                {
                    var m = Word.Match(raw[i..]);
                    if (m.Success && m.Length > 0)
                    {
                        var word = m.Value;
                        // «-ne», «-match» в PowerShell: минус входит в слово, только если это ключевое слово
                        if (ch == '-' && !kw.Contains(word)) { Add(TokKind.Plain, "-"); i++; continue; }
                        // Only the character right after the word is checked, so "foo(" is Func
                        // but "foo (" is not.
                        char next = i + word.Length < n ? raw[i + word.Length] : '\0';
                        // Priority runs keyword, then dollar variables in powershell, bash and php
                        // as Type, then function call, then capitalized names in the listed
                        // languages as Type.
                        TokKind kind = kw.Contains(word) ? TokKind.Keyword
                            : ch == '$' && (lang == "powershell" || lang == "bash" || lang == "php") ? TokKind.Type
                            : next == '(' ? TokKind.Func
                            : char.IsUpper(word[0]) && lang is "csharp" or "java" or "kotlin" or "typescript" or "rust" or "go" ? TokKind.Type
                            : TokKind.Plain;
                        Add(kind, word); i += word.Length; continue;
                    }
                }

                // Anything else advances one character as Plain, which Add merges into the
                // surrounding plain run.
                Add(TokKind.Plain, ch.ToString()); i++;
            }
            // Empty lines still add an empty list, so result indexes match source lines.
            result.Add(b);
        }
        return result;
    }

    /// <summary>
    /// An empty LineComment means no line comments; BlockEnd is read only after BlockStart matched,
    /// and every language here that has a BlockStart also has a BlockEnd.
    /// </summary>
    private record Lang(string[] Keywords, string LineComment, string? BlockStart, string? BlockEnd, bool HashComment,
        bool CaseInsensitive = false, bool Backtick = false, bool TripleQuote = false);
}
