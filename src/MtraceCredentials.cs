/*
 * Stores and reads the login ID and password for the mtrace site in app settings. The ID is
 * trimmed and saved as a plain setting, and the password goes through MeatSiteCredentials with
 * this class's own setting key and entropy bytes. HasCredentials requires both values to be
 * non-empty.
 */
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
    /// <summary>
    /// The same bytes are passed to both SavePassword and LoadPassword, so one value must serve
    /// both.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BaroJangbu.Mtrace.v1");

    public static void Save(AppDb db, string id, string password)
    {
        db.SaveSetting(IdSetting, (id ?? "").Trim());
        MeatSiteCredentials.SavePassword(db, PwSetting, Entropy, password);
    }

    public static string LoadId(AppDb db) => db.GetSetting(IdSetting, "").Trim();

    public static string LoadPassword(AppDb db) => MeatSiteCredentials.LoadPassword(db, PwSetting, Entropy);

    /// <summary>
    /// True only when both the trimmed ID and the loaded password are non-empty.
    /// </summary>
    public static bool HasCredentials(AppDb db) => LoadId(db).Length > 0 && LoadPassword(db).Length > 0;

    public static void Clear(AppDb db)
    {
        db.SaveSetting(IdSetting, "");
        // The password setting is overwritten with "" directly, without going through
        // MeatSiteCredentials.
        db.SaveSetting(PwSetting, "");
    }
}
