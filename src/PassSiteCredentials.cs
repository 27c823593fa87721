using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>누리집(naqs.go.kr) 로그인 정보 — ID는 평문, 비밀번호는 Windows DPAPI(현재 사용자)로 암호화해 settings에 보관.</summary>
static class PassSiteCredentials
{
    public const string IdSetting = "pass.site_id";
    public const string PwSetting = "pass.site_pw";
    public const string AutoLoginSetting = "pass.auto_login";     // "1"=앱 로그인 상태일 때 자동 채우기
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BaroJangbu.PassSite.v1");
    private const string EncPrefix = "dpapi:";

    /// <summary>자동 입력 대상 — 차량 물품 신청을 여는 누리집 로그인 화면.</summary>
    public const string LoginUrl = "https://www.naqs.go.kr/pass/frmprd/member/Login.do";

    public static void Save(AppDb db, string id, string password)
    {
        db.SaveSetting(IdSetting, (id ?? "").Trim());
        string pw = password ?? "";
        if (pw.Length == 0)
        {
            db.SaveSetting(PwSetting, "");
            return;
        }
        try
        {
            // Entropy and CurrentUser scope must stay the same as in LoadPassword. Changing either
            // makes passwords already stored undecryptable, and LoadPassword then returns "".
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), Entropy, DataProtectionScope.CurrentUser);
            db.SaveSetting(PwSetting, EncPrefix + Convert.ToBase64String(cipher));
        }
        catch { db.SaveSetting(PwSetting, ""); }
    }

    public static string LoadId(AppDb db) => db.GetSetting(IdSetting, "").Trim();

    /// <summary>복호 실패·미설정이면 빈 문자열(호출부는 '정보 없음'으로 처리).</summary>
    public static string LoadPassword(AppDb db)
    {
        string enc = db.GetSetting(PwSetting, "");
        // A value without the "dpapi:" prefix counts as not set, so it never reaches Unprotect.
        if (string.IsNullOrEmpty(enc) || !enc.StartsWith(EncPrefix, StringComparison.Ordinal)) return "";
        try
        {
            byte[] cipher = Convert.FromBase64String(enc[EncPrefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    /// <summary>
    /// This decrypts the password, so it is false when decryption fails.
    /// </summary>
    public static bool HasCredentials(AppDb db)
        => LoadId(db).Length > 0 && LoadPassword(db).Length > 0;

    /// <summary>앱 로그인 상태일 때 누리집 자동 로그인 기본값(켬).</summary>
    public static bool AutoLoginEnabled(AppDb db) => db.GetSetting(AutoLoginSetting, "1") == "1";

    /// <summary>PIN 설정 키 — salt:해시 형식으로 보관(빈 값이면 미등록).</summary>
    public const string PinSetting = "pass.upload_pin";

    /// <summary>PIN 저장 — 평문이 아니라 salt를 붙인 SHA256 해시(salt:해시 Base64).</summary>
    public static void SavePin(AppDb db, string pin)
    {
        pin = (pin ?? "").Trim();
        if (pin.Length == 0) { db.SaveSetting(PinSetting, ""); return; }
        // A fresh 16-byte salt on every save means the same PIN stores a different value each
        // time.
        byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        db.SaveSetting(PinSetting, Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(HashPin(salt, pin)));
    }

    /// <summary>등록 여부 — 값의 형식으로 판별(형식이 맞으면 PIN 등록 상태)</summary>
    public static bool HasPin(AppDb db) => db.GetSetting(PinSetting, "").Contains(':');

    /// <summary>PIN 확인 — 해시를 다시 계산해 비교(평문은 저장하지 않음).
    /// 저장값이 형식이 안 맞으면 불일치 처리 → 다시 설정 유도.</summary>
    public static bool VerifyPin(AppDb db, string pin)
    {
        string stored = db.GetSetting(PinSetting, "");
        int sep = stored.IndexOf(':');
        // A separator at index 0 or missing means no salt part, so the value counts as
        // unregistered.
        if (sep <= 0) return false;
        try
        {
            byte[] salt = Convert.FromBase64String(stored[..sep]);
            byte[] expected = Convert.FromBase64String(stored[(sep + 1)..]);
            // FixedTimeEquals also returns false on a length mismatch. PIN is trimmed here, as in
            // SavePin, so surrounding spaces never matter.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(HashPin(salt, (pin ?? "").Trim()), expected);
        }
        catch (FormatException) { return false; }
    }

    private static byte[] HashPin(byte[] salt, string pin)
    {
        // salt 바이트 뒤에 고정 태그와 PIN을 이어 붙여 SHA256 해시를 낸다(salt 배열 자체는 변하지 않음).
        byte[] key = salt.Concat(Encoding.UTF8.GetBytes("BaroJangbu.PassPin.v1" + pin)).ToArray();
        return System.Security.Cryptography.SHA256.HashData(key);
    }

    /// <summary>
    /// The auto-login setting and the PIN are left as they are.
    /// </summary>
    public static void Clear(AppDb db)
    {
        db.SaveSetting(IdSetting, "");
        db.SaveSetting(PwSetting, "");
    }

    /// <summary>누리집 로그인 화면에 ID/PW를 채우는 JS. 비밀번호 input[type=password]와
    /// 그 폼의 아이디 입력란을 찾아 값을 넣는다(React/Vue 입력 감지를 위해 input·change 이벤트 발생).
    /// 구조가 달라 못 찾으면 상태 문자열('no-password-field' 등)을 돌려준다 — 호출부는 조용히 무시(사용자가 직접 입력).
    /// 비밀번호가 JS 문자열 리터럴에 들어가므로 JSON 인코딩으로 이스케이프한다.</summary>
    public static string BuildFillScript(string id, string password, bool submit)
    {
        // Serialize yields a double-quoted JSON string with quotes and backslashes escaped, so the
        // value cannot end the JS literal early.
        string idJs = System.Text.Json.JsonSerializer.Serialize(id);
        string pwJs = System.Text.Json.JsonSerializer.Serialize(password);
        // The submit flag is baked in as a literal. When false, the script returns 'filled' before
        // looking for a button. Whitespace is stripped from button text so an exact match on '로그인'
        // skips longer labels like '공인인증서 로그인'.
        return "(function(){\r\n" +
            "  try {\r\n" +
            "    var pw = document.querySelector('input[type=password]');\r\n" +
            "    if (!pw) { return 'no-password-field'; }\r\n" +
            "    var scope = pw.form || document;\r\n" +
            "    var id = scope.querySelector('input[placeholder*=\"아이디\"]')\r\n" +
            "          || scope.querySelector('input[type=text]')\r\n" +
            "          || document.querySelector('input[type=text]');\r\n" +
            "    if (!id) { return 'no-id-field'; }\r\n" +
            "    function setv(el, v){\r\n" +
            "      el.focus();\r\n" +
            "      el.value = v;\r\n" +
            "      el.dispatchEvent(new Event('input', {bubbles:true}));\r\n" +
            "      el.dispatchEvent(new Event('change', {bubbles:true}));\r\n" +
            "      el.dispatchEvent(new KeyboardEvent('keyup', {bubbles:true}));\r\n" +
            "    }\r\n" +
            $"    setv(id, {idJs});\r\n" +
            $"    setv(pw, {pwJs});\r\n" +
            $"    if (!{(submit ? "true" : "false")}) {{ return 'filled'; }}\r\n" +
            "    // '로그인' 버튼/링크 찾기 — '공인인증서 로그인'은 제외\r\n" +
            "    var cands = document.querySelectorAll('a, button, input[type=submit], input[type=button]');\r\n" +
            "    for (var i = 0; i < cands.length; i++) {\r\n" +
            "      var t = (cands[i].innerText || cands[i].value || '').replace(/\\s/g, '');\r\n" +
            "      if (t === '로그인') { cands[i].click(); return 'submitted'; }\r\n" +
            "    }\r\n" +
            "    if (pw.form) { pw.form.submit(); return 'submitted-form'; }\r\n" +
            "    return 'filled-no-button';\r\n" +
            "  } catch (e) { return 'error:' + e.message; }\r\n" +
            "})();";
    }
}
