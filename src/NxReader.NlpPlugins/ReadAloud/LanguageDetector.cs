namespace NxReader.NlpPlugins.ReadAloud;

/// <summary>
/// 自动语言检测工具。
/// 基于脚本类型（Unicode 范围）检测。
/// 不使用 NLP 模型，纯启发式实现。
/// </summary>
public static class LanguageDetector
{
    /// <summary>
    /// 根据文本内容推断语言 TTS 标识符。
    /// 优先级：日文假名 > 韩文 > 中文 > 阿拉伯 > 俄语 > fallback
    /// </summary>
    /// <param name="text">待检测文本</param>
    /// <param name="fallback">检测失败时的降级语言（null 表示返回 null）</param>
    /// <returns>BCP-47 语言代码，如 "zh-CN"、"ja-JP"，无法判断返回 fallback</returns>
    public static string? DetectLanguage(string? text, string? fallback = null)
    {
        // Null, empty or whitespace-only text returns fallback without scanning.
        if (string.IsNullOrWhiteSpace(text))
            return fallback;

        // Kana outranks han characters: three kanji plus two kana still gives ja-JP, because the
        // kana rule never compares against cn.
        int jpKana = 0;      // 平假名 + 片假名
        int cn = 0;          // CJK 统一表意
        int kr = 0;          // 韩文字母
        int arabic = 0;      // 阿拉伯字母
        int cyrillic = 0;    // 西里尔字母（俄语等）
        // Latin letters only break ties against Arabic and Cyrillic; no Latin language is ever
        // returned, so mostly Latin text yields fallback.
        int latin = 0;       // 拉丁字母

        // 逐字符分类
        foreach (var ch in text)
        {
            // Iterates UTF-16 code units, so characters above U+FFFF arrive as surrogates and
            // match no range; ASCII digits, spaces and punctuation are not counted.
            if (ch < 0x80)
            {
                // ASCII
                if (char.IsLetter(ch)) latin++;
                continue;
            }

            // CJK 统一表意文字 (U+4E00–U+9FFF)
            if (ch >= 0x4E00 && ch <= 0x9FFF) { cn++; continue; }
            // CJK 扩展 A (U+3400–U+4DBF)
            if (ch >= 0x3400 && ch <= 0x4DBF) { cn++; continue; }
            // CJK 兼容 (U+F900–U+FAFF)
            if (ch >= 0xF900 && ch <= 0xFAFF) { cn++; continue; }
            // 日文平假名 (U+3040–U+309F)
            if (ch >= 0x3040 && ch <= 0x309F) { jpKana++; continue; }
            // 日文片假名 (U+30A0–U+30FF)
            if (ch >= 0x30A0 && ch <= 0x30FF) { jpKana++; continue; }
            // 韩文音节 (U+AC00–U+D7AF)
            if (ch >= 0xAC00 && ch <= 0xD7AF) { kr++; continue; }
            // 韩文字母 (U+1100–U+11FF)
            if (ch >= 0x1100 && ch <= 0x11FF) { kr++; continue; }
            // 阿拉伯字母 (U+0600–U+06FF)
            if (ch >= 0x0600 && ch <= 0x06FF) { arabic++; continue; }
            // 阿拉伯补充 (U+0750–U+077F)
            if (ch >= 0x0750 && ch <= 0x077F) { arabic++; continue; }
            // 西里尔 (U+0400–U+04FF)
            if (ch >= 0x0400 && ch <= 0x04FF) { cyrillic++; continue; }
            // 拉丁扩展 (U+00C0–U+024F，带重音的拉丁字母)
            if (ch >= 0x00C0 && ch <= 0x024F) { latin++; continue; }
        }

        // 日文：有假名就是日文（即使混有汉字）
        if (jpKana > 0 && jpKana >= kr && jpKana >= arabic && jpKana >= cyrillic)
            return "ja-JP";

        // 韩文：有韩文就是韩文
        if (kr > 0 && kr >= jpKana && kr >= arabic && kr >= cyrillic)
            return "ko-KR";

        // 中文：无假名和韩文时按简体中文处理
        if (cn > 0 && cn >= arabic && cn >= cyrillic && jpKana == 0 && kr == 0)
            return "zh-CN";

        // CJK 汉字占多数
        if (cn > 0 && cn > jpKana && cn > kr && cn >= arabic && cn >= cyrillic)
            return "zh-CN";

        // Ties go to Arabic: equal Arabic and Cyrillic counts return ar.
        if (arabic > 0 && arabic >= cyrillic && arabic >= latin)
            return "ar";

        if (cyrillic > 0 && cyrillic >= latin)
            return "ru-RU";

        return fallback;
    }
}
