/*
 * Formats typed business numbers and phone numbers into dash-separated digit groups and keeps the
 * caret steady while the user types. Both formatters reduce the input to ASCII digits through
 * Digits, cap its length, and then choose a dash layout from the digit count. Attach runs a
 * formatter on every TextChanged of a TextBox. It restores the caret by counting the digits in
 * front of it and then finding that same digit in the new text with CaretAfterDigits.
 */
namespace JalvaTec;

// 입력창 자릿수 포맷.
internal static class InputFormat
{
    // 사업자번호: 3-2-5 / 전화: 02 → 2-3(4)-4, 그 외 3-3(4)-4, 15xx·16xx·18xx 8자리 → 4-4
    private static string Digits(string s) =>
        new([.. (s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit)]);

    public static string BusinessNumber(string raw)
    {
        string d = Digits(raw);
        // Extra digits are cut off, so at most 10 remain; for example "1234567890" becomes
        // "123-45-67890".
        if (d.Length > 10) d = d[..10];
        return d.Length switch
        {
            <= 3 => d,
            <= 5 => d[..3] + "-" + d[3..],
            _ => $"{d[..3]}-{d[3..5]}-{d[5..]}",
        };
    }

    public static string Phone(string raw)
    {
        string d = Digits(raw);
        if (d.Length == 0) return "";
        if (d.Length > 11) d = d[..11];
        // This is checked before the 02 rule, so "15881234" becomes "1588-1234"; any other 8-digit
        // number falls through to the general layout.
        if (d.Length == 8 && (d.StartsWith("15") || d.StartsWith("16") || d.StartsWith("18")))
            return d[..4] + "-" + d[4..];
        if (d.StartsWith("02"))
        {
            return d.Length switch
            {
                <= 2 => d,
                <= 5 => d[..2] + "-" + d[2..],
                <= 9 => $"{d[..2]}-{d[2..^4]}-{d[^4..]}",
                _ => $"{d[..2]}-{d.Substring(2, 4)}-{d.Substring(6, 4)}",
            };
        }
        return d.Length switch
        {
            <= 3 => d,
            <= 7 => d[..3] + "-" + d[3..],
            <= 10 => $"{d[..3]}-{d[3..^4]}-{d[^4..]}",
            _ => $"{d[..3]}-{d.Substring(3, 4)}-{d.Substring(7, 4)}",
        };
    }

    // 입력 때마다 포맷하고, 커서는 "앞쪽 숫자 개수"로 옮겨 놓아 자릿수 변경에도 안 튄다.
    // 쓸 수 없는 글자(한글 등)를 넣어도 입력되지 않는다.
    public static void Attach(TextBox box, Func<string, string> formatter)
    {
        // Setting box.Text below raises TextChanged again, and the guard makes that nested call
        // return at once.
        bool guard = false;
        // Holds the text after the last formatting, which is compared with the new text to spot a
        // deletion that removed only a dash.
        string last = box.Text;
        box.TextChanged += (_, _) =>
        {
            if (guard) return;
            guard = true;
            try
            {
                string raw = box.Text;
                int caret = Math.Clamp(box.SelectionStart, 0, raw.Length);
                // 구분자 한 글자만 지워진 경우(Backspace/Delete) 그 앞의 숫자를 대신 지운다.
                if (raw.Length == last.Length - 1 && caret < last.Length && !char.IsDigit(last[caret])
                    && Digits(raw) == Digits(last) && raw == last.Remove(caret, 1))
                {
                    // Example: last is "010-1234" and Backspace removes the dash at index 3,
                    // giving "0101234" with the caret at 3; the digit at index 2 is removed
                    // instead, giving "011234" with the caret at 2.
                    int deleteAt = caret - 1;
                    while (deleteAt >= 0 && !char.IsDigit(raw[deleteAt]))
                        deleteAt--;
                    if (deleteAt >= 0)
                    {
                        raw = raw.Remove(deleteAt, 1);
                        caret = deleteAt;
                    }
                }
                // Digits are counted rather than characters, so dashes that the formatter adds or
                // removes do not move the caret.
                int digitsBefore = raw[..caret].Count(char.IsDigit);
                string formatted = formatter(raw);
                if (formatted != box.Text) box.Text = formatted;
                box.SelectionStart = CaretAfterDigits(formatted, digitsBefore);
                last = box.Text;
            }
            finally { guard = false; }
        };
    }

    internal static int CaretAfterDigits(string formatted, int n)
    {
        if (n <= 0) return 0;
        int seen = 0;
        for (int i = 0; i < formatted.Length; i++)
            if (char.IsDigit(formatted[i]) && ++seen == n) return i + 1;
        return formatted.Length;
    }
}
