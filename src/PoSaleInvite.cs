/*
 * Polls the server, at most once every ten minutes, for buyers who sent purchase orders to our
 * business number, and raises Found with those not snoozed locally. AskAsync asks about one buyer
 * at a time, guarded by the shared _asking flag. A "No" answer stores a seven-day snooze under
 * LaterKey. A "Yes" runs ConnectAndOpenAsync, which matches a store partner, accepts on the
 * server, clears the snooze, polls drafts once and opens the product-link dialog. FindNowAsync
 * does the same fetch and asks on demand.
 */
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 바로장부 매출 연결 유도 — 우리 사업자번호로 발주를 보낸 업체가 바로장부를 쓰면, 우리 장부에서 그 매출처를 찾아 "연결하시겠어요?"를 묻는다.
///
/// <para>이름이 닮았다는 이유로 말없이 묶지 않는다 — 사업자번호가 같은 매출처가 있을 때만 바로 고르고, 없으면 사람이 한 번 가리키게 한다.</para>
/// </summary>
internal static class PoSaleInvite
{
    /// <summary>연결을 물을 업체가 새로 보이면 알린다.</summary>
    internal static event Action<List<Invite>>? Found;

    /// <summary>"나중에" 로컬 기억(업체별) — 이 키에 다시 물을 시각을 적어 둔다.</summary>
    internal static string LaterKey(string buyerBiz)
    {
        // The value is a "yyyy-MM-dd HH:mm" time written by AskAsync. ConnectAndOpenAsync resets
        // it to an empty string, which fails to parse, so Snoozed becomes false.
        return "po.sale.invite.later." + buyerBiz;
    }

    /// <summary>10분에 한 번 서버를 조회해, 미뤄 두지 않은 업체가 있으면 <see cref="Found"/>로 알린다.</summary>
    internal static async Task CheckAsync(AppDb db)
    {
        // _last is stamped before fetching, so a failed or empty fetch still waits ten minutes. No
        // check runs while a prompt is open, and FetchAsync exceptions are not caught here.
        if (DateTime.Now - _last < TimeSpan.FromMinutes(10) || _asking || !LanConfig.RunsSharedJobs) return;
        _last = DateTime.Now;
        List<PoSaleInvite.Invite> invites = (await FetchAsync(db).ConfigureAwait(false)).Where(i => !Snoozed(db, i.BuyerBiz)).ToList();
        if (invites.Count > 0) Found?.Invoke(invites);
    }

    /// <summary>이 업체를 "나중에"로 미뤄 둔 기한이 아직 안 지났나(손상된 값이면 안 숨긴다).</summary>
    internal static bool Snoozed(AppDb db, string buyerBiz)
    {
        // An empty or unparsable value returns false, so the buyer shows again. A stored time
        // seven days ahead keeps it hidden until that moment passes.
        return DateTime.TryParse(db.GetSetting(LaterKey(buyerBiz)), out var t) && DateTime.Now < t;
    }

    /// <summary>서버에 대기 중인, 우리 사업자번호로 발주를 보낸 바로장부 업체 목록을 한 번 읽는다. 사업자번호나 라이선스 키가 없으면 서버를 부르지 않는다.</summary>
    internal static async Task<List<PoSaleInvite.Invite>> FetchAsync(AppDb db)
    {
        // Exactly ten digits must remain after stripping, for example "123-45-67890" gives 10.
        // Otherwise, or with a blank license key, an empty list is returned without a network
        // call.
        if (PoSaleDraft.Digits(db.GetSetting("company.business_number")).Length != 10 || db.GetSetting("license.key").Trim().Length == 0) return new List<PoSaleInvite.Invite>();
        using JsonDocument doc = PoSaleDraft.TransportForTest is { } f ? f("/o/pc/sales-invites", new { }) : await PhoneLink.PostAsync(db, "/o/pc/sales-invites", new { }, 20).ConfigureAwait(false);
        // A missing or non-array "invites" field gives an empty list, not an error.
        if (!doc.RootElement.TryGetProperty("invites", out var arr) || arr.ValueKind != JsonValueKind.Array) return new List<PoSaleInvite.Invite>();
        // Non-string fields become "". Entries with no order id, or whose buyer number is not ten
        // digits, are dropped.
        return arr.EnumerateArray().Select(x => new PoSaleInvite.Invite(StringOf(x, "order_id"), StringOf(x, "order_date"), PoSaleDraft.Digits(StringOf(x, "buyer_biz")), StringOf(x, "buyer_name"))).Where(x => x.OrderId.Length > 0 && x.BuyerBiz.Length == 10).ToList();
    }

    /// <summary>서버에 연결을 수락하고, 돌아온 연결 정보를 기억한다.</summary>
    internal static async Task<string> AcceptAsync(AppDb db, PoSaleInvite.Invite invite)
    {
        using JsonDocument doc = PoSaleDraft.TransportForTest is { } f ? f("/o/pc/sales-accept", new { order_id = invite.OrderId }) : await PhoneLink.PostAsync(db, "/o/pc/sales-accept", new { order_id = invite.OrderId }, 20);
        // The caller ConnectAndOpenAsync discards this returned value.
        return PoSaleDraft.RememberLink(db, doc.RootElement);
    }

    /// <summary>발견한 업체를 우리 장부의 매출처와 짝짓는다 — 이름이 비슷해도 말없이 묶지 않는다.
    /// ① 사업자번호가 <see cref="Invite.BuyerBiz"/>인 매출처가 있으면 그것(여럿이면 〈PartnerAccounts.Unique〉) ·
    /// ② 없으면 이름이 닮은 매출처를 앞에 둔 목록에서 사람이 고른다. 고른 매출처에는 사업자번호를 적어 둔다.</summary>
    internal static Partner? MatchPartner(IWin32Window owner, AppDb db, PoSaleInvite.Invite invite)
    {
        // Only active store partners are candidates, both for the number match and for the picker.
        var stores = db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).ToList();
        var byBiz = stores.Where(p => PoSaleDraft.Digits(p.BusinessNumber) == invite.BuyerBiz).ToList();
        // When several partners share the number, Unique chooses. If it returns null, the first
        // one is used.
        if (byBiz.Count > 0) return PartnerAccounts.Unique(byBiz) ?? byBiz[0];
        var key = LettersAndDigits(invite.BuyerName);
        // true sorts before false, so name matches come first, then everything alphabetically. For
        // example, "(주)한빛상사" becomes the key "주한빛상사", which contains "한빛상사", so that partner
        // leads. A one-character partner name counts only through the first test. An empty key
        // leaves a purely alphabetical list.
        var ordered = stores.OrderByDescending(p => key.Length > 0 && (LettersAndDigits(p.Name).Contains(key) || LettersAndDigits(p.Name).Length > 1 && key.Contains(LettersAndDigits(p.Name)))).ThenBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        // No active stores means nothing to pick, so the user is told to register one and null is
        // returned.
        if (ordered.Count == 0)
        {
            _ = MessageBox.Show(owner, "우리 장부에 매출처가 없습니다.\n매출처 관리에서 " + "'" + invite.BuyerName + "'" + "을(를) 먼저 등록한 뒤 다시 연결해 주세요.", "바로장부 거래처 연결");
            return null;
        }
        using FitDialogForm form = new FitDialogForm
        {
            Text = "어느 매출처인가요?",
            Size = new Size(560, 260),
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont
        };
        // Three rows: the question label, the picker with its search button, and the OK/cancel
        // buttons.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 3, ColumnCount = 1 };
        form.Controls.Add(root);
        root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(0, 0, 0, 10), Text = $"'{invite.BuyerName}'(사업자 {InputFormat.BusinessNumber(invite.BuyerBiz)})은 우리 장부의 어느 매출처인가요?\n선택하면 그 매출처에 사업자번호를 넣어 둡니다." });
        ComboBox pick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 480, DisplayMember = nameof(Partner.Name) };
        foreach (Partner p in ordered) pick.Items.Add(p);
        // Safe because the list is non-empty here. The top name match, or the alphabetically first
        // store, is preselected.
        pick.SelectedIndex = 0;
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        // This final width of 360 overrides the 480 above, sharing the row with the search button.
        pick.Width = 360;
        row.Controls.Add(pick);
        Button find = UiHelpers.OutlineButton("찾기 (F2)");
        find.Click += (a, b) => FindNow();
        row.Controls.Add(find);
        // F2 in the combo and the search button both run FindNow.
        pick.KeyDown += (a, e) =>
        {
            if (e.KeyCode == Keys.F2)
            {
                e.Handled = true; FindNow();
            }
        };
        // The search dialog works over the same ordered list. The result is mapped back by Id, so
        // the combo selects its own item instance.
        void FindNow()
        {
            using PartnerSearchDialog dlg = new PartnerSearchDialog(db, PartnerKind.Store, ordered, invite.BuyerName) { Text = "'" + invite.BuyerName + "' 매출처 찾기" };
            if (dlg.ShowDialog(form) != DialogResult.OK || dlg.Selected is not { } s) return;
            pick.SelectedItem = ordered.FirstOrDefault(p => p.Id == s.Id);
        }
        root.Controls.Add(row);
        FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        Button cancel = UiHelpers.OutlineButton("취소");
        // Closing without setting OK makes ShowDialog return non-OK, so the method returns null.
        cancel.Click += (a, b) => form.Close();
        Button ok = UiHelpers.PrimaryButton("이 매출처로");
        ok.Click += (a, b) => form.DialogResult = DialogResult.OK;
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        root.Controls.Add(buttons);
        if (form.ShowDialog(owner) != DialogResult.OK) return null;
        if (pick.SelectedItem is not Partner chosen) return null;
        string recorded = PoSaleDraft.Digits(chosen.BusinessNumber);
        // Confirmation is needed only when a different complete ten-digit number is stored, and it
        // defaults to No. Blank or partial numbers are overwritten silently.
        if (recorded.Length == 10 && recorded != invite.BuyerBiz)
        {
            if (MessageBox.Show(owner, $"'{chosen.Name}'에는 다른 사업자번호({InputFormat.BusinessNumber(recorded)})가 적혀 있습니다.\n{InputFormat.BusinessNumber(invite.BuyerBiz)}로 바꿀까요?", "사업자번호 변경", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return null;
        }
        // A record copy with the formatted buyer number is saved, leaving the list item unchanged.
        Partner chosenWithBiz = chosen with { BusinessNumber = InputFormat.BusinessNumber(invite.BuyerBiz) };
        db.SavePartner(chosenWithBiz);
        // The saved row is re-read, falling back to the copy if the lookup returns null.
        return db.GetPartner(chosen.Id) ?? chosenWithBiz;
    }

    /// <summary>한 번에 한 건만 묻는다 — [아니요]면 7일 동안 다시 묻지 않는다.</summary>
    internal static async Task AskAsync(IWin32Window owner, AppDb db, PoSaleInvite.Invite invite)
    {
        // _asking is also checked by CheckAsync. The finally block clears it even if connecting
        // throws.
        if (_asking) return;
        _asking = true;
        try
        {
            string name = invite.BuyerName.Length > 0 ? invite.BuyerName : InputFormat.BusinessNumber(invite.BuyerBiz);
            // Any answer other than Yes, including closing the box, snoozes for seven days. The
            // format parses back in Snoozed.
            if (MessageBox.Show(owner, $"'{name}'도 바로장부를 씁니다. 우리 가게로 발주를 보냈습니다({invite.Date}).\n\n" + $"연결할까요? 연결하면 '{name}' 발주에 폰으로 회신한 내용이 우리 장부 '{name}' 매출로 들어옵니다.\n" + "· 처음 한 번만 누르면 됩니다(카톡 붙여넣기 필요 없음).\n· 다음 화면에서 품목 짝을 확인합니다.\n\n[예] 연결하기     [아니요] 나중에(7일 뒤 다시 알림)", "바로장부 거래처 연결", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) db.SaveSetting(LaterKey(invite.BuyerBiz), DateTime.Now.AddDays(7).ToString("yyyy-MM-dd HH:mm"));
            else await ConnectAndOpenAsync(owner, db, invite);
            return;
        }
        finally
        {
            _asking = false;
        }
    }

    /// <summary>매출처 연결 → 초안을 한 번 맞춘다 → 품목 짝 확인을 연다.</summary>
    internal static async Task<bool> ConnectAndOpenAsync(IWin32Window owner, AppDb db, PoSaleInvite.Invite invite)
    {
        Partner? partner = MatchPartner(owner, db, invite);
        if (partner is null) return false;
        try
        {
            // The server is contacted only after a partner is chosen. The listed exceptions show a
            // message and return false; others propagate.
            _ = await AcceptAsync(db, invite);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            _ = MessageBox.Show(owner, "연결하지 못했습니다: " + ex.Message, "바로장부 거래처 연결");
            return false;
        }
        // The empty value makes Snoozed false for this buyer.
        db.SaveSetting(LaterKey(invite.BuyerBiz), "");
        db.LogActivity("매출", "바로장부 거래처 연결", partner.Name + " 발주 회신 → 매출 연결");
        try
        {
            // Poll failures are swallowed so the product-link dialog still opens.
            await PoSaleDraft.PollOnceAsync(db);
            await PoSaleDraft.PollOpenOrdersAsync(db);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
        }

        using PoProductLinkDialog form = new PoProductLinkDialog(db, invite.BuyerBiz, null, partner.Id);
        // The dialog's result is ignored; reaching here always returns true.
        form.ShowDialog(owner);
        return true;
    }

    /// <summary>수동 확인 — 아직 연결 안 한 바로장부 업체를 찾아 하나씩 묻는다.</summary>
    internal static async Task FindNowAsync(IWin32Window owner, AppDb db)
    {
        List<PoSaleInvite.Invite> items;
        try
        {
            items = await FetchAsync(db);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            _ = MessageBox.Show(owner, "찾지 못했습니다: " + ex.Message, "바로장부 쓰는 거래처 찾기");
            return;
        }

        if (items.Count == 0)
        {
            // The message tells a missing company business number apart from having nothing to
            // show.
            _ = MessageBox.Show(owner, PoSaleDraft.Digits(db.GetSetting("company.business_number")).Length != 10 ? "환경설정에 우리 사업자번호가 없습니다. 사업자번호를 넣은 뒤 다시 눌러 주세요." : "최근 14일 안에 우리 사업자번호로 발주를 보낸, 아직 연결 안 한 바로장부 업체가 없습니다.\n발주를 받은 뒤 다시 눌러 주세요.", "바로장부 쓰는 거래처 찾기");
            return;
        }

        // Buyers are asked in sequence. Unlike CheckAsync, snoozed buyers are not filtered out
        // here.
        foreach (PoSaleInvite.Invite invite in items) await AskAsync(owner, db, invite);
    }

    internal static string StringOf(JsonElement e, string k)
    {
        // A missing property, a non-string value or a null string all give "".
        return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    }

    internal static string LettersAndDigits(string s)
    {
        // Spaces, punctuation and symbols are removed before comparing names.
        return new string(s.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// MinValue lets the first CheckAsync call run immediately.
    /// </summary>
    private static DateTime _last = DateTime.MinValue;
    private static bool _asking;

    /// <param name="OrderId">서버의 발주 id.</param>
    internal sealed record Invite(string OrderId, string Date, string BuyerBiz, string BuyerName);
}
