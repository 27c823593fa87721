namespace JalvaTec;

/// <summary>
/// 전각 영숫자·기호 → 반각.
/// U+FF01–U+FF5E 와 전각 공백 → 대응하는 반각 글자와 일반 공백.
/// 한글과 이미 반각인 글자는 건드리지 않는다.
/// </summary>
internal static class TextWidth
{
    /// <summary>전각 영숫자·기호를 반각으로. 한글·반각은 그대로.</summary>
    public static string Half(string? text)
    {
        // Null comes back as an empty string.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        bool changed = false;
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c is >= '\uFF01' and <= '\uFF5E')
            {
                // The block sits 0xFEE0 above ASCII, so U+FF21 becomes U+0041 'A'.
                chars[i] = (char)(c - 0xFEE0);
                changed = true;
            }
            else if (c == '\u3000')
            {
                chars[i] = ' ';
                changed = true;
            }
        }
        // Unchanged text returns the same instance without a copy.
        return changed ? new string(chars) : text;
    }

    /// <summary>전각이 남아 있는가.</summary>
    public static bool HasFullWidth(string? text) =>
        !string.IsNullOrEmpty(text) && text.Any(c => c is >= '\uFF01' and <= '\uFF5E' or '\u3000');
}
