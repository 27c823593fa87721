/*
 * Creates and revokes app grants. IssueAsync checks the name and features, asks the server for a
 * link and pin, stores the grant and, when the delivery key dl is among the features, registers a
 * delivery staff entry. RevokeAsync calls the server before it changes anything locally.
 */
namespace JalvaTec;

// 앱 권한 만들기·거두기 — 서버에서 링크와 코드를 받아 목록에 더하고, 거두면 서버에서 끊고 목록에서 뺀다.
// 배송 권한(dl)이 있으면 배송 담당자로도 올리고, 거둘 때 함께 내린다(못 내리면 다음 조회 때 다시 내린다).
static partial class AppGrants
{
    public static async Task<Grant> IssueAsync(AppDb db, string name, long employeeId, IEnumerable<string> perms)
    {
        name = (name ?? "").Trim();
        // Unknown feature keys are dropped and duplicates removed before the empty check, so a
        // list holding only unknown keys is rejected like an empty one.
        var keys = perms.Where(p => Features.Any(f => f.Key == p)).Distinct().ToArray();
        if (name.Length == 0) throw new InvalidOperationException("이름을 적어 주세요.");
        if (keys.Length == 0) throw new InvalidOperationException("쓸 기능을 하나 이상 고르세요.");
        var gid = NewGid();
        using var doc = await PostAsync(db, "/a/pc/grant", new { gid, name, perms = keys }).ConfigureAwait(false);
        var link = Str(doc.RootElement, "link");
        var pin = Str(doc.RootElement, "pin");
        // Nothing is stored locally unless the server returned both a link and a pin.
        if (link.Length == 0 || pin.Length == 0) throw new InvalidOperationException("서버가 링크를 주지 않았습니다. 잠시 뒤 다시 눌러 주세요.");
        var grant = new Grant(gid, name, employeeId, keys, link, pin, DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), Str(doc.RootElement, "ot"));
        Update(db, all => all.Add(grant));
        if (keys.Contains("dl"))
            await DeliveryLink.IssueAsync(db, new DeliveryStaff(StaffSid(grant), name, "", "", "", db.GetDeliveryStaff().Count)).ConfigureAwait(false);
        db.LogActivity("시스템", "앱 권한 만듦", $"{name} · {PermText(keys)}", "", 0L, null, "");
        return grant;
    }

    public static async Task RevokeAsync(AppDb db, Grant grant)
    {
        // If the server call throws, the grant stays in the local list.
        using (await PostAsync(db, "/a/pc/revoke", new { gid = grant.Gid }).ConfigureAwait(false)) { }
        Update(db, all => all.RemoveAll(g => g.Gid == grant.Gid));
        if (grant.Perms.Contains("dl"))
        {
            // The staff id is queued in a comma-separated setting before the retry, so a retry
            // that fails leaves it for a later attempt, and Distinct keeps a repeated revoke from
            // listing it twice.
            var pending = db.GetSetting(PendingStaffOff, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            pending.Add(StaffSid(grant));
            db.SaveSetting(PendingStaffOff, string.Join(",", pending.Distinct()));
            await RetryPendingAsync(db).ConfigureAwait(false);
        }
        db.LogActivity("시스템", "앱 권한 거둠", grant.Name, "", 0L, null, "");
    }
}
