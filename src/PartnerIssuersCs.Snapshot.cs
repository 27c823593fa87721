/*
 * Maps partners to issuer profiles using a JSON object stored under one app setting, with partner
 * ids as invariant-culture string keys. Every read reparses the setting, and a blank or malformed
 * value reads as an empty map. A mapped key counts only while it normalizes to the key of an
 * existing sub profile; otherwise the primary profile and the company-wide VAT policy apply. The
 * second ExemptSale reads the raw settings through a caller's connection and transaction, and
 * matches sub issuers by the digits of their business number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

static internal class PartnerIssuers
{
    public const string SettingKey = "tax.partner_issuer";

    private static Dictionary<string, string> Parse(string raw)
    {
        if (raw.Trim().Length == 0) return new();
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(raw) ?? new(); }
        catch (JsonException) { return new(); }
    }

    private static Dictionary<string, string> Map(AppDb db) => Parse(db.GetSetting(SettingKey, ""));

    public static string KeyOf(AppDb db, long partnerId)
    {
        // An unmapped partner, a non-positive id, or a key whose sub profile no longer exists all
        // return "".
        if (partnerId <= 0 || !Map(db).TryGetValue(partnerId.ToString(CultureInfo.InvariantCulture), out var key)) return "";
        var k = IssuerProfiles.NormalizeKey(db, key);
        // The stored key is re-normalized and checked against the current sub profiles, so a stale
        // mapping resolves to "".
        return k.Length > 0 && IssuerProfiles.Subs(db).Any(p => p.Key == k) ? k : "";
    }

    public static IssuerProfile Of(AppDb db, long partnerId)
    {
        var key = KeyOf(db, partnerId);
        return key.Length > 0 ? IssuerProfiles.Subs(db).First(p => p.Key == key) : IssuerProfiles.Primary(db);
    }

    public static void Set(AppDb db, long partnerId, string key)
    {
        if (partnerId <= 0) return;
        var map = Map(db);
        var norm = IssuerProfiles.NormalizeKey(db, key);
        var pk = partnerId.ToString(CultureInfo.InvariantCulture);
        if (norm.Length == 0)
        {
            // An empty normalized key clears the mapping; nothing is written if there was none.
            if (!map.Remove(pk)) return;
        }
        else
        {
            // Unchanged values skip the write.
            if (map.TryGetValue(pk, out var cur) && cur == norm) return;
            map[pk] = norm;
        }
        db.SaveSetting(SettingKey, JsonSerializer.Serialize(map));
    }

    public static bool ExemptSale(AppDb db, long partnerId)
    {
        var key = KeyOf(db, partnerId);
        return key.Length > 0
            ? IssuerProfiles.Subs(db).First(p => p.Key == key).TaxTypeCd.Trim() == "04"
            : VatPolicy.IsExemptBusiness(db);
    }

    internal static bool ExemptSale(SqliteConnection db, SqliteTransaction tx, long partnerId)
    {
        string Q(string key)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "select value from app_settings where key=@k";
            cmd.Parameters.AddWithValue("@k", key);
            return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
        }
        // The fallback reads the setting directly, so only the exact value "1" means exempt.
        var exempt = Q("company.vat_exempt") == "1";
        if (partnerId <= 0 || !Parse(Q(SettingKey)).TryGetValue(partnerId.ToString(CultureInfo.InvariantCulture), out var raw)) return exempt;
        var k = TaxInvoiceRules.Digits(raw);
        List<IssuerProfile> list;
        try { list = JsonSerializer.Deserialize<List<IssuerProfile>>(Q("tax.sub_issuers")) ?? new(); }
        catch (JsonException) { return exempt; }
        // Removed profiles are skipped, and if several match, the last one in the list wins.
        var hit = list.LastOrDefault(p => p != null && !p.Removed && TaxInvoiceRules.Digits(p.BizNo) == k);
        return hit != null ? (hit.TaxTypeCd ?? "").Trim() == "04" : exempt;
    }
}
