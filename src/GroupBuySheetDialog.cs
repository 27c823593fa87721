/*
 * Shows a group-buy tally sheet to the organizing store in a modal window, where the organizer can
 * edit quantities and change the campaign's state. The constructor builds a button bar and an
 * editable grid, then Bind fills the grid from the current GbSheet and from invitee records kept
 * in the local database. Every button and cell edit runs through Guard, which turns the known
 * failure types into a notice. Each server action (adjust, revoke, close, cancel, extend, reissue,
 * mark-converted) is followed by ReloadAsync, which fetches a fresh sheet and rebinds. The
 * _binding flag keeps AdjustAsync from reacting to edit events while Bind rewrites the grid.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>공동구매 취합표 — 주최 매장이 본다. 표·상태를 직접 고친다.
/// 확인번호는 안내문과 따로 복사한다.</summary>
internal sealed class GroupBuySheetDialog : FitDialogForm
{
    private readonly AppDb _db;
    /// <summary>
    /// Replaced on every reload, so the Sheet property always returns the most recently fetched
    /// copy.
    /// </summary>
    private GbSheet _sheet;
    private readonly DataGridView _grid = UiHelpers.Grid("GroupBuySheet");
    private readonly Label _head = GroupBuyUi.Label("", 12, true);
    private readonly Label _info = GroupBuyUi.Label("", 9.5f, false, UiTheme.TextSecondary);
    /// <summary>
    /// True only while Bind repopulates the grid, so that AdjustAsync ignores CellEndEdit events
    /// raised during the rebuild.
    /// </summary>
    private bool _binding;

    public GroupBuySheetDialog(AppDb db, GbSheet sheet)
    {
        _db = db;
        _sheet = sheet;
        Text = "🛒 공동구매 취합표";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 600);
        MinimumSize = new Size(700, 480);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        ModalWindowGuard.Attach(this);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(14),
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // 제목
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // 요약
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // 버튼줄
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));      // 표
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));          // 닫기
        Controls.Add(layout);
        layout.Controls.Add(_head, 0, 0);
        layout.Controls.Add(_info, 0, 1);

        var bar = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 6),
        };
        // Local helper. Each button's click awaits its action through Guard, and a tooltip is
        // attached only when tip is non-empty.
        Button Add(string text, Func<Task> act, string tip = "")
        {
            var b = UiHelpers.SoftButton(text);
            b.Click += async (_, _) => await Guard(act);
            if (tip.Length > 0) new HelpTip().SetToolTip(b, tip);
            bar.Controls.Add(b);
            return b;
        }

        Add("✏ 공동구매 편집", EditAsync);
        // Declared before the lambdas that capture them, so each copy action can flash the
        // completed mark on its own button. Both are assigned before any click can run.
        Button? copyNotice = null, copyPin = null;
        copyNotice = Add("📨 안내문 복사", () => CopyGuest(false, copyNotice),
            "거래처 공유용 안내문: 접속 주소·마감 시간 포함, 가격·수량 제외");
        copyPin = Add("🔢 확인번호 복사", () => CopyGuest(true, copyPin), "확인번호는 안내문과 별도로 전달합니다.");
        Add("🔁 확인번호 재발급", ReissueAsync, "확인번호 분실·노출 또는 접속 잠금 시 재발급합니다.");
        Add("🚫 초대 취소", RevokeAsync);
        Add("⏹ 마감", () => StateAsync("close", "지금 마감할까요? 참여 매장은 더 이상 수량을 고칠 수 없습니다."));
        Add("⏩ 마감 연장", ExtendAsync);
        Add("✖ 공동구매 취소", () => StateAsync("cancel", "이 공동구매를 취소할까요? 참여 매장 화면이 닫힙니다(되돌릴 수 없음)."));
        Add("⬇ 엑셀", () =>
        {
            UiHelpers.ExportGridToCsv(this, _grid, "공동구매_취합표");
            return Task.CompletedTask;
        });
        var primary = UiHelpers.PrimaryButton("➡ 주문으로 넘기기");
        new HelpTip().SetToolTip(primary,
            "거래처별 주문장(납품일 = 배달일)과 가매출(임시저장, 각자 단가)을 만듭니다. 한 번만 됩니다.");
        primary.Click += async (_, _) => await Guard(ConvertAsync);
        bar.Controls.Add(primary);
        layout.Controls.Add(bar, 0, 2);

        // The grid as a whole is editable. Bind then restricts which columns and rows can actually
        // be changed.
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.Dock = DockStyle.Fill;
        // Raw row and column indices are passed on unchecked. AdjustAsync itself filters out
        // non-quantity columns and the total row.
        _grid.CellEndEdit += async (_, e) => await Guard(() => AdjustAsync(e.RowIndex, e.ColumnIndex));
        layout.Controls.Add(_grid, 0, 3);
        var close = UiHelpers.SoftButton("닫기");
        close.Anchor = AnchorStyles.Right;
        close.Click += (_, _) => Close();
        layout.Controls.Add(close, 0, 4);
        CancelButton = close;

        Bind();
    }

    public GbSheet Sheet => _sheet;
    public DataGridView GridForTest => _grid;

    /// <summary>화면을 열고 닫는다. 서버에 못 닿으면 안내만 띄운다(취소로 끝낸 것처럼 보이지 않게).</summary>
    public static async Task OpenAsync(IWin32Window owner, AppDb db, string campaignId)
    {
        try
        {
            // The sheet is fetched before the dialog exists, so a failed load shows only a notice
            // and no empty window.
            var sheet = await GroupBuy.SheetAsync(db, campaignId);
            using var d = new GroupBuySheetDialog(db, sheet);
            d.ShowDialog(owner);
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // An InvalidOperationException shows its own message. Network failures and
            // cancellations or timeouts get a generic retry message. Other exception types are not
            // caught here.
            GroupBuyUi.Notice(owner, e is InvalidOperationException ? e.Message
                : "서버에 연결하지 못했습니다. 잠시 뒤 다시 해 주세요.", "공동구매");
        }
    }

    /// <summary>
    /// Applies the same exception filter as OpenAsync, but to actions run while the dialog is open,
    /// and shows the notice over this dialog.
    /// </summary>
    private async Task Guard(Func<Task> act)
    {
        try
        {
            await act();
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            GroupBuyUi.Notice(this, e is InvalidOperationException ? e.Message
                : "서버에 연결하지 못했습니다. 잠시 뒤 다시 해 주세요.", "공동구매");
        }
    }

    /// <summary>
    /// Quantity columns are writable only in these three states. Any other state makes them
    /// read-only and drops the edit hint from the summary line.
    /// </summary>
    private bool Editable => _sheet.Campaign.State is "open" or "closed" or "draft";

    internal void Bind()
    {
        _binding = true;
        var c = _sheet.Campaign;
        _head.Text = $"{c.Title} — {GroupBuy.StateLabel(c.State)}";
        // The per-invitee price note and the edit hint are appended only when they apply.
        _info.Text = $"배달 {c.DeliveryDate:yyyy-MM-dd}({GroupBuy.Dow(c.DeliveryDate)}) · 마감 {GroupBuy.DeadlineText(c.Deadline)}"
            + $" · 참여 {_sheet.Stores}곳"
            + (c.PriceMode == "per_invitee" ? " · 거래처별 단가" : "")
            + (Editable ? " · 수량 칸을 수정하면 '주최 고침'으로 남습니다" : "");

        // Local records are keyed by InviteeId and supply partner names, links and PINs that the
        // server sheet does not carry. There is one record per invitee id.
        var local = _db.GetGroupBuyInvitees(c.Id).ToDictionary(x => x.InviteeId);
        // Both rows and columns are rebuilt each time, because an edit can change the item list.
        _grid.Rows.Clear();
        _grid.Columns.Clear();
        _grid.Columns.Add("Id", "Id");
        _grid.Columns.Add("Name", "거래처");
        _grid.Columns.Add("Kind", "방식");
        _grid.Columns.Add("Status", "상태");
        _grid.Columns["Id"].Visible = false;
        foreach (var it in _sheet.Items)
        {
            // Column names are "Q" plus the item number; item 3 gives "Q3". AdjustAsync relies on
            // this prefix to recognise quantity columns and parses the rest back into the item
            // number.
            var col = _grid.Columns[_grid.Columns.Add("Q" + it.ItemNo, it.Name + "(" + it.Unit + ")")];
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            col.ReadOnly = !Editable;
        }
        _grid.Columns.Add("Amount", "금액");
        _grid.Columns["Amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // These display columns stay read-only whatever the state, so only Q columns can take
        // edits.
        foreach (var rc in new[] { "Name", "Kind", "Status", "Amount" })
        {
            _grid.Columns[rc].ReadOnly = true;
        }

        foreach (var inv in _sheet.Invitees)
        {
            local.TryGetValue(inv.Id, out var mine);
            // Status precedence: revoked, then hard lock, then temporary lock, then an organizer
            // edit. Otherwise the row reads as sent if any quantity is positive, and a row with
            // every quantity at zero reads as waiting.
            var status = inv.Revoked ? "초대 취소"
                : inv.HardLocked ? "잠김(확인번호 다시 만들기)"
                : inv.Locked ? "잠시 잠김"
                : inv.Actor == "organizer" ? "주최 수정"
                : inv.Qty.Values.Any(q => q > 0) ? "보냄" : "기다림";
            var vals = new List<object?>
            {
                inv.Id,
                string.IsNullOrEmpty(mine?.PartnerName) ? inv.Label : mine!.PartnerName,
                inv.Kind == "member" ? "바로장부 매장" : "링크",
                status,
            };
            decimal amount = 0;
            foreach (var it in _sheet.Items)
            {
                // An item missing from the invitee's quantities counts as 0 and shows as an empty
                // cell.
                var q = inv.Qty.TryGetValue(it.ItemNo, out var qv) ? qv : 0m;
                vals.Add(q > 0 ? GroupBuy.Qty(q) : "");
                // A per-invitee price overrides the base price. With quantity 2, an invitee price
                // of 1,500 and a base price of 1,200, this adds 3,000; without the override it
                // adds 2,400.
                amount += q * (inv.Prices.TryGetValue(it.ItemNo, out var pr) ? pr : it.BasePrice);
            }
            vals.Add(amount > 0 ? UiHelpers.Money(amount) : "");
            // Values fill the columns in creation order: Id, Name, Kind, Status, one cell per
            // item, then Amount. Both lists must stay in step.
            var row = _grid.Rows.Add([.. vals]);
            // Revoked rows cannot be edited and are drawn faint.
            if (inv.Revoked)
            {
                _grid.Rows[row].ReadOnly = true;
                _grid.Rows[row].DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            }
        }
        // 합계 줄.
        var totalVals = new List<object?> { "", "합계", "", $"{_sheet.Stores}곳" };
        // Totals are matched by ItemNo, and an item without a total shows 0. The Amount cell stays
        // blank.
        totalVals.AddRange(_sheet.Items.Select(it =>
            (object?)GroupBuy.Qty(_sheet.Totals.FirstOrDefault(t => t.ItemNo == it.ItemNo)?.Qty ?? 0)));
        totalVals.Add("");
        var totalRow = _grid.Rows.Add([.. totalVals]);
        _grid.Rows[totalRow].ReadOnly = true;
        // This tag is what AdjustAsync checks to skip the total row.
        _grid.Rows[totalRow].Tag = "total";
        _grid.Rows[totalRow].DefaultCellStyle.Font = UiHelpers.HeaderFont;
        _grid.Rows[totalRow].DefaultCellStyle.BackColor = UiTheme.HeaderBg;
        _binding = false;
    }

    private async Task ReloadAsync()
    {
        // Replaces _sheet before rebinding, so every later action reads the server's current
        // state.
        _sheet = await GroupBuy.SheetAsync(_db, _sheet.Campaign.Id);
        Bind();
    }

    private GbInvitee? SelectedInvitee()
    {
        // Reads the hidden Id cell. With no current row it uses "", so the method normally returns
        // null. It also returns null when the total row is selected.
        var id = Convert.ToString(_grid.CurrentRow?.Cells["Id"].Value) ?? "";
        return _sheet.Invitees.FirstOrDefault(i => i.Id == id);
    }

    internal void SelectInviteeForTest(string inviteeId)
    {
        // Scans every row; if several rows match, the last one becomes current.
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (Convert.ToString(row.Cells["Id"].Value) == inviteeId)
            {
                _grid.CurrentCell = row.Cells["Name"];
            }
        }
    }

    /// <summary>표에서 고친 수량을 서버에 넣는다(주최 고침으로 기록).</summary>
    private async Task AdjustAsync(int row, int col)
    {
        // Returns early while Bind is running, for header or negative indices, for non-quantity
        // columns and for the total row.
        if (_binding || row < 0 || col < 0 || !_grid.Columns[col].Name.StartsWith('Q')
            || _grid.Rows[row].Tag as string == "total")
        {
            return;
        }
        var invId = Convert.ToString(_grid.Rows[row].Cells["Id"].Value) ?? "";
        // Strips the "Q" prefix, so "Q12" becomes item 12.
        var itemNo = int.Parse(_grid.Columns[col].Name[1..], CultureInfo.InvariantCulture);
        var qty = GroupBuyUi.Num(_grid.Rows[row].Cells[col].Value);
        // Negative entries are clamped to 0 before sending. The reload then shows the server's
        // stored value and status in place of what was typed.
        await GroupBuy.AdjustAsync(_db, _sheet.Campaign.Id, invId, itemNo, Math.Max(0, qty));
        await ReloadAsync();
    }

    private Task EditAsync()
    {
        using var d = new GroupBuyEditorDialog(_db, _sheet);
        // Reloads only when the editor closes with OK.
        return d.ShowDialog(this) == DialogResult.OK ? ReloadAsync() : Task.CompletedTask;
    }

    /// <summary>선택 행의 링크 안내문(또는 확인번호)을 복사한다.</summary>
    internal Task CopyGuest(bool pin, Button? source = null)
    {
        var inv = SelectedInvitee();
        // Links and PINs exist only in local records, so only invitations made on this PC can be
        // copied.
        var mine = inv == null ? null
            : _db.GetGroupBuyInvitees(_sheet.Campaign.Id).FirstOrDefault(l => l.InviteeId == inv.Id);
        // Stops for rows that are not guests, for rows with no local record, and when the
        // requested value (PIN or link) is empty.
        if (inv == null || inv.Kind != "guest" || mine == null || (pin ? mine.Pin : mine.Link).Length == 0)
        {
            GroupBuyUi.Notice(this, "링크로 초대한 행을 먼저 선택하세요(이 PC에서 초대한 곳만 링크·확인번호가 있습니다).", "공동구매");
            return Task.CompletedTask;
        }
        // A PIN is copied on its own. The notice is built from the store name, title, deadline and
        // link. The completion mark appears only if the copy succeeded and a source button was
        // given.
        if (GroupBuyUi.Copy(pin ? GroupBuy.PinNotice(mine.Pin)
            : GroupBuy.GuestNotice(GroupBuyUi.StoreName(_db), _sheet.Campaign.Title, _sheet.Campaign.Deadline, mine.Link)) && source != null)
        {
            UiHelpers.ShowCopyCompleted(source);
        }
        // The toast is skipped when tests suppress UI.
        if (!GroupBuyUi.SuppressForTest)
        {
            UiHelpers.ShowToast(this, pin ? "확인번호를 복사했습니다 — 안내문과 따로 보내 주세요."
                : "안내문을 복사했습니다 — 카톡·문자에 붙여 넣으세요.", duration: 8000);
        }
        return Task.CompletedTask;
    }

    /// <summary>선택 행의 확인번호를 다시 발급한다. 전에 쓰던 번호는 즉시 못 쓴다.</summary>
    private async Task ReissueAsync()
    {
        var inv = SelectedInvitee();
        // Accepts only guest rows; a null selection also fails this pattern.
        if (inv is not { Kind: "guest" })
        {
            GroupBuyUi.Notice(this, "링크로 초대한 행을 먼저 선택하세요.", "공동구매");
            return;
        }
        // The new link and PIN are saved locally, keeping the existing partner id and name or
        // falling back to 0 and the server label. This overwrites the old PIN, so later copies
        // send the new one.
        var (link, newPin) = await GroupBuy.ReissuePinAsync(_db, _sheet.Campaign.Id, inv.Id, false);
        var local = _db.GetGroupBuyInvitees(_sheet.Campaign.Id).FirstOrDefault(l => l.InviteeId == inv.Id);
        _db.SaveGroupBuyInvitee(new GbLocalInvitee(_sheet.Campaign.Id, inv.Id, local?.PartnerId ?? 0,
            local?.PartnerName ?? inv.Label, "guest", newPin, link));
        await ReloadAsync();
        GroupBuyUi.Notice(this, "새 확인번호를 만들었습니다. [🔢 확인번호 복사]로 보내 주세요(예전 번호는 더 이상 안 됩니다).", "공동구매");
    }

    private async Task RevokeAsync()
    {
        var inv = SelectedInvitee();
        // Rejects an empty selection and rows that are already revoked.
        if (inv == null || inv.Revoked)
        {
            GroupBuyUi.Notice(this, "초대를 취소할 행을 먼저 선택하세요.", "공동구매");
            return;
        }
        if (!GroupBuyUi.Confirm(this, "이 곳의 초대를 취소할까요? 그 매장은 더 이상 이 공동구매를 열 수 없고, 적은 수량은 합계에서 빠집니다.", "공동구매"))
        {
            return;
        }
        await GroupBuy.SimpleAsync(_db, "revoke", _sheet.Campaign.Id, inv.Id);
        await ReloadAsync();
    }

    /// <summary>
    /// Shared by close and cancel; the action string goes to the server unchanged.
    /// </summary>
    private async Task StateAsync(string action, string question)
    {
        if (!GroupBuyUi.Confirm(this, question, "공동구매"))
        {
            return;
        }
        await GroupBuy.SimpleAsync(_db, action, _sheet.Campaign.Id);
        await ReloadAsync();
    }

    private async Task ExtendAsync()
    {
        var camp = _sheet.Campaign;
        using var dlg = new FitDialogForm
        {
            Text = "마감 연장",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            Font = new Font("맑은 고딕", 10),
            ShowInTaskbar = false,
        };
        // Default value: the later of the current deadline and now, plus two hours. If that passes
        // DeliveryDate plus one day, it falls back to 23:00 on the delivery date. Example:
        // deadline the 5th at 10:00, now 09:00, delivery the 6th: 12:00 on the 5th is kept.
        // Deadline the 6th at 23:30: 01:30 on the 7th is too late, so 23:00 on the 6th.
        var when = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy-MM-dd HH:mm",
            Width = 170,
            // 현재 마감보다 뒤, 배달일 당일 안에서 고르게 한다.
            Value = new[] { camp.Deadline, DateTime.Now }.Max().AddHours(2) is var d && d <= camp.DeliveryDate.AddDays(1)
                ? d : camp.DeliveryDate.AddHours(23),
        };
        var ok = UiHelpers.PrimaryButton("연장");
        ok.DialogResult = DialogResult.OK;
        var flow = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(16), WrapContents = false };
        flow.Controls.Add(GroupBuyUi.Label("새 마감", 9.5f));
        flow.Controls.Add(when);
        flow.Controls.Add(ok);
        dlg.Controls.Add(flow);
        dlg.AcceptButton = ok;
        // Closing the window without pressing the extend button leaves the deadline unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The picked value is sent as it stands.
        await GroupBuy.ExtendAsync(_db, camp.Id, when.Value);
        await ReloadAsync();
    }

    /// <summary>주문으로 넘기고 서버에 완료 표시를 단다.</summary>
    internal async Task ConvertAsync()
    {
        // An open campaign is closed first, then reloaded, so the converted check below sees the
        // server's new state.
        if (_sheet.Campaign.State == "open")
        {
            if (!GroupBuyUi.Confirm(this, "아직 진행 중입니다. 지금 마감하고 주문으로 넘길까요?", "공동구매"))
            {
                return;
            }
            await GroupBuy.SimpleAsync(_db, "close", _sheet.Campaign.Id);
            await ReloadAsync();
        }
        if (_sheet.Campaign.State == "converted")
        {
            GroupBuyUi.Notice(this, "이미 주문으로 넘긴 공동구매입니다. 주문장·임시저장에서 확인해 주세요.", "공동구매");
            return;
        }
        // Builds the orders and provisional sales locally. Done is false both on failure and when
        // the campaign was already converted on this PC.
        var result = GroupBuyConvert.Run(_db, _sheet);
        if (!result.Done)
        {
            // 이미 넘겼으면 서버 표시만 다시 시도하고 안내로 끝낸다.
            if (_db.GroupBuyConvertedAt(_sheet.Campaign.Id).Length > 0)
            {
                // The local conversion already happened, so only the server mark is retried before
                // the notice.
                await TryMarkConvertedAsync();
                await ReloadAsync();
            }
            GroupBuyUi.Notice(this, result.Message, "공동구매");
            return;
        }
        // Marks the conversion after local success. A failure here is swallowed, and the local
        // work stands.
        await TryMarkConvertedAsync();
        await ReloadAsync();
        GroupBuyUi.Notice(this, result.Message + "\n3.거래/문서 > 주문장, 매출원장의 임시저장에서 확인·확정해 주세요.", "공동구매");
    }

    /// <summary>서버에 "주문으로 넘김" 표시를 단다.
    /// 실패해도 로컬 만들기는 이미 되었다 — 한 번만 되는 일을 두 번 시키는 화면을 만들지 않는다.</summary>
    private async Task TryMarkConvertedAsync()
    {
        try
        {
            // If this call fails, the next press of the convert button lands in the
            // already-converted branch and sends the mark again.
            await GroupBuy.SimpleAsync(_db, "mark-converted", _sheet.Campaign.Id);
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // 다음에 주문으로 넘기기를 누르면 다시 보낸다.
        }
    }
}
