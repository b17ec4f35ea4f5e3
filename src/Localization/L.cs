using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenveTro.Localization;

/// <summary>
/// 표시 언어. 한국어 문장이 키이고 영어 문장은 내장된 en.json(한국어 → 영어)에서 읽는다.
/// 파일에 없는 문장은 한국어로 보인다.
/// </summary>
public static class L
{
    private static readonly Dictionary<string, string> English = Load();
    private static readonly Dictionary<string, string> Korean =
        English.GroupBy(p => p.Value, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:[,:][^}]*)?\}", RegexOptions.Compiled);
    private static readonly Dictionary<string, Regex> Patterns = new(StringComparer.Ordinal);

    public static bool IsEnglish { get; private set; } = AppSettings.Config.DisplayLanguage == "en";

    public static event EventHandler? Changed;

    /// <summary>표시 언어를 바꾸고 저장한다. 바뀐 경우에만 Changed가 한 번 발생한다.</summary>
    public static void SetEnglish(bool english)
    {
        if (IsEnglish == english) return;
        IsEnglish = english;
        AppSettings.Config.DisplayLanguage = english ? "en" : "ko";
        AppSettings.SaveConfig();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static string T(string text) => IsEnglish && English.TryGetValue(text, out var en) ? en : text;

    public static string K(string text) => text;

    public static string F(FormattableString text) =>
        string.Format(T(text.Format), text.GetArguments());

    public static string KF(FormattableString text) => text.ToString();

    public static string C(string first, string second) => first + second;

    /// <summary>저장된 키나 메시지를 지금의 표시 언어로 바꾼다.</summary>
    public static string Display(string text) => IsEnglish ? Translate(text, English) : Original(text);

    /// <summary>표시된 문장을 한국어 키로 되돌린다.</summary>
    public static string Original(string text) => Translate(text, Korean);

    private static string Translate(string text, Dictionary<string, string> map)
    {
        if (map.TryGetValue(text, out var exact)) return exact;
        // 한글이 없는 글자(파일 이름, 숫자 등)는 한국어 키에 맞을 수 없다.
        if (ReferenceEquals(map, English) && !text.Any(c => c is >= '가' and <= '힣')) return text;
        foreach (var (from, to) in map)
        {
            if (!from.Contains('{')) continue;
            var match = PatternOf(from).Match(text);
            if (!match.Success) continue;
            var values = Enumerable.Range(1, match.Groups.Count - 1).Select(i => (object)match.Groups[i].Value).ToArray();
            var order = Placeholder.Matches(from).Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            var args = new object[order.Length == 0 ? 0 : order.Max() + 1];
            for (var i = 0; i < order.Length; i++) args[order[i]] = values[i];
            try { return string.Format(to, args); } catch (FormatException) { }
        }
        return text;
    }

    private static Regex PatternOf(string format)
    {
        lock (Patterns)
        {
            if (Patterns.TryGetValue(format, out var regex)) return regex;
            var body = string.Concat(Placeholder.Split(format).Select((part, i) =>
                // Split는 캡처한 자리 번호도 돌려주므로 홀수 칸은 자리값이다.
                i % 2 == 1 ? "(.*?)" : Regex.Escape(part.Replace("{{", "{").Replace("}}", "}"))));
            return Patterns[format] = new Regex("^" + body + "$", RegexOptions.Singleline);
        }
    }

    private static Dictionary<string, string> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenveTro.Localization.en.json");
        return stream == null
            ? new(StringComparer.Ordinal)
            : new(JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [], StringComparer.Ordinal);
    }
}
