using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 축산물이력제 사이트 아이디 로그인 접속 정보. 비밀번호는 Windows 계정(DPAPI) 스코프로 암호화해 두고,
/// 평문으로 저장하지 않는다.
/// </summary>
internal static class MeatSiteCredentials
{
    public const string IdSetting = "meat.site_id";
    public const string PwSetting = "meat.site_pw";
    public const string AutoLoginSetting = "meat.auto_login";
    public const string AgreeSetting = "meat.site_agree";
    /// <summary>
    /// The stored form is this prefix plus base64 of the DPAPI blob. Any value without the prefix
    /// reads back as no password.
    /// </summary>
    private const string EncPrefix = "dpapi:";
    /// <summary>
    /// Changing these bytes makes every stored password fail to decrypt, so each one loads as "".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BaroJangbu.MeatSite.v1");
    public const string LoginUrl = "https://www.meatwatch.go.kr/biz/cs/mbr/CnsmrIdLoginPage.do";

    /// <summary>사이트 체크박스에 적은 그대로. 이것이 회원 본인이 직접 한 동의다.</summary>
    public const string AgreeText = "아이디 로그인을 쓰면 아이디·비밀번호 관리와 제3자 부정사용 등 본인 과실로 생기는 불이익을 회원 본인이 책임진다는 사이트 안내에 동의합니다.";

    public static void Save(AppDb db, string id, string password)
    {
        db.SaveSetting(IdSetting, (id ?? "").Trim());
        SavePassword(db, PwSetting, Entropy, password);
    }

    /// <summary>비밀번호를 DPAPI로 암호화해 설정 한 칸에 둔다(다른 사이트 계정도 같은 방식으로 쓴다).</summary>
    internal static void SavePassword(AppDb db, string pwSetting, byte[] entropy, string password)
    {
        var pw = password ?? "";
        // An empty password clears the stored value instead of encrypting an empty string.
        if (pw.Length == 0)
        {
            db.SaveSetting(pwSetting, "");
            return;
        }
        try
        {
            // CurrentUser scope means only the same Windows account can decrypt. Under another
            // account LoadPassword returns "".
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), entropy, DataProtectionScope.CurrentUser);
            db.SaveSetting(pwSetting, EncPrefix + Convert.ToBase64String(encrypted));
        }
        catch
        {
            // DPAPI 암호화에 실패하면 평문을 저장하지 않는다 ― 비밀번호 없이 저장한 것으로 둔다.
            db.SaveSetting(pwSetting, "");
        }
    }

    public static string LoadId(AppDb db) => db.GetSetting(IdSetting, "").Trim();

    public static string LoadPassword(AppDb db) => LoadPassword(db, PwSetting, Entropy);

    internal static string LoadPassword(AppDb db, string pwSetting, byte[] entropy)
    {
        var stored = db.GetSetting(pwSetting, "");
        // A missing, unprefixed, bad-base64 or undecryptable value all give "", so HasCredentials
        // returns false.
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(EncPrefix, StringComparison.Ordinal))
        {
            return "";
        }
        try
        {
            var bytes = Convert.FromBase64String(stored[EncPrefix.Length..]);
            var clear = ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>저장된 값이 암호화 접두어로 시작하고 평문을 담고 있지 않은지 확인한다.</summary>
    internal static bool StoredEncrypted(AppDb db, string password)
        => db.GetSetting(PwSetting, "").StartsWith(EncPrefix, StringComparison.Ordinal)
           && !db.GetSetting(PwSetting, "").Contains(password, StringComparison.Ordinal);

    public static bool HasCredentials(AppDb db) => LoadId(db).Length > 0 && LoadPassword(db).Length > 0;

    /// <summary>
    /// Auto login is on until the setting is explicitly stored as something other than "1".
    /// </summary>
    public static bool AutoLoginEnabled(AppDb db) => db.GetSetting(AutoLoginSetting, "1") == "1";

    /// <summary>사이트의 로그인 안내에 회원 본인이 직접 동의한 상태다.</summary>
    public static bool AgreeEnabled(AppDb db) => db.GetSetting(AgreeSetting, "") == "1";

    /// <summary>
    /// The auto-login choice is left as it is.
    /// </summary>
    public static void Clear(AppDb db)
    {
        db.SaveSetting(IdSetting, "");
        db.SaveSetting(PwSetting, "");
        db.SaveSetting(AgreeSetting, "");
    }
}
