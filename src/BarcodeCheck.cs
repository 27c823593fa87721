using System;
using System.Linq;

namespace JalvaTec;

/// 카메라가 찍은 바코드가 '말이 되는' 번호인지 검사해요(체크섬).
/// 진짜 바코드는 끝에 그 앞 숫자로 정해지는 자리(검증숫자)가 하나 더 붙어 있어서,
/// 이걸 셈해 보면 글자를 잘못 읽은 경우를 가려낼 수 있어요.
/// 대상 규격: EAN-8 / UPC-A / EAN-13 / ITF-14.
static class BarcodeCheck {
    /// 이 문자열이 '제대로 된' 바코드 번호인가(카메라가 잘못 읽은 것인지 아닌지).
    /// 규격 길이(8·12·13·14자리)이고 끝의 검증 숫자가 맞아야 통과합니다.
    public static bool IsValid(string code) {
        var digits = Digits(code);
        int len = digits.Length;
        if (len != 8 && len != 12 && len != 13 && len != 14) return false;
        return Expected(digits) == digits[^1] - '0';
    }

    /// 체크섬으로 판단할 수 있는 길이(8·12·13·14자리)인가.
    public static bool CanCheck(string code) {
        int len = Digits(code).Length;
        return len == 8 || len == 12 || len == 13 || len == 14;
    }

    /// '바코드 번호로 볼 수 있는' 생김새인가 — 숫자와 하이픈·공백만으로 이뤄졌는가.
    /// "약 5년 보관"·"성분: ..."처럼 글자가 섞인 건 판매처가 번호란에 잘못 적은 것이라 건너뜀.
    /// 12·13·14자리는 그대로 허용, 8자리는 하이픈이 없고 체크섬이 맞거나 880으로 시작할 때만 허용.
    /// 그 밖의 자릿수는 거름.
    public static bool LooksLikeBarcode(string raw) {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return false;
        // Letters are rejected here because Digits would otherwise drop them silently.
        if (s.Any(c => !char.IsDigit(c) && c != ' ' && c != '-')) return false;
        var digits = Digits(s);
        // 12·13·14자리는 끝숫자가 틀려도 바코드로 받아 두고, 어긋난 점은 따로 알려 줍니다.
        if (digits.Length is 12 or 13 or 14) return true;
        // 8자리는 하이픈이 섞여 있으면 보관기간·성분처럼 비슷하게 생긴 글자를 번호로 잘못 적은 것이라 제외.
        if (digits.Length == 8) return !s.Contains('-') && (IsValid(digits) || digits.StartsWith("880", StringComparison.Ordinal));
        return false;
    }

    /// 이 바코드의 올바른 검증숫자(끝자리). 바코드가 아니거나 자릿수가 다르면 -1.
    public static int ExpectedCheckDigit(string code) {
        var digits = Digits(code);
        int len = digits.Length;
        if (len != 8 && len != 12 && len != 13 && len != 14) return -1;
        return Expected(digits);
    }

    /// 잘못 읽힌 바코드 문자열을 바로잡을 만한 올바른 번호를 찾아봐요(8·13·14자리만).
    /// 먼저 앞 세 자리를 880(KAN)으로 바꿔 검증숫자가 맞으면 그 번호를 채택하고,
    /// 아니면 앞 세 자리 중 한 자리만 다른 숫자로 바꿔 본 후보 가운데 검증숫자가 맞는 것이
    /// 정확히 하나일 때만 채택해서 추측으로 엉뚱한 번호를 넣지 않음. 못 찾으면 null.
    public static string SuggestFix(string code) {
        var digits = Digits(code);
        if (digits.Length != 8 && digits.Length != 13 && digits.Length != 14) return null;
        if (IsValid(digits)) return null;
        if (digits.Length >= 4) {
            // This replaces the first three digits, so the length stays the same.
            var rebased = "880" + digits.Substring(3);
            if (IsValid(rebased)) return rebased;
        }
        string found = null;
        var chars = digits.ToCharArray();
        // Only the first three positions change, and never the last digit, because the check digit
        // is what the candidates are tested against.
        for (int pos = 0; pos < Math.Min(3, chars.Length - 1); pos++) {
            var original = chars[pos];
            for (char d = '0'; d <= '9'; d++) {
                if (d == original) continue;
                chars[pos] = d;
                var candidate = new string(chars);
                if (IsValid(candidate)) {
                    // A second valid candidate makes the guess ambiguous, so no suggestion is
                    // given.
                    if (found != null && found != candidate) return null;
                    found = candidate;
                }
            }
            // Restoring the digit keeps every candidate at exactly one changed position.
            chars[pos] = original;
        }
        return found;
    }

    /// 사용자에게 보여줄 설명 — "무슨 뜻이고 어떻게 확인해야 하는지" 알려줘요
    /// (어디가 어긋난 건지도 보여줘서 고칠 수 있도록 함).
    public static string Explain(string code) {
        var digits = Digits(code);
        if (digits.Length == 0) return "";
        if (!CanCheck(digits)) return $"{digits} — 자릿수({digits.Length})가 바코드 규격(8·12·13·14)이 아닙니다. 잘못 읽었을 수 있습니다.";
        // An empty result means nothing to show, both for empty input and for a valid code.
        if (IsValid(digits)) return "";
        var fix = SuggestFix(digits);
        return $"{digits} — 성립하지 않는 바코드입니다(끝자리는 {ExpectedCheckDigit(digits)} 이어야 합니다)." + (fix != null ? " 혹시 " + fix + " 아닌가요?" : " 사진을 다시 확인해 주세요.");
    }

    // ── 내부 구현 ──

    static string Digits(string code) => new((code ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    /// 검증숫자 셈: 검증숫자를 뺀 나머지 숫자를 오른쪽(끝에서 둘째 자리)부터 3-1-3-1…로 곱해 더하고,
    /// 그 합을 10으로 나눈 나머지를 10에서 뺀다(나머지가 0이면 0).
    static int Expected(string digits) {
        int sum = 0, weight = 3;
        for (int i = digits.Length - 2; i >= 0; i--) {
            // Weights start at 3 on the digit just left of the check digit and alternate 3, 1; the
            // check digit itself is skipped.
            sum += (digits[i] - '0') * weight;
            weight = weight == 3 ? 1 : 3;
        }
        // The outer % 10 turns a remainder of 0 into 0, not 10. Example: 1234567? gives
        // 3+2+9+4+15+6+21 = 60, so 0.
        return (10 - sum % 10) % 10;
    }
}
