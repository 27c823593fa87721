/*
 * Reads and writes POS-link settings as strings through AppDb.GetSetting and SaveSetting, turning
 * the raw values into typed answers with fallbacks: site 1, a null supplier, and auto-sync on.
 * Enabling and disabling also edit the comma-separated toolbar.page_keys list, so the pos_link
 * page is added or removed along with the enabled flag. Passwords go through SecretBox, whose two
 * methods form a pair: only Protect's output is accepted by Unprotect. Both methods turn empty
 * input or any failure into an empty string.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>포스 연동 설정. 비밀번호는 DPAPI(현재 Windows 사용자 범위)로 암호화해
/// "enc:" 접두어와 함께 저장한다. 동일 계정이 실행하는 다른 프로세스가 푸는 것은
/// 막지 못하며, 설정 단순 반출 시 평문으로 드러나지 않는 것만 보장한다.</summary>
internal static class PosSettings
{
    public const string EnabledKey = "pos.enabled";
    public const string ServerKey = "pos.server";
    public const string DatabaseKey = "pos.database";
    public const string UserKey = "pos.user";
    public const string PasswordKey = "pos.password.enc";
    public const string SiteKey = "pos.site";
    public const string AutoSyncKey = "pos.autosync";
    public const string TempSupplierKey = "pos.temp_supplier";
    public const string TempSupplierNameKey = "pos.temp_supplier_name";

    /// <summary>포스 연동 기능이 켜져 있는지.</summary>
    public static bool IsEnabled(AppDb db) => db.GetSetting(EnabledKey) == "1";

    /// <summary>
    /// Only server and user are checked, after trimming; an empty database or password still counts
    /// as configured.
    /// </summary>
    public static bool IsConfigured(AppDb db) =>
        db.GetSetting(ServerKey).Trim().Length > 0 && db.GetSetting(UserKey).Trim().Length > 0;

    /// <summary>
    /// Any value other than exactly "0", including an unset empty value, means auto-sync is on.
    /// </summary>
    public static bool AutoSync(AppDb db) => db.GetSetting(AutoSyncKey) != "0";

    /// <summary>등록 마법사의 임시 공급사 코드. 값이 없거나 음수면 null.</summary>
    public static long? TempSupplier(AppDb db) =>
        long.TryParse(db.GetSetting(TempSupplierKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) && code >= 0
            ? code
            : null;

    public static string TempSupplierName(AppDb db) => db.GetSetting(TempSupplierNameKey);

    /// <summary>코드를 비우면 해제.</summary>
    public static void SaveTempSupplier(AppDb db, long? code, string? name)
    {
        // A null code is stored as an empty string, which fails the parse in TempSupplier, so it
        // reads back as null.
        db.SaveSetting(TempSupplierKey, code is null ? "" : code.Value.ToString(CultureInfo.InvariantCulture));
        db.SaveSetting(TempSupplierNameKey, name ?? "");
    }

    /// <summary>지점 코드. 저장값이 양의 정수가 아니면 1.</summary>
    public static int Site(AppDb db) =>
        int.TryParse(db.GetSetting(SiteKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var site) && site > 0
            ? site
            : 1;

    public static void SavePassword(AppDb db, string password) =>
        db.SaveSetting(PasswordKey, SecretBox.Protect(password));

    /// <summary>기능을 켜고 상단 기능창에 포스 연결 페이지를 고정한다.</summary>
    public static void EnableAndPin(AppDb db)
    {
        db.SaveSetting(EnabledKey, "1");
        var keys = db.GetSetting("toolbar.page_keys", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // An empty saved list is seeded from PageCatalog.DefaultToolbarKeys before pos_link is
        // appended.
        if (keys.Count == 0) keys = PageCatalog.DefaultToolbarKeys.ToList();
        if (keys.Contains("pos_link")) return;
        keys.Add("pos_link");
        // Keeps only the first 18 keys, so the appended pos_link is stored only when fewer than 18
        // keys came before it.
        db.SaveSetting("toolbar.page_keys", string.Join(",", keys.Take(18)));
    }

    public static void DisableAndUnpin(AppDb db)
    {
        db.SaveSetting(EnabledKey, "0");
        var saved = db.GetSetting("toolbar.page_keys", "");
        // With nothing saved there is no list to filter, so the setting is left empty.
        if (saved.Length == 0) return;
        var keys = saved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x != "pos_link").ToList();
        db.SaveSetting("toolbar.page_keys", string.Join(",", keys));
    }

    public static string LoadPassword(AppDb db) => SecretBox.Unprotect(db.GetSetting(PasswordKey));
}

internal static class SecretBox
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BaroJangbu.Pos.v1");
    private const string EncPrefix = "enc:";

    public static string Protect(string plain)
    {
        var text = plain ?? "";
        // A blank password is stored as an empty string, and so is a failed encryption (catch
        // below), which clears the stored setting.
        if (text.Length == 0) return "";
        try
        {
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
            return EncPrefix + Convert.ToBase64String(cipher);
        }
        catch
        {
            return "";
        }
    }

    public static string Unprotect(string stored)
    {
        var text = stored ?? "";
        // Values without the enc: prefix, bad Base64, or data DPAPI cannot decrypt for the current
        // Windows user all come back as an empty string.
        if (!text.StartsWith(EncPrefix, StringComparison.Ordinal)) return "";
        try
        {
            var cipher = Convert.FromBase64String(text[EncPrefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return "";
        }
    }
}
