using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 국내 축산물이력제(mtrace) 사이트 아이디 로그인 정보. 비밀번호는 Windows 계정(DPAPI) 스코프로 암호화해 두고,
/// 평문으로 저장하지 않는다.
/// </summary>
internal static class MtraceCredentials
{
    public const string IdSetting = "mtrace.site_id";
    public const string PwSetting = "mtrace.site_pw";
    private const string EncPrefix = "dpapi:";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BaroJangbu.Mtrace.v1");

    public static void Save(AppDb db, string id, string password)
    {
        db.SaveSetting(IdSetting, (id ?? "").Trim());
        var pw = password ?? "";
        if (pw.Length == 0)
        {
            db.SaveSetting(PwSetting, "");
            return;
        }
        try
        {
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), Entropy, DataProtectionScope.CurrentUser);
            db.SaveSetting(PwSetting, EncPrefix + Convert.ToBase64String(encrypted));
        }
        catch
        {
            // 암호화에 실패하면 평문을 저장하지 않는다 ― 비밀번호 없이 저장한 것으로 둔다.
            db.SaveSetting(PwSetting, "");
        }
    }

    public static string LoadId(AppDb db) => db.GetSetting(IdSetting, "").Trim();

    public static string LoadPassword(AppDb db)
    {
        var stored = db.GetSetting(PwSetting, "");
        if (!stored.StartsWith(EncPrefix, StringComparison.Ordinal)) return "";
        try
        {
            var clear = ProtectedData.Unprotect(Convert.FromBase64String(stored[EncPrefix.Length..]), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch
        {
            return "";
        }
    }

    public static bool HasCredentials(AppDb db) => LoadId(db).Length > 0 && LoadPassword(db).Length > 0;

    public static void Clear(AppDb db)
    {
        db.SaveSetting(IdSetting, "");
        db.SaveSetting(PwSetting, "");
    }
}
