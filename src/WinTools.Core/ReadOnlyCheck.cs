using System.Text;
using System.Text.RegularExpressions;

namespace WinTools.Core;

/// <summary>Только ли читает команда PowerShell от ИИ (тогда она выполняется без вопроса).
/// Небольшой разбор: операторы и конвейеры, строки и here-строки, вложенные ( ), $( ), @{ }, [ ] и блоки { } —
/// каждая команда во всём этом должна быть читающей. Что разбор не понял — не «только чтение».</summary>
public static class ReadOnlyCheck
{
    private enum Mode { Code, Hash, Expr }

    private static readonly string[] Verbs = ["get-", "test-", "measure-", "select-", "where-", "sort-", "group-", "compare-", "resolve-", "convertto-", "convertfrom-", "join-", "split-"];
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "format-table", "format-list", "format-wide", "format-custom", "out-string", "out-null", "out-host", "write-output", "write-host", "start-sleep",
        "gci", "dir", "ls", "cat", "gc", "type", "gi", "gp", "gps", "ps", "gsv", "gcim", "gwmi", "gm", "gcm", "where", "?",
        "select", "sort", "ft", "fl", "measure", "group", "echo", "sls", "sleep",
        "systeminfo", "whoami", "hostname", "tasklist", "driverquery", "getmac", "netstat", "nslookup", "ping", "tracert", "pathping",
    };
    // программы, которые читают только с этими ключами
    private static readonly Dictionary<string, string[]> ArgsOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ipconfig"] = ["/all", "/displaydns"], ["route"] = ["print", "-4", "-6"], ["arp"] = ["-a", "-v"],
    };
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        { "if", "elseif", "else", "foreach", "for", "while", "do", "until", "switch", "default", "try", "catch", "finally", "trap", "break", "continue", "param", "begin", "process", "end" };
    // методы, которые ничего не меняют
    private static readonly HashSet<string> Methods = new(StringComparer.OrdinalIgnoreCase)
    {
        "tostring", "trim", "split", "substring", "replace", "tolower", "toupper", "contains", "startswith", "endswith", "indexof", "join", "format",
        "round", "floor", "ceiling", "abs", "min", "max", "gettype", "where", "exists", "isnullorempty", "getvalue", "getvaluenames", "getsubkeynames", "adddays",
    };
    private static readonly Regex Redirect = new(@"\G>>?(&[1-6]|\s*\$null(?=[\s;|)}]|$))", RegexOptions.IgnoreCase);
    private static readonly Regex HereHead = new(@"\G@(['‘’‚‛""“”„])[ \t]*(?=\r?\n)");
    private static readonly Regex SqEnd = new(@"\n[ \t]*['‘’‚‛]@"), DqEnd = new(@"\G\n[ \t]*[""“”„]@");
    private static readonly Regex Number = new(@"^\d+(\.\d+)?(e\d+)?(kb|mb|gb|tb|pb|l|d)?(\.\.|\W|$)", RegexOptions.IgnoreCase);
    private static readonly Regex Variable = new(@"^(\[\] ?)*\$(env:)?\w+ ?[-+*/%]?$", RegexOptions.IgnoreCase);

    public static bool IsReadOnly(string command)
    {
        int i = 0;
        return Scan(command, ref i, '\0', Mode.Code) && i >= command.Length;
    }

    private static bool Sq(char c) => c is '\'' or '‘' or '’' or '‚' or '‛';
    private static bool Dq(char c) => c is '"' or '“' or '”' or '„';
    private static char At(string s, int k) => k < s.Length ? s[k] : '\0';

    // Код до закрывающей скобки end (или до конца); i — за ней. Каждое звено конвейера проверяется в Element.
    private static bool Scan(string s, ref int i, char end, Mode mode)
    {
        var el = new List<string>();
        var w = new StringBuilder();
        bool piped = false; // звено после | (или && ||), а не начало оператора
        void Flush() { if (w.Length > 0) el.Add(w.ToString()); w.Clear(); }
        bool Done() { Flush(); bool ok = el.Count == 0 || Element([.. el], mode, piped); el.Clear(); return ok; }
        while (i < s.Length)
        {
            char c = s[i], n = At(s, i + 1);
            if (c == end) { i++; return Done(); }
            if (c is ')' or '}' or ']') return false;
            if (c == '`')
            {
                if (n is '\r' or '\n') { Flush(); i += n == '\r' && At(s, i + 2) == '\n' ? 3 : 2; }
                else { w.Append(c).Append(n); i += 2; }
            }
            else if (c is '\n' or ';' or '|' || c == '&' && n == '&')
            {
                bool empty = w.Length == 0 && el.Count == 0;
                if (!Done()) return false;
                piped = c is '|' or '&' || piped && empty; // перевод строки после | продолжает конвейер
                i += c == '&' || c == '|' && n == '|' ? 2 : 1;
            }
            else if (c == '&' || c == '<' && (n != '#' || w.Length > 0)) return false; // оператор вызова, чтение из файла
            else if (char.IsWhiteSpace(c) || c == ',') { Flush(); i++; }
            else if (c == '#' && w.Length == 0) { while (i < s.Length && s[i] != '\n') i++; }
            else if (c == '<') { int k = s.IndexOf("#>", i + 2); if (k < 0) return false; Flush(); i = k + 2; }
            else if (c == '>')
            {
                var m = Redirect.Match(s, i);
                if (!m.Success) return false; // вывод в файл
                if (w.Length == 1 && "*123456".Contains(w[0])) w.Clear();
                Flush(); i += m.Length;
            }
            else if (c == '=') { Flush(); el.Add("="); i++; }
            else if (Sq(c)) { if (!Single(s, ref i)) return false; w.Append("''"); }
            else if (Dq(c)) { i++; if (!Double(s, ref i, false)) return false; w.Append("''"); }
            else if (c == '@' && HereHead.Match(s, i) is { Success: true } h)
            {
                i += h.Length;
                if (Dq(h.Groups[1].Value[0])) { if (!Double(s, ref i, true)) return false; }
                else
                {
                    var e = SqEnd.Match(s, i);
                    if (!e.Success) return false;
                    i = e.Index + e.Length;
                }
                w.Append("''");
            }
            else if (c == '$' && n == '{') { int k = s.IndexOf('}', i); if (k < 0) return false; w.Append(s, i, k - i + 1); i = k + 1; }
            else if (c is '(' or '{' or '[')
            {
                string b = w.ToString();
                if (c == '(' && !(b == "" || "$@!+-*/%.]".Contains(b[^1]) || Keywords.Contains(b) || Regex.IsMatch(b, @"^-\w+$")
                    || Regex.Match(b, @"(\.|::)(\w+)$") is { Success: true } mc && Methods.Contains(mc.Groups[2].Value)))
                    return false; // вызов метода, который может что-то менять
                char close = c == '(' ? ')' : c == '{' ? '}' : ']';
                i++;
                if (!Scan(s, ref i, close, c == '[' ? Mode.Expr : c == '{' && b.EndsWith('@') ? Mode.Hash : Mode.Code)) return false;
                w.Append(c).Append(close);
            }
            else { w.Append(c); i++; }
        }
        return end == '\0' && Done();
    }

    private static bool Single(string s, ref int i)
    {
        for (i++; i < s.Length; i++)
            if (Sq(s[i])) { if (Sq(At(s, i + 1))) i++; else { i++; return true; } }
        return false;
    }

    // Строка в двойных кавычках (или here-строка): в ней $( ) — тоже код.
    private static bool Double(string s, ref int i, bool here)
    {
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '`') i += 2;
            else if (c == '$' && At(s, i + 1) == '(') { i += 2; if (!Scan(s, ref i, ')', Mode.Code)) return false; }
            else if (here && DqEnd.Match(s, i) is { Success: true } m) { i += m.Length; return true; }
            else if (!here && Dq(c)) { if (!Dq(At(s, i + 1))) { i++; return true; } i += 2; }
            else i++;
        }
        return false;
    }

    // Одно звено конвейера: присваивание переменной допустимо, команда — только читающая.
    private static bool Element(string[] t, Mode mode, bool piped)
    {
        if (mode == Mode.Expr) return true;
        int k = Array.LastIndexOf(t, "=");
        if (k >= 0)
        {
            if (mode == Mode.Code && !Variable.IsMatch(string.Join(" ", t[..k]))) return false; // запись в свойство, в файл через ${c:\..}
            t = t[(k + 1)..];
        }
        if (t.Length > 2 && t[0].StartsWith('$') && t[1].Equals("in", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        if (t.Length > 1 && t[0].ToLowerInvariant() is "return" or "throw" or "exit") t = t[1..];
        if (t.Length == 0 || !piped && Keywords.Contains(t[0])) return true;
        string cmd = t[0].ToLowerInvariant();
        if ("$([{'@!+-".Contains(cmd[0]) || Number.IsMatch(cmd)) return true; // выражение, а не команда
        if (cmd.EndsWith(".exe")) cmd = cmd[..^4];
        var args = t[1..];
        if (cmd is "foreach-object" or "foreach" or "%") return args.All(a => a == "{}" || a.StartsWith('-')); // % Kill вызывает метод
        if (ArgsOnly.TryGetValue(cmd, out var ok)) return args.All(a => ok.Contains(a, StringComparer.OrdinalIgnoreCase));
        // -Repair в любом виде: сокращённый (у test- командлетов), с :значением, с типографским тире
        if (args.Any(a => Regex.IsMatch(a, cmd.StartsWith("test-") ? @"^[-–—―]r(e(p(a(ir?)?)?)?)?(:|$)" : @"^[-–—―]repair(:|$)", RegexOptions.IgnoreCase))) return false;
        return Names.Contains(cmd) || Verbs.Any(cmd.StartsWith);
    }
}
