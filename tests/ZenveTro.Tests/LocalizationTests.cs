using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ZenveTro.Localization;

namespace ZenveTro.Tests;

internal static class TestSettingsFolder
{
    // 설정 파일은 테스트마다 임시 폴더에 쓴다 (Linux에서 ApplicationData는 XDG_CONFIG_HOME).
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zenvetro-config").FullName);
}

/// <summary>
/// L keeps the display language for the whole process, so tests that switch it must not run in
/// parallel.
/// </summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection;

[Collection("Language")]
public class LocalizationTests
{
    [Fact]
    public void Texts_follow_the_display_language_both_ways()
    {
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        L.Changed += count;
        try
        {
            L.SetEnglish(true);
            // Setting the same language again raises no Changed event. The count of 2 below is one
            // switch to English and one back.
            L.SetEnglish(true);
            var copied = 3;
            Assert.Equal("Done", L.T("완료"));
            // L.F keys an interpolated string by its shape, here "{0}개 항목 복사 완료".
            Assert.Equal("3 items copied", L.F($"{copied}개 항목 복사 완료"));
            Assert.Equal("3 items copied", L.Display("3개 항목 복사 완료"));
            // Original maps displayed English back to the Korean key.
            Assert.Equal("정리 중", L.Original(L.T("정리 중")));
            Assert.Equal("3개 항목 복사 완료", L.Original("3 items copied"));
            // Text with no English line is returned unchanged.
            Assert.Equal("알 수 없는 문장", L.T("알 수 없는 문장"));
            // The choice is saved to the settings file as "en".
            Assert.Equal("en", AppSettings.Load().DisplayLanguage);

            L.SetEnglish(false);
            Assert.Equal("완료", L.T("완료"));
            Assert.Equal("3개 항목 복사 완료", L.F($"{copied}개 항목 복사 완료"));
            Assert.Equal("3개 항목 복사 완료", L.Display("3 items copied"));
            Assert.Equal(2, changes);
        }
        finally
        {
            L.Changed -= count;
            // Korean is restored so other tests start from the default.
            L.SetEnglish(false);
        }
    }

    [Fact]
    public void Every_korean_text_given_to_L_has_an_english_line()
    {
        // en.json is read from the source tree, not the build output.
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(SourceRoot(), "Localization", "en.json")))!;
        var missing = Directory.EnumerateFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => LiteralsGivenToL(File.ReadAllText(f)))
            .Where(text => text.Any(c => c is >= '가' and <= '힣') && !english.ContainsKey(text))
            .Distinct().ToList();
        Assert.True(missing.Count == 0, "No English line for:\n" + string.Join("\n", missing.Select(m => JsonSerializer.Serialize(m, Readable))));
    }

    private static readonly JsonSerializerOptions Readable = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// CallerFilePath is the compile-time path of this file. From tests/ZenveTro.Tests, two levels
    /// up then src is the app source.
    /// </summary>
    private static string SourceRoot([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "src"));

    /// <summary>
    /// L.T / L.K / L.F / L.KF에 바로 넘긴 문자열 리터럴을 키 모양(보간식은 {0}, {1:N0} …)으로 돌려준다.
    /// </summary>
    private static IEnumerable<string> LiteralsGivenToL(string source)
    {
        // Only a literal placed right after the opening parenthesis is found; a verbatim @"…"
        // literal or a variable is not. Group 1 holds the "$" of an interpolated string.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(source, @"\bL\.(?:T|K|F|KF)\(\s*(\$?)"""))
        {
            var key = new StringBuilder();
            int i = m.Index + m.Length, hole = 0;
            var interpolated = m.Groups[1].Value == "$";
            // Scanning ends at the first quote that is not escaped.
            while (source[i] != '"')
            {
                char c = source[i++];
                if (c == '\\')
                {
                    char e = source[i++];
                    // \n, \r, \t and \0 become their characters. Any other escape keeps the
                    // escaped character, so \" gives ".
                    key.Append(e switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '0' => '\0', _ => e });
                }
                else if (interpolated && c == '{' && source[i] == '{') { key.Append("{{"); i++; }
                else if (interpolated && c == '}' && source[i] == '}') { key.Append("}}"); i++; }
                else if (interpolated && c == '{')
                {
                    // 보간식을 건너뛴다. 식 안의 문자열과 괄호는 짝을 맞춰 넘기고, 서식(:N0)만 남긴다.
                    int depth = 0, format = -1, start = i;
                    // The loop ends at the first '}' outside nested brackets or strings.
                    for (; depth > 0 || source[i] != '}'; i++)
                    {
                        // A string inside the expression is skipped whole, including escaped
                        // quotes.
                        if (source[i] == '"') { for (i++; source[i] != '"'; i++) if (source[i] == '\\') i++; }
                        else if (source[i] is '(' or '[' or '{') depth++;
                        else if (source[i] is ')' or ']' or '}') depth--;
                        else if (source[i] == ':' && depth == 0 && format < 0 && !IsTernary(source, start, i)) format = i;
                    }
                    // The format includes its colon: $"{count:N0}개" becomes "{0:N0}개".
                    key.Append('{').Append(hole++).Append(format < 0 ? "" : source[format..i]).Append('}');
                    i++;
                }
                else key.Append(c);
            }
            yield return key.ToString();
        }
    }

    // "a ? b : c" 안의 콜론은 서식이 아니다.
    private static bool IsTernary(string source, int start, int colon) => source[start..colon].Contains('?');
}
