/*
 * Stores a login ID and a password for each of two reporting sites in the app settings. The
 * password is encrypted with Windows DPAPI under the current user and a per-site entropy. Save
 * writes both settings, LoadId and LoadPassword read them back, and Clear blanks both. A stored
 * password without the "dpapi:" marker, or one that fails to decode or decrypt, loads as an empty
 * string.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 따로 화면이 없는 신고 사이트(수입수산물 유통이력·식품이력추적)의 계정 — 사이트마다 아이디와
/// 이 PC에서 암호화한 비밀번호를 둔다(PassSiteCredentials 와 같은 방식).
/// </summary>
internal sealed class SiteCredentials
{
    public static SiteCredentials Fish { get; } = new("fish");
    public static SiteCredentials Food { get; } = new("food");

    private const string EncPrefix = "dpapi:";
    private readonly string _idSetting;
    private readonly string _pwSetting;
    private readonly byte[] _entropy;

    private SiteCredentials(string site)
    {
        _idSetting = site + ".site_id";
        // ".enc" 로 끝나는 설정은 PC마다 따로 둔다 — 비밀번호는 다른 PC로 넘어가지 않는다.
        _pwSetting = site + ".site_pw.enc";
        // The entropy differs per site, so ciphertext copied from the fish setting into the food
        // setting fails to unprotect and loads as empty.
        _entropy = Encoding.UTF8.GetBytes("BaroJangbu.Site." + site + ".v1");
    }

    public string LoadId(AppDb db) => db.GetSetting(_idSetting, "").Trim();

    /// <summary>복호 실패·미설정이면 빈 문자열.</summary>
    public string LoadPassword(AppDb db)
    {
        var enc = db.GetSetting(_pwSetting, "");
        if (!enc.StartsWith(EncPrefix, StringComparison.Ordinal)) return "";
        try
        {
            var cipher = Convert.FromBase64String(enc[EncPrefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, _entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return ""; }
    }

    public void Save(AppDb db, string id, string password)
    {
        db.SaveSetting(_idSetting, (id ?? "").Trim());
        var pw = password ?? "";
        // An empty password blanks the stored setting instead of being encrypted, so LoadPassword
        // later returns empty through its prefix check.
        if (pw.Length == 0) { db.SaveSetting(_pwSetting, ""); return; }
        try
        {
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), _entropy, DataProtectionScope.CurrentUser);
            db.SaveSetting(_pwSetting, EncPrefix + Convert.ToBase64String(cipher));
        }
        catch (CryptographicException) { db.SaveSetting(_pwSetting, ""); }
    }

    public void Clear(AppDb db)
    {
        db.SaveSetting(_idSetting, "");
        db.SaveSetting(_pwSetting, "");
    }
}
